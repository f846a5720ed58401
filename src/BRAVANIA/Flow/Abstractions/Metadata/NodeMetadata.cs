/*
 * Marks node properties as configurable parameters with a display name. For each node class it
 * keeps the list of those properties, so that parameter text can be bound by looking up the node's
 * CLR type.
 */
using System.Reflection;

namespace BRAVANIA.Flow.Abstractions.Metadata;

/// <summary>标记节点的可配置参数。</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class NodeParameterAttribute : Attribute
{
    public NodeParameterAttribute(string displayName)
    {
        DisplayName = displayName;
    }

    public string DisplayName { get; }
}

/// <summary>一个节点类及其参数属性。</summary>
public sealed record NodeMetadata(Type NodeClass, IReadOnlyList<PropertyInfo> Parameters);

/// <summary>节点参数元数据目录。</summary>
public interface INodeMetadataCatalog
{
    IReadOnlyCollection<NodeMetadata> All { get; }

    void ScanAssemblies(IEnumerable<Assembly> assemblies);

    NodeMetadata? Find(Type nodeClass);
}
