/*
 * Runs flows when their trigger event is set. The constructor subscribes to
 * FlowEventStateChangedEvent at once, but messages are ignored until Start creates the
 * cancellation source. Stop cancels the triggered runs and returns to ignoring messages. On a set
 * event, the event is reset, then each flow of the current project whose trimmed TriggerEvent
 * equals the name is started on the thread pool.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Events;
using BRAVANIA.Flow.Models;
using BRAVANIA.Flow.Runtime;
using BRAVANIA.Plugin.SDK.Registration;
using Prism.Events;

namespace Plugin.Platform.Flow.Services;

/// <summary>
/// 事件触发的流程：启动后，当前工程中设有 TriggerEvent 的流程在该流程事件触发时运行。
/// 不占用线程等待：订阅流程事件状态，事件置位时再查找当前工程的流程。
/// </summary>
[Singleton<FlowTriggerService>]
internal sealed class FlowTriggerService
{
    private readonly IFlowProjectHost _projectHost;
    private readonly IFlowEventService _events;
    private readonly IStateFlowRunner _runner;
    private readonly ILogService _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Null while stopped: its presence is the on/off switch, and its token goes to every run it
    /// starts.
    /// </summary>
    private CancellationTokenSource? _cts;

    public FlowTriggerService(IFlowProjectHost projectHost, IFlowEventService events, IStateFlowRunner runner, ILogService logger, IEventAggregator eventBus)
    {
        _projectHost = projectHost;
        _events = events;
        _runner = runner;
        _logger = logger;
        eventBus.GetEvent<PubSubEvent<FlowEventStateChangedEvent>>().Subscribe(OnEventStateChanged);
    }

    public void Start()
    {
        lock (_gate)
        {
            // Calling Start twice keeps the first source, so flows already running stay tied to
            // it.
            _cts ??= new CancellationTokenSource();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_cts is null)
            {
                return;
            }

            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
        }
    }

    private void OnEventStateChanged(FlowEventStateChangedEvent state)
    {
        if (!state.IsSet || state.EventName is not { } eventName)
        {
            return;
        }

        CancellationToken token;
        lock (_gate)
        {
            if (_cts is null)
            {
                return;
            }

            // The token is read under the lock so a concurrent Stop cannot dispose the source
            // between the null check and the read.
            token = _cts.Token;
        }

        // The match is case-sensitive and trims only the flow's side, so " load" matches load but
        // "Load" does not.
        var flows = _projectHost.CurrentProject?.AllFlows
            .Where(flow => flow.TriggerEvent?.Trim() == eventName)
            .ToList() ?? [];
        if (flows.Count == 0)
        {
            return;
        }

        // The event is reset before the runs, so a trigger during a run starts it once more.
        _events.Reset(eventName);
        foreach (var flow in flows)
        {
            _logger.Info($"流程事件 {eventName} 触发流程 {flow.Name}");
            // Runs are not awaited: the handler returns at once, and several flows for one event
            // run at the same time.
            _ = Task.Run(() => RunAsync(flow, token));
        }
    }

    private async Task RunAsync(FlowDef flow, CancellationToken token)
    {
        try
        {
            // Cancellation caused by Stop is swallowed, while other exceptions are not caught
            // here.
            var result = await _runner.RunFlowAsync(flow, token).ConfigureAwait(false);
            if (result.Success)
            {
                _logger.Info($"触发流程 {flow.Name} 完成");
            }
            else
            {
                _logger.Warn($"触发流程 {flow.Name} 失败: {result.Message}");
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }
}
