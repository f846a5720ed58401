/*
 * Pauses the flow for DelayMs milliseconds and then succeeds. Cancellation ends the wait with an
 * exception instead of a result.
 */
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Nodes.Flow;

/// <summary>延时节点。</summary>
public sealed class DelayNode() : FlowNodeBase("延时")
{
    public override string NodeType => "Delay";

    [NodeParameter("延时（毫秒）")]
    public int DelayMs { get; set; }

    public override async Task<FlowNodeResult> ExecuteAsync(FlowExecutionContext context, CancellationToken ct)
    {
        // A DelayMs of 0 completes at once, and -1 waits until cancelled.
        await Task.Delay(DelayMs, ct).ConfigureAwait(false);
        return FlowNodeResult.Ok();
    }
}
