/*
 * Runs the safety checks that come before a node executes and turns a block into a failed node
 * result. An active alarm is checked first and blocks every node, whatever the node is. Otherwise
 * the safety system's interlock check receives a context naming the flow, node id, name and type.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// 节点执行前的安全检查：有活动报警或互锁时阻止节点执行。
/// </summary>
internal sealed class FlowSafetyGuard
{
    private readonly ISafetySystem _safetySystem;
    private readonly INodeMetadataCatalog _metadataCatalog;
    private readonly FlowNodeSafetyCtxFactory _contextFactory;
    private readonly ILogService _logger;
    private readonly IEquipmentSystem _equipmentSystem;

    public FlowSafetyGuard(
        ISafetySystem safetySystem,
        INodeMetadataCatalog metadataCatalog,
        FlowNodeSafetyCtxFactory contextFactory,
        ILogService logger,
        IEquipmentSystem equipmentSystem)
    {
        _safetySystem = safetySystem;
        _metadataCatalog = metadataCatalog;
        _contextFactory = contextFactory;
        _logger = logger;
        _equipmentSystem = equipmentSystem;
    }

    /// <summary>阻止时返回失败结果，允许执行时返回 null。</summary>
    public Task<FlowNodeResult?> TryEvaluateAsync(
        FlowDef flow,
        FlowNodeData nodeData,
        IFlowNode node,
        string flowContextPrefix,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var alarm = _safetySystem.ActiveAlarm;
        // Any non-blank alarm text counts as active, and the alarm is checked before the
        // interlock, so a node blocked by both reports FLOW_SAFETY_ALARM.
        if (!string.IsNullOrWhiteSpace(alarm))
        {
            _logger.Warn($"{flowContextPrefix} 存在活动报警，节点未执行: {node.Name}, alarm={alarm}");
            return Task.FromResult<FlowNodeResult?>(FlowNodeResult.Fail("FLOW_SAFETY_ALARM", $"存在活动报警: {alarm}"));
        }

        // A blank or null reason means the interlock allows the node.
        var reason = _safetySystem.CheckInterlock(_contextFactory.Create(flow, nodeData, node));
        if (!string.IsNullOrWhiteSpace(reason))
        {
            _logger.Warn($"{flowContextPrefix} 节点被互锁，未执行: {node.Name}, reason={reason}");
            return Task.FromResult<FlowNodeResult?>(FlowNodeResult.Fail("FLOW_SAFETY_INTERLOCK", reason));
        }

        // All checks run synchronously, and the completed Task only wraps the answer.
        return Task.FromResult<FlowNodeResult?>(null);
    }
}

/// <summary>为安全系统建立节点的安全上下文。</summary>
internal sealed class FlowNodeSafetyCtxFactory
{
    /// <summary>
    /// Takes the flow name from the definition and the id from the node data, but the name and type
    /// from the node instance.
    /// </summary>
    public NodeSafetyContext Create(FlowDef flow, FlowNodeData nodeData, IFlowNode node)
        => new(flow.Name, nodeData.Id, node.Name, node.NodeType);
}
