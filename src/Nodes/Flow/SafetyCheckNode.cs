/*
 * Fails with FLOW_SAFETY_ALARM when the injected safety system reports non-blank ActiveAlarm text,
 * and succeeds otherwise.
 */
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Nodes.Flow;

/// <summary>安全检查节点：安全系统无活动报警时通过。</summary>
public sealed class SafetyCheckNode(ISafetySystem safetySystem) : FlowNodeBase("安全检查")
{
    public override string NodeType => "SafetyCheck";

    public override Task<FlowNodeResult> ExecuteAsync(FlowExecutionContext context, CancellationToken ct)
    {
        // Read once, so the check and the failure message use the same value.
        var alarm = safetySystem.ActiveAlarm;
        return Task.FromResult(string.IsNullOrWhiteSpace(alarm)
            ? FlowNodeResult.Ok()
            : FlowNodeResult.Fail("FLOW_SAFETY_ALARM", $"存在活动报警: {alarm}"));
    }
}
