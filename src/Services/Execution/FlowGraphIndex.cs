/*
 * Builds lookup tables over a flow definition once, then answers the graph questions a run asks:
 * which node an id names, which connections leave it, and where a port leads. Port names compare
 * without case. ResolveNext falls back from "Out" to unlabelled connections, ResolveNextByPort
 * never does, and ResolveParallelTargets fans out to several targets. FindFirstReachableJoin walks
 * the graph breadth first to find the node where branches meet.
 */
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// 流程图索引：按节点 Id 查节点与出线，并按端口解析下一节点。
/// </summary>
internal sealed class FlowGraphIndex
{
    private readonly FlowDef _flow;
    /// <summary>
    /// If two nodes share an id, the later one overwrites the earlier here, while FindStartNode
    /// scans the raw node list instead.
    /// </summary>
    private readonly Dictionary<Guid, FlowNodeData> _nodes = new();
    /// <summary>
    /// Connections grouped by source node and kept in the flow's connection order, which decides
    /// which match each FirstOrDefault picks.
    /// </summary>
    private readonly Dictionary<Guid, List<FlowConnection>> _outgoing = new();

    public FlowGraphIndex(FlowDef flow)
    {
        _flow = flow;
        foreach (var node in flow.Nodes)
        {
            _nodes[node.Id] = node;
        }

        foreach (var connection in flow.Connections)
        {
            if (!_outgoing.TryGetValue(connection.SourceNodeId, out var list))
            {
                _outgoing[connection.SourceNodeId] = list = new List<FlowConnection>();
            }

            list.Add(connection);
        }
    }

    public FlowNodeData? GetNode(Guid nodeId) => _nodes.GetValueOrDefault(nodeId);

    public IReadOnlyList<FlowConnection> GetOutgoingConnections(Guid nodeId)
        => _outgoing.TryGetValue(nodeId, out var list) ? list : Array.Empty<FlowConnection>();

    /// <summary>按端口（忽略大小写）解析下一节点；"Out" 也接受端口为空的连线。</summary>
    public Guid? ResolveNext(Guid nodeId, string port)
    {
        var connections = GetOutgoingConnections(nodeId);
        // The first matching connection wins; with ports "Out" and "out" both present, the earlier
        // one in the list is used.
        var match = connections.FirstOrDefault(connection => PortEquals(connection, port));
        if (match is null && string.Equals(port, "Out", StringComparison.OrdinalIgnoreCase))
        {
            // An unlabelled connection serves as the default exit, but a connection labelled "Out"
            // still wins if both exist.
            match = connections.FirstOrDefault(connection => string.IsNullOrWhiteSpace(connection.SourcePort));
        }

        // Null when no connection matches the port.
        return match?.TargetNodeId;
    }

    /// <summary>仅按相同端口解析：失败路由不回退到 Out。</summary>
    public Guid? ResolveNextByPort(Guid nodeId, string port)
        => GetOutgoingConnections(nodeId).FirstOrDefault(connection => PortEquals(connection, port))?.TargetNodeId;

    public FlowNodeData? FindStartNode()
        => _flow.Nodes.FirstOrDefault(node => string.Equals(node.NodeType, "Start", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 并行目标：去掉空端口；无端口或含 "Out" 时取全部出线，否则取所列端口的目标；去重，按连线顺序。
    /// </summary>
    public List<Guid> ResolveParallelTargets(Guid nodeId, IEnumerable<string> ports)
    {
        var requested = ports.Where(port => !string.IsNullOrWhiteSpace(port)).ToList();
        // Example: ports ["", "Pass"] leaves ["Pass"], so only Pass targets are returned; ports
        // ["Out", "Pass"] takes every outgoing target.
        var useAll = requested.Count == 0
            || requested.Any(port => string.Equals(port, "Out", StringComparison.OrdinalIgnoreCase));
        return GetOutgoingConnections(nodeId)
            .Where(connection => useAll || requested.Any(port => PortEquals(connection, port)))
            .Select(connection => connection.TargetNodeId)
            .Distinct()
            .ToList();
    }

    /// <summary>自该节点（含自身）广度优先，第一个 Join 节点。</summary>
    public Guid? FindFirstReachableJoin(Guid nodeId)
    {
        // Seeding visited with the start node stops cycles back to it from re-queuing it, and each
        // node is enqueued at most once, so loops in the graph still terminate.
        var visited = new HashSet<Guid> { nodeId };
        var queue = new Queue<Guid>();
        queue.Enqueue(nodeId);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // An id with no node definition gives a null type and is not a Join, but its outgoing
            // connections are still followed.
            if (string.Equals(GetNode(current)?.NodeType, "Join", StringComparison.OrdinalIgnoreCase))
            {
                return current;
            }

            foreach (var connection in GetOutgoingConnections(current))
            {
                if (visited.Add(connection.TargetNodeId))
                {
                    queue.Enqueue(connection.TargetNodeId);
                }
            }
        }

        return null;
    }

    private static bool PortEquals(FlowConnection connection, string port)
        => string.Equals(connection.SourcePort, port, StringComparison.OrdinalIgnoreCase);
}
