/*
 * Indexes node classes by their CLR type, keeping for each class the public writable instance
 * properties marked [NodeParameter]. NodeParameterBinder finds a node's parameters here.
 */
using System.Collections.Concurrent;
using System.Reflection;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Flow.Nodes;

/// <summary>
/// 节点参数元数据目录：每个带 [NodeParameter] 属性的节点类一条。
/// </summary>
[Singleton<INodeMetadataCatalog>]
internal sealed class NodeMetadataCatalog : INodeMetadataCatalog
{
    private readonly ConcurrentDictionary<Type, NodeMetadata> _byClass = new();

    /// <inheritdoc />
    public IReadOnlyCollection<NodeMetadata> All => _byClass.Values.ToList();

    /// <inheritdoc />
    public void ScanAssemblies(IEnumerable<Assembly> assemblies)
    {
        // Unlike FlowNodeRegistry, GetTypes is not guarded here, so an assembly with unloadable
        // types throws out of the scan.
        foreach (var type in assemblies.SelectMany(assembly => assembly.GetTypes()))
        {
            if (!type.IsClass || type.IsAbstract || !typeof(IFlowNode).IsAssignableFrom(type))
            {
                continue;
            }

            var parameters = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanWrite && property.GetCustomAttribute<NodeParameterAttribute>() is not null)
                .ToList();
            // Classes without parameters get no entry, so Find returns null for them, just as it
            // does for classes never scanned.
            if (parameters.Count > 0)
            {
                // Scanning the same class again replaces its entry.
                _byClass[type] = new NodeMetadata(type, parameters);
            }
        }
    }

    /// <inheritdoc />
    public NodeMetadata? Find(Type nodeClass) => _byClass.GetValueOrDefault(nodeClass);
}
