/*
 * Succeeds or fails at random with a configurable chance, failing with the reason code
 * FLOW_RANDOM_FAIL.
 */
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Nodes.Flow;

/// <summary>随机结果节点：按成功率（百分比）随机成功或失败。</summary>
public sealed class RandomResultNode() : FlowNodeBase("随机结果")
{
    public override string NodeType => "RandomResult";

    [NodeParameter("成功率（%）")]
    public int SuccessRate { get; set; } = 50;

    /// <summary>
    /// Next(100) yields 0 to 99, so a SuccessRate of 50 succeeds for 50 of the 100 values. A rate
    /// of 0 or less never succeeds, and 100 or more always does.
    /// </summary>
    public override Task<FlowNodeResult> ExecuteAsync(FlowExecutionContext context, CancellationToken ct)
        => Task.FromResult(Random.Shared.Next(100) < SuccessRate
            ? FlowNodeResult.Ok()
            : FlowNodeResult.Fail("FLOW_RANDOM_FAIL", $"随机结果失败（成功率 {SuccessRate}%）"));
}
