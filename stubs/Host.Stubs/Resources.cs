// Stand-in for the host platform: the resource contracts and models the plug-in offers its resources through.
namespace BRAVANIA.Core.Resources
{
    /// <summary>One selectable resource.</summary>
    public sealed record ResourceRow(string Path, string DisplayName, string Kind);

    /// <summary>Lists and resolves resources of one type.</summary>
    public interface IResourceResolver
    {
        Type ResourceType { get; }

        string ResourceId { get; }

        IEnumerable<ResourceRow> Rows();

        object? TryResolveObject(string path);
    }

    /// <summary>Lists and resolves resources of type <typeparamref name="T"/>.</summary>
    public interface IResourceResolver<T> : IResourceResolver
        where T : class
    {
        T Resolve(string path);

        bool TryResolve(string path, out T? value);
    }
}

namespace BRAVANIA.Resources.Models
{
    /// <summary>What a resource tree node stands for.</summary>
    public enum ResourceNodeKind
    {
        Folder,
        Method,
        Variable,
    }

    /// <summary>A variable shown on a resource tree node.</summary>
    public sealed class ResourceVariable
    {
        public string Name { get; set; } = string.Empty;

        public string? VariablePath { get; set; }

        public string DataType { get; set; } = string.Empty;

        public bool IsReadOnly { get; set; }

        public string? DisplayName { get; set; }

        public string? Description { get; set; }
    }

    /// <summary>A node of the system resource tree.</summary>
    public sealed class SystemResourceNode
    {
        public string BrowseName { get; set; } = string.Empty;

        public ResourceNodeKind Kind { get; set; }

        public List<SystemResourceNode> Children { get; } = new();

        public List<ResourceVariable> Variables { get; } = new();
    }
}

namespace BRAVANIA.Resources.Abstractions
{
    using BRAVANIA.Resources.Models;

    /// <summary>Offers a tree of system resources.</summary>
    public interface ISystemResourceProvider
    {
        string Name { get; }

        void SubscribeResourcesChanged(Action handler);

        void UnsubscribeResourcesChanged(Action handler);

        Task<IReadOnlyList<SystemResourceNode>> GetResourcesAsync(CancellationToken cancellationToken = default);
    }
}
