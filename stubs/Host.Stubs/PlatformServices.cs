// Stand-in for the host platform: the core, variable and equipment contracts the plug-in calls.
namespace BRAVANIA.Core.Abstractions
{
    /// <summary>The host's log.</summary>
    public interface ILogService
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message, Exception? ex = null);
    }

    /// <summary>Where the host keeps its data.</summary>
    public interface IStoragePathService
    {
        string GetDataPath(params string[] segments);
    }
}

namespace BRAVANIA.Variable.Abstractions
{
    /// <summary>Variable type names known to the host's variable system.</summary>
    public interface IVariableTypeRegistry
    {
        void Register(string typeName, Type clrType);
    }

    /// <summary>The host's variable editor; a prefix routes its variables to their owner.</summary>
    public interface IVariableEditor
    {
        void RegisterPrefix(string prefix, string ownerId);
    }
}

namespace BRAVANIA.Equipment.Abstractions
{
    /// <summary>What the safety system is told about a node that is about to run.</summary>
    public sealed record NodeSafetyContext(string FlowName, Guid NodeId, string NodeName, string NodeType);

    /// <summary>The machine's safety system.</summary>
    public interface ISafetySystem
    {
        /// <summary>The alarm that is active now, or null.</summary>
        string? ActiveAlarm { get; }

        /// <summary>The reason the node may not run now, or null when it may.</summary>
        string? CheckInterlock(NodeSafetyContext context);
    }

    /// <summary>The machine's equipment; the plug-in only hands it on.</summary>
    public interface IEquipmentSystem
    {
    }
}

namespace BRAVANIA.Equipment.Parts
{
    /// <summary>The machine's tree of device parts; the plug-in only holds it.</summary>
    public interface IDevicePartTree
    {
    }
}

namespace BRAVANIA.Equipment.Capabilities
{
    /// <summary>The outcome of an equipment command.</summary>
    public sealed class EqpCommandResult
    {
        public bool Success { get; init; }

        public string Owner { get; init; } = string.Empty;

        public string? Code { get; init; }

        public string? Message { get; init; }

        public static EqpCommandResult Ok(string owner, string? message = null)
            => new() { Success = true, Owner = owner, Code = "Ok", Message = message };

        public static EqpCommandResult Cancelled(string owner, string message)
            => new() { Success = false, Owner = owner, Code = "Cancelled", Message = message };

        public static EqpCommandResult Rejected(string owner, string code, string message)
            => new() { Success = false, Owner = owner, Code = code, Message = message };
    }
}

namespace BRAVANIA.Equipment.Actions
{
    using BRAVANIA.Equipment.Capabilities;

    /// <summary>Marks a method as an equipment action.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ActionAttribute : Attribute
    {
        public ActionAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }

    /// <summary>The key an action is called by.</summary>
    public readonly record struct EquipmentActionKey(string Value);

    /// <summary>Runs an action with its arguments.</summary>
    public delegate ValueTask<EqpCommandResult> EquipmentActionHandler(object? arguments, CancellationToken cancellationToken);

    /// <summary>An action an equipment object offers.</summary>
    public sealed class EquipmentAction
    {
        public EquipmentAction(EquipmentActionKey key, string displayName, EquipmentActionHandler handler)
        {
            Key = key;
            DisplayName = displayName;
            Handler = handler;
        }

        public EquipmentActionKey Key { get; }

        public string DisplayName { get; }

        public EquipmentActionHandler Handler { get; }

        public Type? ArgsType { get; init; }
    }
}
