// Stand-in for the host program: builds the container as the host does, runs the plug-in's
// participants through their phases and raises each line of standard input as a flow event.
using System.Reflection;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Events;
using BRAVANIA.Plugin.SDK;
using Host.Stubs;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;

if (args.Length == 0)
{
    Console.Error.WriteLine("用法: dotnet run --project stubs/FlowHost -- <数据目录>");
    return 2;
}

await using var provider = new ServiceCollection()
    .AddHostStandIns(Path.GetFullPath(args[0]))
    .AddPlugin(Assembly.Load("Plugin.Platform.Flow"))
    .BuildServiceProvider();

var eventBus = provider.GetRequiredService<IEventAggregator>();
eventBus.GetEvent<PubSubEvent<FlowNodeExecutedEvent>>().Subscribe(e =>
    Console.WriteLine($"[NODE] {e.Args.FlowName}/{e.Args.NodeName} ({e.Args.NodeType}) 已执行, {e.Args.ElapsedMs} ms"));
eventBus.GetEvent<PubSubEvent<FlowNodeFailedEvent>>().Subscribe(e =>
    Console.WriteLine($"[NODE] {e.Detail.FlowName}/{e.Detail.NodeName} ({e.Detail.NodeType}) 失败: {e.Detail.ReasonCode} {e.Detail.Message}"));

var participants = provider.GetServices<IBravaniaRuntimeParticipant>().ToList();
foreach (var participant in participants)
{
    await participant.InitializeAsync(CancellationToken.None);
}

foreach (var participant in participants)
{
    await participant.StartAsync(CancellationToken.None);
}

foreach (var participant in participants)
{
    await participant.OnApplicationReadyAsync(CancellationToken.None);
}

var events = provider.GetRequiredService<IFlowEventService>();
while (Console.ReadLine() is { } line)
{
    if (!string.IsNullOrWhiteSpace(line))
    {
        events.Trigger(line.Trim());
    }
}

foreach (var participant in participants)
{
    await participant.StopAsync(CancellationToken.None);
}

return 0;
