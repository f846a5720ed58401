/*
 * Does no work itself and succeeds at once; counting the arriving branches is left to the branch
 * executor.
 */
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Nodes.Flow;

/// <summary>汇合节点：并行分支在此会合，由分支执行器计数。</summary>
public sealed class JoinNode() : FlowNodeBase("汇合")
{
    public override string NodeType => "Join";

    public override Task<FlowNodeResult> ExecuteAsync(FlowExecutionContext context, CancellationToken ct)
        => Task.FromResult(FlowNodeResult.Ok());
}
