/*
 * Carries only the target FlowName. ExecuteAsync itself runs nothing and succeeds, so the named
 * flow runs only where a sub-flow executor handles this node.
 */
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Nodes.Flow;

/// <summary>子流程节点：所指流程由子流程执行器运行。</summary>
public sealed class SubFlowNode() : FlowNodeBase("子流程")
{
    public override string NodeType => "SubFlow";

    [NodeParameter("流程名")]
    public string FlowName { get; set; } = string.Empty;

    public override Task<FlowNodeResult> ExecuteAsync(FlowExecutionContext context, CancellationToken ct)
        => Task.FromResult(FlowNodeResult.Ok());
}
