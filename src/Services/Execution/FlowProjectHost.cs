/*
 * Keeps the currently open flow project in memory and loads and saves projects through the storage
 * service. A load by path checks that the path exists, asks storage for the project, fills in a
 * blank path and then attaches it. Attaching initializes the project's variables, publishes it as
 * CurrentProject and raises ProjectChanged. Every method does its work synchronously and returns a
 * completed task, and failures are logged and reported as false or null.
 */
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Core.Abstractions;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// Flow project host: stores the current project in memory and provides async open / save.
/// </summary>
[Singleton<IFlowProjectHost>]
internal sealed class FlowProjectHost : IFlowProjectHost
{
    private readonly ILogService _logger;
    private readonly IFlowProjectStorageService _projectStorage;
    private FlowProject? _currentProject;

    public FlowProjectHost(
        ILogService logger,
        IFlowProjectStorageService projectStorage)
    {
        _logger = logger;
        _projectStorage = projectStorage;
    }

    /// <inheritdoc />
    public FlowProject? CurrentProject
    {
        // Volatile read and write let a project set on one thread be seen by others without a
        // lock; AttachProject and a successful save both publish through the private setter.
        get => Volatile.Read(ref _currentProject);
        private set => Volatile.Write(ref _currentProject, value);
    }

    /// <inheritdoc />
    public event System.Action<FlowProject?>? ProjectChanged;

    /// <inheritdoc />
    public string? LastSaveError { get; private set; }

    /// <inheritdoc />
    public Task<bool> LoadProjectAsync(string path, CancellationToken ct = default)
    {
        // The path may be a directory or a file; if neither exists this returns false without
        // calling storage and leaves CurrentProject unchanged.
        var exists = Directory.Exists(path) || File.Exists(path);
        if (!exists)
        {
            _logger.Warn($"流程工程不存在: {path}");
            return Task.FromResult(false);
        }

        try
        {
            // The token is checked once before the synchronous load; a cancellation thrown here is
            // caught below and reported as false, not as a canceled task.
            ct.ThrowIfCancellationRequested();
            var loadedProject = _projectStorage.LoadProject(path);
            if (loadedProject is null)
            {
                _logger.Error($"反序列化流程工程失败: {path}");
                return Task.FromResult(false);
            }

            // A path supplied by storage is kept; the requested path is used only when it is
            // blank.
            if (string.IsNullOrWhiteSpace(loadedProject.Path))
            {
                loadedProject.Path = path;
            }

            AttachProject(loadedProject);
            _logger.Info($"流程工程加载完成: {Path.GetFileName(path)}");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.Error($"加载流程工程失败: {path}", ex);
            return Task.FromResult(false);
        }
    }

    /// <inheritdoc />
    public Task<bool> LoadProjectAsync(FlowProject project, CancellationToken ct = default)
    {
        if (project is null)
            return Task.FromResult(false);

        // Unlike the path overload, cancellation here yields a canceled task rather than false.
        if (ct.IsCancellationRequested)
            return Task.FromCanceled<bool>(ct);

        AttachProject(project);
        _logger.Info($"Flow project attached: {project.Name}");
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    public Task<FlowProject?> LoadFlowAsync(string path, CancellationToken ct = default)
    {
        // Loads a project for use as a subflow without attaching it, so CurrentProject, its
        // variables and ProjectChanged are untouched; null means missing or failed.
        var exists = Directory.Exists(path) || File.Exists(path);
        if (!exists)
        {
            return Task.FromResult<FlowProject?>(null);
        }

        try
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(_projectStorage.LoadProject(path));
        }
        catch (Exception ex)
        {
            _logger.Error($"加载子流程失败: {path}", ex);
            return Task.FromResult<FlowProject?>(null);
        }
    }

    /// <inheritdoc />
    public Task<bool> SaveProjectAsync(string? path = null, CancellationToken ct = default)
    {
        var target = CurrentProject;
        if (target is null)
        {
            LastSaveError = "当前未打开流程工程";
            _logger.Warn($"保存流程工程失败：{LastSaveError}");
            return Task.FromResult(false);
        }

        return SaveProjectAsync(target, path, ct);
    }

    /// <inheritdoc />
    public Task<bool> SaveProjectAsync(FlowProject project, string? path = null, CancellationToken ct = default)
    {
        // Cleared first, so after a successful save LastSaveError is null and after a failed one
        // it holds that failure until the next save.
        LastSaveError = null;
        try
        {
            ct.ThrowIfCancellationRequested();
            var saved = _projectStorage.SaveProject(project, path);
            // ProjectChanged is raised only when the saved object is the current project; saving
            // any other project sends no notification.
            if (saved && ReferenceEquals(CurrentProject, project))
            {
                CurrentProject = project;
                ProjectChanged?.Invoke(project);
            }
            if (!saved)
            {
                LastSaveError = string.IsNullOrWhiteSpace(path)
                    ? "写入流程工程默认目录失败"
                    : $"写入项目目录失败: {path}";
            }
            return Task.FromResult(saved);
        }
        catch (Exception ex)
        {
            LastSaveError = $"{ex.GetType().Name}: {ex.Message}";
            _logger.Error($"保存流程工程失败: {path ?? project.Path}", ex);
            return Task.FromResult(false);
        }
    }

    private void AttachProject(FlowProject project)
    {
        // Variables are initialized before the project is published, so ProjectChanged subscribers
        // and later CurrentProject readers see them ready.
        project.InitializeVariables();
        CurrentProject = project;
        ProjectChanged?.Invoke(project);
    }
}
