/*
 * Makes several flows or branches meet at a named barrier held in the shared FlowBarrierManager.
 * The node signals the barrier, waits for Parties participants, and fails with
 * FLOW_BARRIER_TIMEOUT when they do not all arrive within TimeoutMs.
 */
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;
using Plugin.Platform.Flow.Services;

namespace Plugin.Platform.Flow.Nodes.Flow;

/// <summary>屏障节点：等待 Parties 个参与方到齐。</summary>
public sealed class BarrierNode(FlowBarrierManager barrierManager) : FlowNodeBase("屏障")
{
    public override string NodeType => "Barrier";

    [NodeParameter("屏障名")]
    public string BarrierName { get; set; } = string.Empty;

    [NodeParameter("参与方数量")]
    public int Parties { get; set; } = 2;

    /// <summary>-1 表示一直等待。</summary>
    [NodeParameter("超时（毫秒）")]
    public int TimeoutMs { get; set; } = -1;

    public override async Task<FlowNodeResult> ExecuteAsync(FlowExecutionContext context, CancellationToken ct)
    {
        // Cancellation is not turned into a result here; whatever SignalAndWaitAsync does on
        // cancel reaches the caller.
        var met = await barrierManager.SignalAndWaitAsync(BarrierName, Parties, TimeoutMs, ct).ConfigureAwait(false);
        return met
            ? FlowNodeResult.Ok()
            : FlowNodeResult.Fail("FLOW_BARRIER_TIMEOUT", $"屏障 {BarrierName} 未在 {TimeoutMs} 毫秒内到齐");
    }
}
