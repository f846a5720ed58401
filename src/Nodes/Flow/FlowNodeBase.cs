/*
 * Gives the core nodes a shared base that stores the display name passed by each subclass and
 * starts enabled. Each subclass supplies only NodeType and ExecuteAsync.
 */
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Nodes.Flow;

/// <summary>
/// 核心流程节点的基类：持有名称与启用状态。
/// </summary>
public abstract class FlowNodeBase : IFlowNode
{
    protected FlowNodeBase(string name)
    {
        Name = name;
    }

    /// <inheritdoc />
    public abstract string NodeType { get; }

    /// <inheritdoc />
    public string Name { get; set; }

    /// <inheritdoc />
    public bool IsEnabled { get; set; } = true;

    /// <inheritdoc />
    public abstract Task<FlowNodeResult> ExecuteAsync(FlowExecutionContext context, CancellationToken ct);
}
