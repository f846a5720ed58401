/*
 * Bundles everything one run needs, so executors pass a single object instead of many arguments.
 * Only StartNodeId can be set, and only at creation. FlowStepState is a class, so step changes
 * made through one session are seen by any session holding the same object.
 */
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// 一次流程运行（或其中一条并行分支）所需的全部状态。
/// </summary>
internal sealed class FlowRunSession
{
    public FlowRunSession(
        FlowProject project,
        FlowDef flow,
        FlowExecutionContext context,
        CancellationToken token,
        FlowGraphIndex graph,
        IReadOnlyDictionary<Guid, IFlowNode> nodeInstances,
        FlowStepState stepState,
        FlowJoinState joinState)
    {
        Project = project;
        Flow = flow;
        Context = context;
        Token = token;
        Graph = graph;
        NodeInstances = nodeInstances;
        StepState = stepState;
        JoinState = joinState;
    }

    public FlowProject Project { get; }

    public FlowDef Flow { get; }

    public FlowExecutionContext Context { get; }

    public CancellationToken Token { get; }

    public FlowGraphIndex Graph { get; }

    public IReadOnlyDictionary<Guid, IFlowNode> NodeInstances { get; }

    public FlowStepState StepState { get; }

    public FlowJoinState JoinState { get; }

    /// <summary>本次运行的起始节点。</summary>
    public Guid? StartNodeId { get; init; }
}
