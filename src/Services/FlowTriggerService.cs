using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Flow.Runtime;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Flow.Services;

/// <summary>
/// 事件触发的流程：启动后，当前工程中设有 TriggerEvent 的流程在该流程事件触发时运行。
/// </summary>
[Singleton<FlowTriggerService>]
internal sealed class FlowTriggerService
{
    private readonly IFlowProjectHost _projectHost;
    private readonly IFlowEventService _events;
    private readonly IStateFlowRunner _runner;
    private readonly ILogService _logger;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;

    public FlowTriggerService(IFlowProjectHost projectHost, IFlowEventService events, IStateFlowRunner runner, ILogService logger)
    {
        _projectHost = projectHost;
        _events = events;
        _runner = runner;
        _logger = logger;
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_cts is not null)
            {
                return;
            }

            _projectHost.ProjectChanged += OnProjectChanged;
            Arm();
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

            _projectHost.ProjectChanged -= OnProjectChanged;
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
        }
    }

    /// <summary>A project change re-arms, so the watchers follow the flows of the new project.</summary>
    private void OnProjectChanged(FlowProject? _)
    {
        lock (_gate)
        {
            if (_cts is null)
            {
                return;
            }

            _cts.Cancel();
            _cts.Dispose();
            Arm();
        }
    }

    private void Arm()
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var flows = _projectHost.CurrentProject?.AllFlows
            .Where(flow => !string.IsNullOrWhiteSpace(flow.TriggerEvent))
            .ToList() ?? [];
        foreach (var flow in flows)
        {
            _ = Task.Run(() => WatchAsync(flow, flow.TriggerEvent!.Trim(), token));
        }
    }

    private async Task WatchAsync(FlowDef flow, string eventName, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var (triggered, _) = await _events.WaitAsync(eventName, Timeout.Infinite, token).ConfigureAwait(false);
                if (!triggered)
                {
                    continue;
                }

                // The event is reset before the run, so a trigger during the run starts it once more.
                _events.Reset(eventName);
                _logger.Info($"流程事件 {eventName} 触发流程 {flow.Name}");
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
                return;
            }
        }
    }
}
