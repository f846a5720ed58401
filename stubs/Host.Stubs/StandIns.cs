// Stand-in for the host platform: plain versions of the host services the plug-in is handed.
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Variable.Abstractions;

namespace Host.Stubs;

/// <summary>Writes one line per call, with its level.</summary>
public sealed class ConsoleLogService : ILogService
{
    public void Info(string message) => Console.WriteLine($"[INFO] {message}");

    public void Warn(string message) => Console.WriteLine($"[WARN] {message}");

    public void Error(string message, Exception? ex = null)
        => Console.WriteLine(ex is null ? $"[ERROR] {message}" : $"[ERROR] {message} ({ex.GetType().Name}: {ex.Message})");
}

/// <summary>Every data path lies under one root folder.</summary>
public sealed class StoragePathService(string dataRoot) : IStoragePathService
{
    public string GetDataPath(params string[] segments) => Path.Combine([dataRoot, .. segments]);
}

/// <summary>Keeps the variable types it is given.</summary>
public sealed class VariableTypeRegistry : IVariableTypeRegistry
{
    public Dictionary<string, Type> Types { get; } = new();

    public void Register(string typeName, Type clrType) => Types[typeName] = clrType;
}

/// <summary>Keeps the editor prefixes it is given, with their owners.</summary>
public sealed class VariableEditor : IVariableEditor
{
    public Dictionary<string, string> Prefixes { get; } = new();

    public void RegisterPrefix(string prefix, string ownerId) => Prefixes[prefix] = ownerId;
}

/// <summary>A safety system whose alarm and interlocked node types are set by hand.</summary>
public sealed class SafetySystem : ISafetySystem
{
    public string? ActiveAlarm { get; set; }

    public HashSet<string> InterlockedNodeTypes { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string? CheckInterlock(NodeSafetyContext context)
        => InterlockedNodeTypes.Contains(context.NodeType)
            ? $"节点类型 {context.NodeType} 处于互锁状态"
            : null;
}

/// <summary>The machine's equipment, with nothing in it.</summary>
public sealed class EquipmentSystem : IEquipmentSystem
{
}

/// <summary>The machine's device part tree, with nothing in it.</summary>
public sealed class DevicePartTree : IDevicePartTree
{
}
