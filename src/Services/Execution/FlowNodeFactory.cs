using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;
using BRAVANIA.Flow.Serialization;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// Node factory: creates node instances and builds node data from flow definition.
/// </summary>
internal sealed class FlowNodeFactory
{
    private readonly IFlowNodeRegistry _nodeRegistry;
    private readonly INodeMetadataCatalog _metadataCatalog;
    private readonly ILogService _logger;

    public FlowNodeFactory(
        IFlowNodeRegistry nodeRegistry,
        INodeMetadataCatalog metadataCatalog,
        ILogService logger)
    {
        _nodeRegistry = nodeRegistry;
        _metadataCatalog = metadataCatalog
            ?? throw new ArgumentNullException(nameof(metadataCatalog));
        _logger = logger;
    }

    /// <summary>
    /// Batch-create node instances for a flow: uses NodeParameterBinder to load node parameters in batch.
    /// </summary>
    public Dictionary<Guid, IFlowNode> BuildNodeInstances(
        FlowDef flow,
        string flowContextPrefix)
    {
        // Only node types that are registered get an instance, so the dictionary can hold fewer
        // entries than flow.Nodes.
        var instances = new Dictionary<Guid, IFlowNode>(flow.Nodes.Count);
        foreach (var nodeData in flow.Nodes)
        {
            if (!_nodeRegistry.TryCreateNode(nodeData.NodeType, out var node) || node is null)
            {
                _logger.Warn(flowContextPrefix + " 未注册的节点类型: " + nodeData.NodeType);
                continue;
            }

            // A blank definition name keeps the default name the registry gave the node.
            node.Name = string.IsNullOrWhiteSpace(nodeData.Name) ? node.Name : nodeData.Name;
            node.IsEnabled = nodeData.IsEnabled;
            // Disabled nodes still exist as instances but do not get their parameters loaded.
            if (nodeData.IsEnabled)
            {
                NodeParameterBinder.LoadFromData(node, nodeData, _metadataCatalog);
            }
            // Uses the indexer, so a repeated node Id overwrites the earlier instance instead of
            // throwing.
            instances[nodeData.Id] = node;
        }

        return instances;
    }

    /// <summary>
    /// Find or create FlowNodeData for a given node ID.
    /// </summary>
    public static FlowNodeData ResolveNodeData(
        FlowDef flow,
        Guid nodeId,
        IFlowNode node)
    {
        // When nodeId is not in the definition, a transient record is built from the live instance
        // and is not added to flow.Nodes.
        var nodeData = flow.Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (nodeData == null)
        {
            nodeData = new FlowNodeData
            {
                Id = nodeId,
                NodeType = node.NodeType,
                Name = node.Name,
                IsEnabled = node.IsEnabled
            };
        }
        return nodeData;
    }
}
