/*
 * Exposes the flows of the host's current project in two forms: a flat list of rows with name
 * lookup for resource resolution, and a browsable node tree of project, global variables, device
 * flows and stations with their flows and variable groups. Both forms are rebuilt from
 * _projectHost.CurrentProject on every call, and EnumerateAll is the shared walk that yields
 * device flows first, then each station's flows. When the host raises ProjectChanged, the
 * subscribed handlers are invoked with no arguments, until Dispose detaches from the host.
 */
using BRAVANIA.Core.Resources;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Resources.Abstractions;
using BRAVANIA.Resources.Models;
using System.Globalization;

namespace Plugin.Platform.Flow.Services;

/// <summary>
/// 流程资源提供程序，将当前项目中的流程定义暴露为资源树节点，
/// 并实现 <see cref="IResourceResolver{FlowDef}"/>，使流程可被资源路径解析。
/// </summary>
[Singleton<IResourceResolver>]
public sealed class FlowResourceProvider
    : IResourceResolver<FlowDef>, ISystemResourceProvider, IDisposable
{
    private readonly IFlowProjectHost _projectHost;
    private readonly BRAVANIA.Equipment.Parts.IDevicePartTree _deviceTree;
    /// <summary>
    /// Multicast delegate holding the subscribers; adding the same handler twice makes it fire
    /// twice, and each unsubscribe removes one occurrence.
    /// </summary>
    private Action? _resourcesChanged;
    private bool _disposed;

    /// <summary>
    /// 初始化流程资源提供程序。
    /// </summary>
    /// <param name="projectHost">流程工程宿主。</param>
    /// <param name="deviceTree">设备部件树。</param>
    public FlowResourceProvider(IFlowProjectHost projectHost, BRAVANIA.Equipment.Parts.IDevicePartTree deviceTree)
    {
        _projectHost = projectHost;
        _deviceTree = deviceTree;
        // Through this subscription the host keeps a reference to this provider until Dispose
        // removes the handler.
        _projectHost.ProjectChanged += OnProjectChanged;
    }

    // ---------- ISystemResourceProvider ----------

    /// <inheritdoc />
    public string Name => "Flows";

    /// <inheritdoc />
    public void SubscribeResourcesChanged(Action handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _resourcesChanged += handler;
    }

    /// <inheritdoc />
    public void UnsubscribeResourcesChanged(Action handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _resourcesChanged -= handler;
    }

    // ---------- IResourceResolver<FlowDef> ----------

    /// <inheritdoc />
    public Type ResourceType => typeof(FlowDef);

    /// <inheritdoc />
    public string ResourceId => "Flow";

    /// <inheritdoc />
    public IEnumerable<ResourceRow> Rows()
    {
        var project = _projectHost.CurrentProject;

        if (project is not null)
        {
            // Flows with an empty Guid are dropped, and names are de-duplicated
            // case-insensitively, keeping the first in EnumerateAll order. Example: device flow
            // "Home" and station "A" flow "home" give one row, with qualified name "Device.Home".
            return EnumerateAll(project)
                .Where(item => item.Flow.Id != Guid.Empty)
                .GroupBy(item => item.Flow.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Select(item => new ResourceRow(item.Flow.Name, item.Qualified, "Flow"));
        }

        return Array.Empty<ResourceRow>();
    }

    /// <inheritdoc />
    public object? TryResolveObject(string path)
        => TryResolve(path, out var value) ? value : null;

    /// <inheritdoc />
    public FlowDef Resolve(string path)
    {
        if (TryResolve(path, out var value))
        {
            return value;
        }

        // Reached when there is no current project, the path is blank, or no flow name matches.
        throw new InvalidOperationException($"流程 '{path}' 不存在。");
    }

    /// <inheritdoc />
    public bool TryResolve(string path, out FlowDef? value)
    {
        // Lookup is by bare flow name, case-insensitive, not by the qualified "Station.Flow" form.
        // Unlike Rows, flows with an empty Id can still match here.
        var item = Find(path);
        // Set to null when nothing matched, so callers must check the return value first.
        value = item?.Flow;
        return item is not null;
    }

    // ---------- ISystemResourceProvider ----------

    /// <inheritdoc />
    public Task<IReadOnlyList<SystemResourceNode>> GetResourcesAsync(
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only once: the tree is built synchronously and returned as an
        // already completed task.
        cancellationToken.ThrowIfCancellationRequested();
        // The "Flows" root is always returned, even with no project loaded, as the only element of
        // the list.
        SystemResourceNode root = new SystemResourceNode
        {
            BrowseName = "Flows",
            Kind = ResourceNodeKind.Folder,
        };

        var project = _projectHost.CurrentProject;

        if (project is not null)
        {
            SystemResourceNode projectNode = new SystemResourceNode
            {
                BrowseName = FirstNonEmpty(project.Name, project.Id.ToString("N")),
                Kind = ResourceNodeKind.Folder,
            };
            AddMetadata(projectNode, "ProjectId", project.Id.ToString("D"), typeof(Guid).FullName!);
            AddMetadata(projectNode, "Version", project.Version);
            AddMetadata(projectNode, "Path", project.Path);
            AddMetadata(projectNode, "MachineTypeId", project.MachineTypeId);

            var globals = project.AllGlobalVariables.ToList();

            if (globals.Count > 0)
            {
                projectNode.Children.Add(BuildVariablesFolder(
                    "GlobalVariables",
                    globals,
                    variable => $"flow://{project.Id:D}/global/{variable.Name}"));
            }

            // An array is used so the walk runs once and is shared by the device partition and
            // every station's filter. A null Owner marks a device flow.
            var flows = EnumerateAll(project).ToArray();

            // 设备流程 - 如果需要，则构建设备流程目录树
            var deviceFlows = flows.Where(item => item.Owner is null)
                .OrderBy(item => item.Flow.Category)
                .ThenBy(item => item.Flow.Name)
                .ToArray();

            if (deviceFlows.Length > 0)
            {
                SystemResourceNode deviceRoot = new SystemResourceNode
                {
                    BrowseName = "DeviceFlows",
                    Kind = ResourceNodeKind.Folder,
                };

                foreach (var item in deviceFlows)
                {
                    deviceRoot.Children.Add(BuildFlowNode(item.Flow, "Device"));
                }

                projectNode.Children.Add(deviceRoot);
            }
            // Each station gets a folder whenever the project has stations, even if that station
            // has no flows or variable groups.
            if (project.Stations.Count > 0)
            {
                SystemResourceNode stationsRoot = new SystemResourceNode
                {
                    BrowseName = "Stations",
                    Kind = ResourceNodeKind.Folder,
                };

                foreach (var station in project.Stations.OrderBy(station => station.Name))
                {
                    SystemResourceNode stationNode = new SystemResourceNode
                    {
                        BrowseName = FirstNonEmpty(station.Name, station.Id.ToString("N")),
                        Kind = ResourceNodeKind.Folder,
                    };
                    AddMetadata(stationNode, "StationId", station.Id.ToString("D"), typeof(Guid).FullName!);

                    // Flows are picked from the shared array by owning station and ordered by
                    // category, then by name, within that station.
                    foreach (var stationFlow in flows
                        .Where(item => item.Owner == station)
                        .OrderBy(item => item.Flow.Category)
                        .ThenBy(item => item.Flow.Name))
                    {
                        // The Scope metadata gets the station name exactly as stored, without the
                        // fallback that BrowseName uses.
                        stationNode.Children.Add(BuildFlowNode(stationFlow.Flow, station.Name));
                    }

                    foreach (var variableGroup in station.LocalVariables.OrderBy(group => group.Name))
                    {
                        // Paths of station variables carry the project, station and group Ids plus
                        // the variable name, so equal names in different groups stay distinct.
                        stationNode.Children.Add(BuildVariablesFolder(
                            FirstNonEmpty(variableGroup.Name, variableGroup.Id.ToString("N")),
                            variableGroup.Variables,
                            variable => $"flow://{project.Id:D}/stations/{station.Id:D}/{variableGroup.Id:D}/{variable.Name}"));
                    }

                    stationsRoot.Children.Add(stationNode);
                }

                projectNode.Children.Add(stationsRoot);
            }

            root.Children.Add(projectNode);
        }

        return Task.FromResult<IReadOnlyList<SystemResourceNode>>(new[] { root });
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated calls do nothing. Existing _resourcesChanged subscribers are kept, but they
        // stop firing once the host handler is removed.
        if (_disposed) return;
        _disposed = true;
        _projectHost.ProjectChanged -= OnProjectChanged;
    }

    // ---------- 私有方法 ----------

    private void OnProjectChanged(FlowProject _)
    {
        // The project argument is ignored; subscribers re-query Rows or GetResourcesAsync to see
        // the new state.
        _resourcesChanged?.Invoke();
    }

    private (FlowDef Flow, string Qualified, FlowStation? Owner)? Find(string path)
    {
        FlowProject? project = _projectHost.CurrentProject;
        if (project is null || string.IsNullOrWhiteSpace(path)) return null;
        var match = EnumerateAll(project).FirstOrDefault(item =>
            string.Equals(item.Flow.Name, path, StringComparison.OrdinalIgnoreCase));
        // A default tuple has a null Flow, and EnumerateAll never yields null flows, so a null
        // Flow means that nothing matched.
        return match.Flow is null ? null : match;
    }

    private static IEnumerable<(FlowDef Flow, string Qualified, FlowStation? Owner)> EnumerateAll(FlowProject project)
    {
        foreach (FlowDef flow in project.DeviceFlows.Where(flow => flow is not null))
        {
            // Device flows are qualified with the "Device." prefix, and their null owner separates
            // them from station flows in the tree.
            yield return (flow, JoinName("Device", flow.Name), null);
        }

        foreach (FlowStation station in project.Stations.Where(station => station is not null))
        {
            foreach (FlowDef flow in station.Flows.Where(flow => flow is not null))
            {
                // Example: station "Press" with flow "Load" yields "Press.Load".
                yield return (flow, JoinName(station.Name, flow.Name), station);
            }
        }
    }

    private static SystemResourceNode BuildFlowNode(FlowDef flow, string scope)
    {
        SystemResourceNode node = new SystemResourceNode
        {
            BrowseName = FirstNonEmpty(flow.Name, flow.Id.ToString("N")),
            Kind = ResourceNodeKind.Method,
        };

        // Metadata entries are read-only variables that carry their value in Description.
        AddMetadata(node, "FlowId", flow.Id.ToString("D"), typeof(Guid).FullName!);
        AddMetadata(node, "Scope", scope);
        AddMetadata(node, "Category", flow.Category.ToString());
        AddMetadata(node, "RuntimeStatus", flow.RuntimeStatus.ToString());
        // The invariant culture keeps the count text independent of the machine's locale.
        AddMetadata(node, "NodeCount", flow.Nodes.Count.ToString(CultureInfo.InvariantCulture), typeof(int).FullName!);
        AddMetadata(node, "ConnectionCount", flow.Connections.Count.ToString(CultureInfo.InvariantCulture), typeof(int).FullName!);

        // Only the dictionary values are used, and their paths are keyed by the flow Id rather
        // than by the project.
        if (flow.LocalVariables.Count > 0)
        {
            node.Children.Add(BuildVariablesFolder(
                "LocalVariables",
                flow.LocalVariables.Select(pair => pair.Value),
                variable => $"flow://{flow.Id:D}/local/{variable.Name}"));
        }

        return node;
    }

    private static SystemResourceNode BuildVariablesFolder(
        string browseName,
        IEnumerable<FlowVariable> variables,
        Func<FlowVariable, string> pathFactory)
    {
        SystemResourceNode folder = new SystemResourceNode
        {
            BrowseName = browseName,
            Kind = ResourceNodeKind.Folder,
        };

        // Null variables are skipped and the rest are sorted by name, so the folder order is
        // stable.
        foreach (FlowVariable variable in variables.Where(variable => variable is not null)
            .OrderBy(variable => variable.Name))
        {
            SystemResourceNode variableNode = new SystemResourceNode
            {
                BrowseName = FirstNonEmpty(variable.Name, "Unnamed"),
                Kind = ResourceNodeKind.Variable,
                Variables =
                {
                    new ResourceVariable
                    {
                        // Unnamed variables differ: the node is browsed as "Unnamed" but its
                        // variable Name is "Value". DataType falls back to System.Object.
                        Name = FirstNonEmpty(variable.Name, "Value"),
                        VariablePath = pathFactory(variable),
                        DataType = FirstNonEmpty(variable.DataType, typeof(object).FullName!),
                        IsReadOnly = false,
                        DisplayName = variable.Name,
                        Description = variable.Description,
                    },
                },
            };
            folder.Children.Add(variableNode);
        }

        return folder;
    }

    /// <summary>
    /// The value goes into Description and DataType defaults to System.String; IsReadOnly is set,
    /// unlike flow variables.
    /// </summary>
    private static void AddMetadata(SystemResourceNode node, string name, string value, string dataType = "System.String")
    {
        node.Variables.Add(new ResourceVariable
        {
            Name = name,
            DataType = dataType,
            IsReadOnly = true,
            DisplayName = name,
            Description = value,
        });
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (string? value in values)
        {
            // Returns the first non-blank value, trimmed. Example: ("  ", " ab12 ") gives "ab12";
            // if every value is blank, "Unnamed" is returned.
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }

        return "Unnamed";
    }

    private static string JoinName(params string?[] segments)
    {
        var clean = segments.Where(segment => !string.IsNullOrWhiteSpace(segment))
            .Select(segment => segment!.Trim())
            .ToArray();
        // Blank segments are dropped before joining. Example: (" Press ", null, "Load") gives
        // "Press.Load"; a station with a blank name gives just the flow name.
        return clean.Length == 0 ? "Unnamed" : string.Join(".", clean);
    }
}
