// Stand-in for the host platform: the plug-in SDK contracts that the host loads plug-ins through.

namespace BRAVANIA.Plugin.SDK
{
    /// <summary>How much the host depends on a participant.</summary>
    public enum RuntimeCriticality
    {
        Optional,
        Required,
    }

    /// <summary>Who a runtime participant is and what it needs before it.</summary>
    public sealed class RuntimeParticipantDescriptor
    {
        public RuntimeParticipantDescriptor(
            string id,
            string displayName,
            RuntimeCriticality criticality,
            IReadOnlyList<string> dependsOn)
        {
            Id = id;
            DisplayName = displayName;
            Criticality = criticality;
            DependsOn = dependsOn;
        }

        public string Id { get; }

        public string DisplayName { get; }

        public RuntimeCriticality Criticality { get; }

        public IReadOnlyList<string> DependsOn { get; }
    }

    /// <summary>A plug-in part the host runs through its start-up and stop phases.</summary>
    public interface IBravaniaRuntimeParticipant
    {
        RuntimeParticipantDescriptor Descriptor { get; }

        Task InitializeAsync(CancellationToken ct);

        Task StartAsync(CancellationToken ct);

        Task OnApplicationReadyAsync(CancellationToken ct);

        Task StopAsync(CancellationToken ct);
    }
}

namespace BRAVANIA.Plugin.SDK.Registration
{
    /// <summary>The host registers the marked class as the singleton of <typeparamref name="TService"/>.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class SingletonAttribute<TService> : Attribute
    {
    }
}
