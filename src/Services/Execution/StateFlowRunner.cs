/*
 * Entry point for running flows. Startup flows run as one batch through FlowBatchRunner, and a
 * failed batch sets a maintenance lock that makes every later RunFlowAsync fail at once; nothing
 * in this class clears that lock. A single flow also needs an open project and runs through
 * FlowProjectRun.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Flow.Runtime;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// 流程运行入口：软件启动流程与单个流程；启动流程失败后进入维护锁定。
/// </summary>
[Singleton<IStateFlowRunner>]
internal sealed class StateFlowRunner : IStateFlowRunner
{
    private readonly FlowRuntimeGraph _runtime;
    private readonly IFlowProjectHost _projectHost;
    private readonly ILogService _logger;
    /// <summary>
    /// Volatile so that a lock set on one thread is seen by calls on others.
    /// </summary>
    private volatile bool _maintenanceLocked;

    public StateFlowRunner(FlowRuntimeComposer composer, IFlowProjectHost projectHost, ILogService logger)
    {
        // The runtime parts are composed once, when this singleton is built.
        _runtime = composer.Compose();
        _projectHost = projectHost;
        _logger = logger;
    }

    /// <inheritdoc />
    public bool IsMaintenanceLocked => _maintenanceLocked;

    /// <inheritdoc />
    public async Task<FlowResult> RunSoftwareStartupAsync(SoftwareStartupStartContext context, CancellationToken ct)
    {
        _logger.Info($"运行软件启动流程（来源: {context.Source}）");
        var result = await _runtime.BatchRunner.RunAsync(FlowCategory.SoftwareStartup, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            // A successful startup never clears a lock set earlier.
            _maintenanceLocked = true;
        }

        return result;
    }

    /// <inheritdoc />
    public Task<FlowResult> RunFlowAsync(FlowDef flow, CancellationToken ct)
    {
        if (_maintenanceLocked)
        {
            return Task.FromResult(FlowResult.Fail($"引擎处于维护锁定，流程 {flow.Name} 未运行"));
        }

        var project = _projectHost.CurrentProject;
        if (project is null)
        {
            return Task.FromResult(FlowResult.Fail("当前未打开流程工程"));
        }

        return _runtime.ProjectRun.RunAsync(project, flow, ct);
    }
}
