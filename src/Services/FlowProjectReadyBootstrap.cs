/*
 * Makes sure a flow project is loaded at startup. It does nothing if one is already open;
 * otherwise it loads the subfolder of the projects directory whose project.json was written last.
 * Failing that, it creates an empty project, attaches it to the host and saves it. Each failure
 * shown here is returned as a result.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Flow.Services;

/// <summary>
/// 启动时使活动流程工程就绪：打开最近写入的工程，没有时建立并保存 NewProject。
/// </summary>
[Singleton<FlowProjectReadyBootstrap>]
internal sealed class FlowProjectReadyBootstrap
{
    private const string DefaultProjectName = "NewProject";

    private readonly IFlowProjectHost _projectHost;
    private readonly IFlowStoragePathService _paths;
    private readonly ILogService _logger;

    public FlowProjectReadyBootstrap(IFlowProjectHost projectHost, IFlowStoragePathService paths, ILogService logger)
    {
        _projectHost = projectHost;
        _paths = paths;
        _logger = logger;
    }

    public async Task<FlowResult> LoadOrApplyDefaultAsync(CancellationToken ct)
    {
        if (_projectHost.CurrentProject is not null)
        {
            return FlowResult.Ok();
        }

        var projectsDir = _paths.ProjectsDir();
        // A missing projects directory, or subfolders without project.json, lead to the default
        // project; folders are ranked by the file's write time, not the folder's.
        var latest = Directory.Exists(projectsDir)
            ? Directory.GetDirectories(projectsDir)
                .Where(dir => File.Exists(Path.Combine(dir, "project.json")))
                .OrderByDescending(dir => File.GetLastWriteTimeUtc(Path.Combine(dir, "project.json")))
                .FirstOrDefault()
            : null;

        if (latest is not null)
        {
            return await _projectHost.LoadProjectAsync(latest, ct).ConfigureAwait(false)
                ? FlowResult.Ok()
                : FlowResult.Fail($"无法加载流程工程: {latest}");
        }

        _logger.Info($"未找到流程工程，建立默认工程 {DefaultProjectName}");
        var project = new FlowProject { Name = DefaultProjectName };
        // The default project is attached before it is saved, and a failed attach skips the save.
        if (!await _projectHost.LoadProjectAsync(project, ct).ConfigureAwait(false))
        {
            return FlowResult.Fail("无法附加默认流程工程");
        }

        // The save uses a null path, and LastSaveError supplies the host's reason when it has one.
        return await _projectHost.SaveProjectAsync(project, null, ct).ConfigureAwait(false)
            ? FlowResult.Ok()
            : FlowResult.Fail(_projectHost.LastSaveError ?? "保存默认流程工程失败");
    }
}
