/*
 * Maps node-type names, ignoring case, to node classes, and builds node instances through the
 * dependency injection container, so constructor parameters such as the barrier manager or safety
 * system are resolved from it. Classes are added one at a time or by scanning the loaded
 * assemblies. Registering a class builds a throwaway instance just to read its NodeType.
 */
using System.Collections.Concurrent;
using System.Reflection;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Plugin.SDK.Registration;
using Microsoft.Extensions.DependencyInjection;

namespace Plugin.Platform.Flow.Nodes;

/// <summary>
/// 节点类型注册表：节点经容器创建，故可取得其所需服务。
/// </summary>
[Singleton<IFlowNodeRegistry>]
internal sealed class FlowNodeRegistry : IFlowNodeRegistry
{
    private readonly IServiceProvider _services;
    /// <summary>
    /// The last registration wins for a name, so a second class that reports the same NodeType
    /// replaces the first.
    /// </summary>
    private readonly ConcurrentDictionary<string, Type> _types = new(StringComparer.OrdinalIgnoreCase);

    public FlowNodeRegistry(IServiceProvider services)
    {
        _services = services;
    }

    /// <inheritdoc />
    public IReadOnlyCollection<FlowNodeRegistration> Registrations
        => _types.Select(pair => new FlowNodeRegistration(pair.Key, pair.Value)).ToList();

    /// <inheritdoc />
    public void RegisterNode<TNode>() where TNode : class, IFlowNode => Register(typeof(TNode));

    /// <inheritdoc />
    public int DiscoverNodes()
    {
        // Skips classes already registered, matching by class rather than by name.
        var known = _types.Values.ToHashSet();
        var discovered = AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => !assembly.IsDynamic)
            .SelectMany(LoadableTypes)
            .Where(type => type is { IsClass: true, IsAbstract: false, IsPublic: true }
                && !type.ContainsGenericParameters
                && typeof(IFlowNode).IsAssignableFrom(type)
                && !known.Contains(type))
            .ToList();
        foreach (var type in discovered)
        {
            Register(type);
        }

        // Counts every class found, including any whose NodeType matched an existing name and
        // replaced it.
        return discovered.Count;
    }

    /// <inheritdoc />
    public bool TryCreateNode(string nodeType, out IFlowNode? node)
    {
        // Blank and unknown names give false. Every successful call builds a new instance, so two
        // flows never get the same node object.
        node = !string.IsNullOrWhiteSpace(nodeType) && _types.TryGetValue(nodeType, out var type) ? Create(type) : null;
        return node is not null;
    }

    private void Register(Type type)
    {
        // The type name is read from an instance, since NodeType is an instance property.
        _types[Create(type).NodeType] = type;
    }

    /// <summary>
    /// Throws when a constructor dependency cannot be resolved. During DiscoverNodes this stops the
    /// scan, while classes registered before that point stay registered.
    /// </summary>
    private IFlowNode Create(Type type) => (IFlowNode)ActivatorUtilities.CreateInstance(_services, type);

    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // When some types fail to load, the ones that did load are still scanned; OfType drops
            // the nulls left for the failed ones.
            return ex.Types.OfType<Type>();
        }
    }
}
