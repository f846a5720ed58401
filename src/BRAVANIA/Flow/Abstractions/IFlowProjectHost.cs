/*
 * Declares how the current flow project is held, loaded and saved. A host owns the open project,
 * raises ProjectChanged and keeps the last save error. A storage service reads and writes a
 * project's project.json, and a path service lays out folders beneath one root. Those folders run
 * from the projects folder to one project's folder, then to its flows folder and to each flow
 * file.
 */
using BRAVANIA.Flow.Models;

namespace BRAVANIA.Flow.Abstractions;

/// <summary>持有当前流程工程，并负责打开与保存。</summary>
public interface IFlowProjectHost
{
    /// <summary>当前打开的工程；未打开时为 null。</summary>
    FlowProject? CurrentProject { get; }

    /// <summary>当前工程被加载、附加或保存后触发。</summary>
    event Action<FlowProject?>? ProjectChanged;

    /// <summary>最近一次保存失败的原因；成功保存后为 null。</summary>
    string? LastSaveError { get; }

    /// <summary>从工程目录或 project.json 文件加载工程。</summary>
    Task<bool> LoadProjectAsync(string path, CancellationToken ct = default);

    /// <summary>附加一个工程对象作为当前工程。</summary>
    Task<bool> LoadProjectAsync(FlowProject project, CancellationToken ct = default);

    /// <summary>读取子流程文件，不改变当前工程。</summary>
    Task<FlowProject?> LoadFlowAsync(string path, CancellationToken ct = default);

    /// <summary>保存当前工程；路径为空时保存到默认目录。</summary>
    Task<bool> SaveProjectAsync(string? path = null, CancellationToken ct = default);

    /// <summary>保存指定工程；路径为空时保存到默认目录。</summary>
    Task<bool> SaveProjectAsync(FlowProject project, string? path = null, CancellationToken ct = default);
}

/// <summary>读写流程工程文件。</summary>
public interface IFlowProjectStorageService
{
    /// <summary>目录读取其 project.json，文件直接读取；不存在时为 null。</summary>
    FlowProject? LoadProject(string path);

    /// <summary>写入给定目录的 project.json；路径为空时写入工程的默认位置。</summary>
    bool SaveProject(FlowProject project, string? path);
}

/// <summary>流程工程的各存储路径，均位于宿主数据目录之下。</summary>
public interface IFlowStoragePathService
{
    /// <summary>
    /// The root that every other path built by this service sits under.
    /// </summary>
    string ResolveRootPath();

    string ProjectsDir();

    /// <summary>
    /// The per-project paths below all take the project name, so renaming a project moves where its
    /// files are looked up.
    /// </summary>
    string ProjectDir(string projectName);

    string ProjectIndexJson(string projectName);

    string FlowsDir(string projectName);

    /// <summary>
    /// Needs both the project name and the flow name, so each flow file is addressed within its own
    /// project.
    /// </summary>
    string FlowJson(string projectName, string flowName);

    string GlobalVariablesJson(string projectName);
}
