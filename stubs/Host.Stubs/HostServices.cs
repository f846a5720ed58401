// Stand-in for the host platform: how the host builds its container and loads a plug-in.
using System.Reflection;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Variable.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;

namespace Host.Stubs;

public static class HostServices
{
    /// <summary>Registers the host's own services as stand-ins, with data under <paramref name="dataRoot"/>.</summary>
    public static IServiceCollection AddHostStandIns(this IServiceCollection services, string dataRoot)
    {
        services.AddSingleton<ILogService, ConsoleLogService>();
        services.AddSingleton<IStoragePathService>(new StoragePathService(dataRoot));
        services.AddSingleton<VariableTypeRegistry>();
        services.AddSingleton<IVariableTypeRegistry>(sp => sp.GetRequiredService<VariableTypeRegistry>());
        services.AddSingleton<VariableEditor>();
        services.AddSingleton<IVariableEditor>(sp => sp.GetRequiredService<VariableEditor>());
        services.AddSingleton<SafetySystem>();
        services.AddSingleton<ISafetySystem>(sp => sp.GetRequiredService<SafetySystem>());
        services.AddSingleton<IEquipmentSystem, EquipmentSystem>();
        services.AddSingleton<IDevicePartTree, DevicePartTree>();
        services.AddSingleton<IEventAggregator, EventAggregator>();
        // The platform's container resolves Lazy<T> for any registered T.
        services.AddTransient(typeof(Lazy<>), typeof(LazyService<>));
        return services;
    }

    /// <summary>
    /// Registers each class of the plug-in carrying [Singleton&lt;T&gt;] as the singleton of T, and each
    /// runtime participant as one.
    /// </summary>
    public static IServiceCollection AddPlugin(this IServiceCollection services, Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract))
        {
            foreach (var attribute in type.GetCustomAttributes(inherit: false))
            {
                var attributeType = attribute.GetType();
                if (attributeType.IsGenericType && attributeType.GetGenericTypeDefinition() == typeof(SingletonAttribute<>))
                {
                    services.AddSingleton(attributeType.GetGenericArguments()[0], type);
                }
            }

            if (typeof(IBravaniaRuntimeParticipant).IsAssignableFrom(type))
            {
                services.AddSingleton(typeof(IBravaniaRuntimeParticipant), type);
            }
        }

        return services;
    }

    private sealed class LazyService<T>(IServiceProvider provider) : Lazy<T>(provider.GetRequiredService<T>)
        where T : notnull
    {
    }
}
