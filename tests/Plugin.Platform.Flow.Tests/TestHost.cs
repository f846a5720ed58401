using System.Collections.Concurrent;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Plugin.SDK;
using Host.Stubs;
using Microsoft.Extensions.DependencyInjection;

namespace Plugin.Platform.Flow.Tests;

/// <summary>
/// The container as the host builds it, over a temporary data folder that is removed on dispose.
/// </summary>
internal sealed class TestHost : IDisposable
{
    public TestHost()
    {
        DataRoot = Directory.CreateTempSubdirectory("flowtest").FullName;
        Services = new ServiceCollection()
            .AddHostStandIns(DataRoot)
            .AddPlugin(typeof(FlowRuntimeParticipant).Assembly)
            .AddSingleton<ILogService>(Log)
            .BuildServiceProvider();
    }

    public string DataRoot { get; }

    /// <summary>Every log line, as "LEVEL message".</summary>
    public RecordingLog Log { get; } = new();

    public ServiceProvider Services { get; }

    public IBravaniaRuntimeParticipant Participant => Services.GetServices<IBravaniaRuntimeParticipant>().Single();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>A host whose participant has run InitializeAsync, so the nodes are registered.</summary>
    public static async Task<TestHost> InitializedAsync()
    {
        var host = new TestHost();
        await host.Participant.InitializeAsync(CancellationToken.None);
        return host;
    }

    public void Dispose()
    {
        Services.Dispose();
        Directory.Delete(DataRoot, recursive: true);
    }
}

/// <summary>Builds flows in code: nodes joined in the order given, each from the one before by its port.</summary>
internal sealed class FlowBuilder
{
    private readonly FlowDef _flow;

    public FlowBuilder(string name, FlowCategory category = FlowCategory.Normal)
    {
        _flow = new FlowDef { Name = name, Category = category };
    }

    public FlowNodeData Node(string nodeType, string? name = null, params (string Key, string Value)[] parameters)
    {
        var node = new FlowNodeData
        {
            NodeType = nodeType,
            Name = name ?? string.Empty,
            Parameters = parameters.ToDictionary(p => p.Key, p => p.Value),
        };
        _flow.Nodes.Add(node);
        return node;
    }

    public FlowBuilder Connect(FlowNodeData from, FlowNodeData to, string? port = "Out")
    {
        _flow.Connections.Add(new FlowConnection { SourceNodeId = from.Id, SourcePort = port, TargetNodeId = to.Id });
        return this;
    }

    public FlowDef Build() => _flow;
}

/// <summary>Keeps each log line so a test can read what was warned about.</summary>
internal sealed class RecordingLog : ILogService
{
    public ConcurrentQueue<string> Lines { get; } = new();

    public void Info(string message) => Lines.Enqueue("INFO " + message);

    public void Warn(string message) => Lines.Enqueue("WARN " + message);

    public void Error(string message, Exception? ex = null) => Lines.Enqueue("ERROR " + message);

    public bool Has(string level, string part) => Lines.Any(line => line.StartsWith(level) && line.Contains(part));
}
