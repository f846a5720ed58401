/*
 * Builds the text that locates a flow run in logs and failure messages. This is either a bracketed
 * "[station/flow]" prefix or a location phrase made of station, flow and step segments, placed in
 * front of a failure reason. The station name is found by looking up the flow's id in the project.
 * Blank parts become "-" in prefixes and are left out of location phrases. FormatFailure calls
 * IsLocated first, so a reason that already contains any location marker is returned unchanged
 * rather than prefixed twice.
 */
using System.Linq;
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// 格式化流程执行日志的流程上下文前缀与失败定位，形如 <c>[工站/流程]</c>。
/// 流程执行日志统一按此格式带上工站/流程信息，便于定位执行源头。
/// </summary>
internal static class FlowContextFormatter
{
    /// <summary>按 <see cref="FlowDef"/> 格式化前缀；工站通过 <paramref name="project"/> 反查解析，无匹配降级为 <c>-</c>。</summary>
    public static string Format(FlowDef? flow, FlowProject? project = null)
    {
        if (flow is null) return "[-/-]";
        // The station is trimmed only after the blank check, so a whitespace-only station name
        // shows as "-".
        var station = project?.FindStationByFlow(flow.Id)?.Name;
        var stationText = string.IsNullOrWhiteSpace(station) ? "-" : station.Trim();
        var flowNameText = string.IsNullOrWhiteSpace(flow.Name) ? "-" : flow.Name.Trim();
        return $"[{stationText}/{flowNameText}]";
    }

    /// <summary>按流程名反查后格式化（用于仅持有流程名的入口）；未找到流程时工站降级为 <c>-</c>。</summary>
    public static string Format(string? flowName, FlowProject? project)
    {
        // The first flow whose name matches case-insensitively is used. A blank name or a missing
        // project skips the lookup.
        var flow = string.IsNullOrWhiteSpace(flowName) || project is null
            ? null
            : project.AllFlows.FirstOrDefault(f => string.Equals(f.Name, flowName, StringComparison.OrdinalIgnoreCase));
        if (flow is not null) return Format(flow, project);

        var flowNameText = string.IsNullOrWhiteSpace(flowName) ? "-" : flowName.Trim();
        // An unresolved flow name still appears in the prefix, but the station is always "-"
        // because no flow id was found to look it up.
        return $"[-/{flowNameText}]";
    }

    /// <summary>
    /// 失败原因定位化：在已有原因前拼接「工站「X」流程「Y」步骤「Z」」。
    /// <list type="bullet">
    ///   <item>上游已定位（含「工站「」「流程「」「步骤「」）的原因照常返回，避免重复拼接。</item>
    ///   <item>否则沿 <paramref name="project"/> 反查 <paramref name="flow"/> 得工站名，与流程名 / 步骤名拼接到原因前；
    ///   三段全无时返回原因本身。</item>
    /// </list>
    /// </summary>
    public static string FormatFailure(FlowDef? flow, FlowProject? project, string? nodeName, string? reason)
    {
        // A blank reason is replaced by a default failure text before the located check and before
        // prefixing.
        var reasonText = string.IsNullOrWhiteSpace(reason) ? "节点执行失败" : reason.Trim();
        if (IsLocated(reasonText)) return reasonText;

        var location = FormatLocation(flow, project, nodeName);
        // For example, station "A", flow "B" and no step name give "工站「A」流程「B」：" followed by the
        // reason; if all three parts are blank, the bare reason is returned.
        return string.IsNullOrEmpty(location) ? reasonText : $"{location}：{reasonText}";
    }

    /// <summary>原因文本是否已携带「工站/流程/步骤」定位前缀（避免重复拼接）。</summary>
    internal static bool IsLocated(string? text)
        => !string.IsNullOrWhiteSpace(text)
           && (text.Contains("工站「", StringComparison.Ordinal)
               || text.Contains("流程「", StringComparison.Ordinal)
               || text.Contains("步骤「", StringComparison.Ordinal));

    private static string FormatLocation(FlowDef? flow, FlowProject? project, string? nodeName)
    {
        // The station lookup needs both a flow and a project; if either is null, the station
        // segment is left out.
        var stationName = (flow is not null ? project?.FindStationByFlow(flow.Id)?.Name : null)?.Trim();
        var flowName = flow?.Name?.Trim();
        var stepName = nodeName?.Trim();

        var segments = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(stationName)) segments.Add($"工站「{stationName}」");
        if (!string.IsNullOrWhiteSpace(flowName)) segments.Add($"流程「{flowName}」");
        if (!string.IsNullOrWhiteSpace(stepName)) segments.Add($"步骤「{stepName}」");
        return string.Concat(segments);
    }
}
