/*
 * Runs every flow of one category in the current project at the same time through FlowProjectRun.
 * It first clears the flow events and barriers, and marks the shared run lifetime Running for the
 * whole batch. It waits for all the flows to finish, then returns the first failure in project
 * flow order.
 */
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// 同时运行当前工程中某一分类的全部流程。
/// </summary>
internal sealed class FlowBatchRunner
{
    private readonly IFlowProjectHost _projectHost;
    private readonly FlowRunCoordinator _coordinator;
    private readonly FlowProjectRun _projectRun;
    private readonly FlowBarrierManager _barrierManager;
    private readonly IFlowEventService _events;
    private readonly FlowRunLifetime _lifetime;

    public FlowBatchRunner(
        IFlowProjectHost projectHost,
        FlowRunCoordinator coordinator,
        FlowProjectRun projectRun,
        FlowBarrierManager barrierManager,
        IFlowEventService events,
        FlowRunLifetime lifetime)
    {
        _projectHost = projectHost;
        _coordinator = coordinator;
        _projectRun = projectRun;
        _barrierManager = barrierManager;
        _events = events;
        _lifetime = lifetime;
    }

    /// <summary>返回第一个失败结果；全部成功（或没有该分类的流程）时成功。</summary>
    public async Task<FlowResult> RunAsync(FlowCategory category, CancellationToken ct)
    {
        // With no open project the run fails. A project with no flows in the category succeeds and
        // leaves events, barriers and state untouched.
        var project = _projectHost.CurrentProject;
        if (project is null)
        {
            return FlowResult.Fail("当前未打开流程工程");
        }

        var flows = project.GetFlowsByCategory(category);
        if (flows.Count == 0)
        {
            return FlowResult.Ok();
        }

        // Nothing from an earlier run may release a waiter of this batch.
        _events.ResetAll();
        _barrierManager.ClearAll();
        // Set only after the early returns and reset in the finally block, so an exception from a
        // flow still returns the state to Idle.
        _lifetime.State = FlowEngineState.Running;
        try
        {
            // Task.WhenAll waits for every flow even after one fails. If any run throws, the
            // exception is rethrown here once all the flows have completed.
            var results = await Task.WhenAll(flows.Select(flow => _projectRun.RunAsync(project, flow, ct))).ConfigureAwait(false);
            // Results keep the order of the flows list. For example, if device flow A succeeds and
            // station flow B fails, B's result is returned.
            return results.FirstOrDefault(result => !result.Success) ?? FlowResult.Ok();
        }
        finally
        {
            _lifetime.State = FlowEngineState.Idle;
        }
    }
}
