/*
 * Exposes the flow variables of the host's current project as selectable resource rows and
 * resolves a name back to its variable. Rows and lookups both go through Enumerate, which reads
 * the current project on every call, so results follow whichever project is open. With no project,
 * rows are empty and lookups fail. Names match case-insensitively and the first match wins.
 */
using BRAVANIA.Core.Resources;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Flow.Models;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Flow.Services;

/// <summary>
/// 把当前项目中的流程变量作为可选择的资源对象暴露。
/// </summary>
[Singleton<IResourceResolver>]
public sealed class FlowVariableResourceResolver : IResourceResolver<FlowVariable>
{
    private readonly IFlowProjectHost _projectHost;
    private readonly IDevicePartTree _deviceTree;

    /// <summary>
    /// 初始化流程变量资源解析器。
    /// </summary>
    public FlowVariableResourceResolver(IFlowProjectHost projectHost, IDevicePartTree deviceTree)
    {
        _projectHost = projectHost;
        _deviceTree = deviceTree;
    }

    /// <inheritdoc />
    public Type ResourceType => typeof(FlowVariable);

    /// <inheritdoc />
    public string ResourceId => "FlowVariable";

    /// <inheritdoc />
    public IEnumerable<ResourceRow> Rows()
    {
        var project = _projectHost.CurrentProject;
        if (project is null)
        {
            return Array.Empty<ResourceRow>();
        }

        // Each row is keyed by the variable Name, the same text that Find later matches, and
        // labelled with the display name.
        return Enumerate(project)
            .Where(item => item.Variable.Id != Guid.Empty)
            .Select(item => new ResourceRow(item.Variable.Name, item.DisplayName, "FlowVariable"));
    }

    /// <inheritdoc />
    public object? TryResolveObject(string path)
    {
        return TryResolve(path, out var value) ? value : null;
    }

    /// <inheritdoc />
    public FlowVariable Resolve(string path)
    {
        // Throws InvalidOperationException when the name is not found; value! holds because
        // TryResolve returns true only for a non-null variable.
        return TryResolve(path, out var value)
            ? value!
            : throw new InvalidOperationException($"流程变量 '{path}' 不存在。");
    }

    /// <inheritdoc />
    public bool TryResolve(string path, out FlowVariable? value)
    {
        var match = Find(path);
        value = match?.Variable;
        return value is not null;
    }

    private (FlowVariable Variable, string DisplayName)? Find(string path)
    {
        var project = _projectHost.CurrentProject;
        // A null or whitespace path fails without enumerating the project.
        if (project is null || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // With no match, FirstOrDefault returns a default tuple whose Variable is null rather than
        // a null result, so TryResolve checks Variable, not the tuple.
        return Enumerate(project)
            .FirstOrDefault(item => string.Equals(item.Variable.Name, path, StringComparison.OrdinalIgnoreCase));
    }

    private IEnumerable<(FlowVariable Variable, string DisplayName)> Enumerate(FlowProject project)
    {
        // The second element of each pair is ignored, and null entries are skipped.
        foreach (var (variable, _) in project.EnumerateFlowVariables())
        {
            if (variable is null)
            {
                continue;
            }

            // For example, Name "Speed" with Description "motor" gives "Speed（motor）", and a blank
            // Description gives just "Speed".
            var displayName = string.IsNullOrWhiteSpace(variable.Description)
                ? variable.Name
                : $"{variable.Name}（{variable.Description}）";
            yield return (variable, displayName);
        }
    }
}
