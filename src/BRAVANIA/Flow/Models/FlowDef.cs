/*
 * Defines the stored shape of one flow: a graph of nodes whose parameters are kept as text, the
 * directed connections between those nodes, and the flow's local variables. It also holds the
 * flow's category and its runtime status.
 */
namespace BRAVANIA.Flow.Models;

/// <summary>流程分类。</summary>
public enum FlowCategory
{
    Normal,
    SoftwareStartup,
    Resident,
}

/// <summary>流程的运行状态。</summary>
public enum FlowRuntimeStatus
{
    Idle,
    Running,
    Completed,
    Failed,
}

/// <summary>流程定义：节点、连线与局部变量。</summary>
public sealed class FlowDef
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public FlowCategory Category { get; set; }

    public FlowRuntimeStatus RuntimeStatus { get; set; }

    /// <summary>触发本流程的流程事件名；为空时不由事件触发。</summary>
    public string? TriggerEvent { get; set; }

    public List<FlowNodeData> Nodes { get; set; } = new();

    public List<FlowConnection> Connections { get; set; } = new();

    /// <summary>
    /// Keyed by name, but FlowProject reads only the values, and FlowExecutionContext re-keys them
    /// by each variable's own Name, ignoring case.
    /// </summary>
    public Dictionary<string, FlowVariable> LocalVariables { get; set; } = new();
}

/// <summary>流程中的一个节点及其参数。</summary>
public sealed class FlowNodeData
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string NodeType { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Values stay as strings here. NodeParameterBinder converts each one to its property's type
    /// and matches keys to property names ignoring case.
    /// </summary>
    public Dictionary<string, string> Parameters { get; set; } = new();
}

/// <summary>从源节点端口到目标节点的连线。</summary>
public sealed class FlowConnection
{
    public Guid SourceNodeId { get; set; }

    /// <summary>
    /// The output port the connection leaves from. Nodes pick a port by name through
    /// FlowNodeResult.NextPortName, for example True or False from IfElseNode, or Body or Done from
    /// LoopNode.
    /// </summary>
    public string? SourcePort { get; set; }

    public Guid TargetNodeId { get; set; }
}
