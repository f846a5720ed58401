/*
 * Declares the contract of a flow node, a registry that maps a node-type name to a creatable node
 * class, and the run states of the flow engine. A node returns a FlowNodeResult from ExecuteAsync,
 * and the registry builds nodes by their type name.
 */
using BRAVANIA.Flow.Models;

namespace BRAVANIA.Flow.Abstractions;

/// <summary>流程节点。</summary>
public interface IFlowNode
{
    string NodeType { get; }

    string Name { get; set; }

    bool IsEnabled { get; set; }

    Task<FlowNodeResult> ExecuteAsync(FlowExecutionContext context, CancellationToken ct);
}

/// <summary>已注册的节点类型。</summary>
public sealed record FlowNodeRegistration(string NodeType, Type ClrType);

/// <summary>节点类型注册表：按类型名创建节点实例。</summary>
public interface IFlowNodeRegistry
{
    IReadOnlyCollection<FlowNodeRegistration> Registrations { get; }

    void RegisterNode<TNode>() where TNode : class, IFlowNode;

    /// <summary>注册已加载程序集中尚未注册的节点类，返回新注册的数量。</summary>
    int DiscoverNodes();

    /// <summary>
    /// Gives false and a null node when the name is not registered, so callers must check the
    /// return value before using the node.
    /// </summary>
    bool TryCreateNode(string nodeType, out IFlowNode? node);
}

/// <summary>流程引擎的运行状态。</summary>
public enum FlowEngineState
{
    Idle,
    Running,
    Paused,
}
