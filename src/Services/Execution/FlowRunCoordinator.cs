/*
 * Prepares one flow run and hands it to FlowBranchExecutor. It packs node instances from
 * FlowNodeFactory, a FlowGraphIndex, the step state and a fresh FlowJoinState into a
 * FlowRunSession. The run starts at the step cursor when single-stepping with a cursor set,
 * otherwise at the flow's Start node.
 */
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// 为一次流程运行建立节点实例与图索引，并从开始节点（单步模式下从游标）交给分支执行器。
/// </summary>
internal sealed class FlowRunCoordinator
{
    private readonly FlowBranchExecutor _branchExecutor;
    private readonly FlowNodeFactory _nodeFactory;

    public FlowRunCoordinator(FlowBranchExecutor branchExecutor, FlowNodeFactory nodeFactory)
    {
        _branchExecutor = branchExecutor;
        _nodeFactory = nodeFactory;
    }

    public Task<FlowResult> ExecuteFlowAsync(
        FlowProject project,
        FlowDef flow,
        FlowExecutionContext context,
        CancellationToken ct,
        FlowStepState? stepState = null)
    {
        // Checked before any node instances are built, so a cancelled token costs no setup.
        ct.ThrowIfCancellationRequested();
        var flowPrefix = FlowContextFormatter.Format(flow, project);
        var nodeInstances = _nodeFactory.BuildNodeInstances(flow, flowPrefix);
        var graph = new FlowGraphIndex(flow);
        // Callers that pass no step state get normal, non-stepping execution.
        stepState ??= new FlowStepState();

        var startNodeId = stepState.StepMode && stepState.CursorNodeId.HasValue
            ? stepState.CursorNodeId
            : graph.FindStartNode()?.Id;
        // Without a start node the run fails as a result, not as an exception.
        if (!startNodeId.HasValue)
        {
            return Task.FromResult(FlowResult.Fail(FlowContextFormatter.FormatFailure(flow, project, null, "未找到开始节点")));
        }

        var session = new FlowRunSession(project, flow, context, ct, graph, nodeInstances, stepState, new FlowJoinState())
        {
            StartNodeId = startNodeId,
        };
        return _branchExecutor.ExecuteAsync(session, startNodeId.Value);
    }
}
