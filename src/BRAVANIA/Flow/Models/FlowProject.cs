/*
 * Models a whole flow project as it is serialized to JSON: global variable groups, device-level
 * flows, and stations that each own their own flows and variable groups. Properties marked
 * JsonIgnore are runtime views that flatten this tree, listing device flows before station flows.
 * EnumerateFlowVariables walks globals first, then station variables, then flow locals, and tags
 * each with its scope name. InitializeVariables uses that walk to set each variable's runtime
 * Value from its DefaultValue text, converting the text by the CLR type named in DataType.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json.Serialization;

namespace BRAVANIA.Flow.Models;

/// <summary>
/// 流程工程：全局变量、设备流程与工站。
/// </summary>
public sealed class FlowProject
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public string Version { get; set; } = "1.0";

    public string Path { get; set; } = string.Empty;

    public string MachineTypeId { get; set; } = string.Empty;

    public List<FlowVariableGroup> GlobalVariables { get; set; } = new();

    public List<FlowDef> DeviceFlows { get; set; } = new();

    public List<FlowStation> Stations { get; set; } = new();

    /// <summary>所有全局变量组中的变量。</summary>
    [JsonIgnore]
    public IEnumerable<FlowVariable> AllGlobalVariables => GlobalVariables.SelectMany(group => group.Variables);

    /// <summary>设备流程在前，其后为各工站的流程。</summary>
    [JsonIgnore]
    public IEnumerable<FlowDef> AllFlows => DeviceFlows.Concat(Stations.SelectMany(station => station.Flows));

    /// <summary>
    /// Builds a new list on every call, in AllFlows order, covering device flows and station flows
    /// alike.
    /// </summary>
    public List<FlowDef> GetFlowsByCategory(FlowCategory category)
        => AllFlows.Where(flow => flow.Category == category).ToList();

    /// <summary>
    /// Searches only the station flow lists, so it gives null both for device flows and for unknown
    /// ids.
    /// </summary>
    public FlowStation? FindStationByFlow(Guid flowId)
        => Stations.FirstOrDefault(station => station.Flows.Any(flow => flow.Id == flowId));

    /// <summary>
    /// 依次给出全局变量（作用域 "Global"）、工站变量（工站名）与流程局部变量（流程名）。
    /// </summary>
    public IEnumerable<(FlowVariable Variable, string Scope)> EnumerateFlowVariables()
    {
        foreach (var variable in AllGlobalVariables)
        {
            yield return (variable, "Global");
        }

        foreach (var station in Stations)
        {
            foreach (var variable in station.LocalVariables.SelectMany(group => group.Variables))
            {
                yield return (variable, station.Name);
            }
        }

        // Flow locals come last. When a consumer keys these entries by name and lets later ones
        // win, as the FlowExecutionContext constructor does, the flow locals override station and
        // global variables that share their name.
        foreach (var flow in AllFlows)
        {
            foreach (var variable in flow.LocalVariables.Values)
            {
                yield return (variable, flow.Name);
            }
        }
    }

    /// <summary>
    /// 以默认值初始化各变量的当前值：按 DataType 转换（不变区域性），null 默认值保持 null，
    /// 非字符串类型的空白默认值也为 null。
    /// </summary>
    public void InitializeVariables()
    {
        foreach (var (variable, _) in EnumerateFlowVariables())
        {
            // A null entry in a variable list is skipped rather than causing an exception.
            if (variable is null)
            {
                continue;
            }

            // Type.GetType returns null for a name it cannot resolve. Examples: with System.Int32,
            // the default "42" becomes the int 42 and " " becomes null; with System.String, " "
            // stays " "; with an unknown type name, the text is kept unchanged. A default the
            // converter cannot parse, such as "abc" for System.Int32, throws, which stops the loop
            // and leaves the later variables unset.
            var clrType = string.IsNullOrWhiteSpace(variable.DataType) ? null : Type.GetType(variable.DataType);
            // An unknown type keeps the default text as it is; a blank default of a non-string type has
            // no value to convert, so it stays null.
            variable.Value = variable.DefaultValue is null || clrType is null
                ? variable.DefaultValue
                : string.IsNullOrWhiteSpace(variable.DefaultValue) && clrType != typeof(string)
                    ? null
                    : TypeDescriptor.GetConverter(clrType).ConvertFromString(null, CultureInfo.InvariantCulture, variable.DefaultValue);
        }
    }
}

/// <summary>工站：其流程与局部变量组。</summary>
public sealed class FlowStation
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public List<FlowDef> Flows { get; set; } = new();

    /// <summary>
    /// Station-scoped variable groups; EnumerateFlowVariables tags each of their variables with the
    /// station's Name.
    /// </summary>
    public List<FlowVariableGroup> LocalVariables { get; set; } = new();
}

/// <summary>变量组。</summary>
public sealed class FlowVariableGroup
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public List<FlowVariable> Variables { get; set; } = new();
}

/// <summary>流程变量；DataType 为 CLR 全名，例如 "System.Boolean"。</summary>
public sealed class FlowVariable
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to System.String, so a variable with no type set keeps its default text when
    /// initialized.
    /// </summary>
    public string DataType { get; set; } = "System.String";

    public string? Description { get; set; }

    /// <summary>
    /// Stored as text and parsed with the invariant culture when variables are initialized, so a
    /// System.Double default must be written as "1.5", never "1,5".
    /// </summary>
    public string? DefaultValue { get; set; }

    /// <summary>运行期的当前值。</summary>
    [JsonIgnore]
    public object? Value { get; set; }
}
