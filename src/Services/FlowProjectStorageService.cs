/*
 * Reads and writes a project as indented JSON, with enums as strings and property names matched
 * without case. On load the path can be either a project folder or the file itself. On save a
 * blank path uses the storage path service's location for the project's name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Flow.Services;

/// <summary>
/// 以 JSON 读写流程工程（project.json）。读写错误向上抛出，由 <see cref="IFlowProjectHost"/> 报告。
/// </summary>
[Singleton<IFlowProjectStorageService>]
public sealed class FlowProjectStorageService : IFlowProjectStorageService
{
    private const string ProjectFileName = "project.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IFlowStoragePathService _paths;

    public FlowProjectStorageService(IFlowStoragePathService paths)
    {
        _paths = paths;
    }

    /// <inheritdoc />
    public FlowProject? LoadProject(string path)
    {
        // Any path that is not an existing directory is taken as the file, so a folder that does
        // not exist yet gives a missing file and null.
        var file = Directory.Exists(path) ? Path.Combine(path, ProjectFileName) : path;
        if (!File.Exists(file))
        {
            return null;
        }

        return JsonSerializer.Deserialize<FlowProject>(File.ReadAllText(file), JsonOptions);
    }

    /// <inheritdoc />
    public bool SaveProject(FlowProject project, string? path)
    {
        var file = string.IsNullOrWhiteSpace(path)
            ? _paths.ProjectIndexJson(project.Name)
            : Path.Combine(path, ProjectFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(project, JsonOptions));
        // Returns true whenever no exception is thrown; write errors surface as exceptions, not as
        // false.
        return true;
    }
}
