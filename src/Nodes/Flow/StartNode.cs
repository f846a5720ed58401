/*
 * Marks the flow's entry point and succeeds at once without touching the context.
 */
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Nodes.Flow;

/// <summary>开始节点：流程的入口。</summary>
public sealed class StartNode() : FlowNodeBase("开始")
{
    public override string NodeType => "Start";

    public override Task<FlowNodeResult> ExecuteAsync(FlowExecutionContext context, CancellationToken ct)
        => Task.FromResult(FlowNodeResult.Ok());
}
