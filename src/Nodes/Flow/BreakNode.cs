/*
 * Asks to leave the enclosing loop by returning a successful result with IsLoopBreak set; the
 * engine acts on that flag.
 */
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Nodes.Flow;

/// <summary>跳出所在循环。</summary>
public sealed class BreakNode() : FlowNodeBase("跳出循环")
{
    public override string NodeType => "Break";

    public override Task<FlowNodeResult> ExecuteAsync(FlowExecutionContext context, CancellationToken ct)
        => Task.FromResult(new FlowNodeResult { Success = true, IsLoopBreak = true });
}
