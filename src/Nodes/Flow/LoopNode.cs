/*
 * Keeps its pass count in instance state. Each run returns Body until Count passes have been made,
 * then returns Done once and resets the count. For a Count of 2 the ports go Body, Body, Done,
 * Body, and so on.
 */
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Nodes.Flow;

/// <summary>循环节点：前 Count 次走 Body，随后走 Done 并重新计数。</summary>
public sealed class LoopNode() : FlowNodeBase("循环")
{
    private int _passes;

    public override string NodeType => "Loop";

    [NodeParameter("次数")]
    public int Count { get; set; }

    public override Task<FlowNodeResult> ExecuteAsync(FlowExecutionContext context, CancellationToken ct)
    {
        // A Count of 0 or less goes straight to Done and never takes the Body port.
        if (_passes < Count)
        {
            _passes++;
            return Task.FromResult(FlowNodeResult.Ok("Body"));
        }

        _passes = 0;
        return Task.FromResult(FlowNodeResult.Ok("Done"));
    }

    /// <summary>循环被跳出时调用：下次进入时重新计数。</summary>
    internal void Reset() => _passes = 0;
}
