/*
 * Builds every path for flow storage under the platform data folder "Flow". Each project lives in
 * Flow/Projects/<name>, which holds project.json, a flows folder of <flow>.flow.json files and
 * variables/global.vars.json. All project paths derive from ProjectDir, so they share one
 * normalisation. Names are trimmed, and a blank one becomes "NewProject": "  Demo " maps to
 * Flow/Projects/Demo. Flow names go through the same rule, so a blank flow name becomes
 * NewProject.flow.json. Only the ends of a name are touched.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Flow.Services;

/// <summary>
/// 流程工程存储路径的默认实现，将工程相关的路径构造统一起来。
/// </summary>
[Singleton<IFlowStoragePathService>]
public sealed class FlowStoragePathService : IFlowStoragePathService
{
    /// <summary>
    /// Each path is built by passing its segments, in order, to this service's GetDataPath.
    /// </summary>
    private readonly IStoragePathService _storagePathService;

    /// <summary>
    /// 初始化流程存储路径服务。
    /// </summary>
    /// <param name="storagePathService">平台存储路径服务。</param>
    public FlowStoragePathService(IStoragePathService storagePathService)
    {
        _storagePathService = storagePathService;
    }

    /// <inheritdoc />
    public string ResolveRootPath() => _storagePathService.GetDataPath("Flow");

    /// <inheritdoc />
    public string ProjectsDir()
        => _storagePathService.GetDataPath("Flow", "Projects");

    /// <inheritdoc />
    public string ProjectDir(string projectName)
        => _storagePathService.GetDataPath("Flow", "Projects", SanitizeName(projectName));

    /// <inheritdoc />
    public string ProjectIndexJson(string projectName)
        => Path.Combine(ProjectDir(projectName), "project.json");

    /// <inheritdoc />
    public string FlowsDir(string projectName)
        => Path.Combine(ProjectDir(projectName), "flows");

    /// <inheritdoc />
    public string FlowJson(string projectName, string flowName)
        => Path.Combine(FlowsDir(projectName), $"{SanitizeName(flowName)}.flow.json");

    /// <inheritdoc />
    public string GlobalVariablesJson(string projectName)
        => Path.Combine(ProjectDir(projectName), "variables", "global.vars.json");

    /// <summary>
    /// 规范化名称：为空或仅含空白时使用默认名称，否则去除首尾空白。
    /// </summary>
    /// <param name="name">原始名称。</param>
    /// <returns>规范化后的名称。</returns>
    private static string SanitizeName(string name) => string.IsNullOrWhiteSpace(name) ? "NewProject" : name.Trim();
}
