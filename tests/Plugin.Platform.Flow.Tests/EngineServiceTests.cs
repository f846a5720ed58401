/*
 * Exercises the flow plug-in's host-facing services on a TestHost: picking the start-up project,
 * the flow event service, flows started by trigger events, clearing barriers, and compiling
 * equipment actions. The helpers build tiny flows (Start followed by a RandomResult node whose
 * success rate decides pass or fail), wrap them in projects, and record executed nodes and
 * published event states from the host's event aggregator. The recorders must subscribe before the
 * action under test, because PubSubEvent only delivers to the subscribers it holds at the moment
 * of Publish. Triggered flows run asynchronously, so assertions about them poll with Until.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using BRAVANIA.Equipment.Actions;
using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Events;
using BRAVANIA.Flow.Models;
using BRAVANIA.Flow.Runtime;
using Plugin.Platform.Flow.Services;
using Prism.Events;
using Xunit;

namespace Plugin.Platform.Flow.Tests;

public class EngineServiceTests
{
    /// <summary>
    /// With the default rate of 100 the RandomResult node is expected to succeed, and with 0 to
    /// fail. The rate is passed as the string property SuccessRate. TriggerEvent stays null unless
    /// a trigger name is given.
    /// </summary>
    private static FlowDef Flow(string name, FlowCategory category = FlowCategory.Normal, string? trigger = null, int rate = 100)
    {
        var builder = new FlowBuilder(name, category);
        var start = builder.Node("Start");
        // Connect returns the builder, so the edge and Build chain. The node is named "R", but the
        // recorders here log its type, RandomResult.
        var flow = builder.Connect(start, builder.Node("RandomResult", "R", ("SuccessRate", rate.ToString()))).Build();
        flow.TriggerEvent = trigger;
        return flow;
    }

    private static FlowProject Project(string name, params FlowDef[] flows)
    {
        var project = new FlowProject { Name = name };
        // The flows go into DeviceFlows, which is where both SaveProject and LoadProjectAsync take
        // them from in these tests.
        project.DeviceFlows.AddRange(flows);
        return project;
    }

    /// <summary>"flow/nodeType" of every node executed from now on.</summary>
    private static ConcurrentQueue<string> Executed(TestHost host)
    {
        // Entries read like "Boot/RandomResult", so tests can tell the same node type apart across
        // flows. Nodes executed before this call are not seen.
        var executed = new ConcurrentQueue<string>();
        host.Get<IEventAggregator>().GetEvent<PubSubEvent<FlowNodeExecutedEvent>>()
            .Subscribe(e => executed.Enqueue($"{e.Args.FlowName}/{e.Args.NodeType}"));
        return executed;
    }

    private static ConcurrentQueue<FlowEventStateChangedEvent> Published(TestHost host)
    {
        var published = new ConcurrentQueue<FlowEventStateChangedEvent>();
        // The events are queued whole, so tests can look for an exact (name, triggered, data)
        // value with Assert.Contains.
        host.Get<IEventAggregator>().GetEvent<PubSubEvent<FlowEventStateChangedEvent>>().Subscribe(published.Enqueue);
        return published;
    }

    /// <summary>
    /// Polls every 20 ms and returns false once ms has passed, so a test can also assert that
    /// something did not happen. For example, ms = 300 gives about fifteen checks before giving up.
    /// </summary>
    private static async Task<bool> Until(Func<bool> condition, int ms = 5000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > ms) return false;
            await Task.Delay(20);
        }

        return true;
    }

    /// <summary>Initialize, Start and OnApplicationReady, as FlowHost runs them.</summary>
    private static async Task StartAsync(TestHost host)
    {
        // The order matters. The broken-project test shows that the stored project is read, and
        // can fail, in OnApplicationReadyAsync, not in InitializeAsync.
        await host.Participant.InitializeAsync(CancellationToken.None);
        await host.Participant.StartAsync(CancellationToken.None);
        await host.Participant.OnApplicationReadyAsync(CancellationToken.None);
    }

    /// <summary>
    /// This skips OnApplicationReadyAsync and loads the given project directly, so no stored
    /// project is chosen or started before the test's own.
    /// </summary>
    private static async Task<TestHost> TriggerHostAsync(FlowProject project)
    {
        var host = await TestHost.InitializedAsync();
        await host.Participant.StartAsync(CancellationToken.None);
        await host.Get<IFlowProjectHost>().LoadProjectAsync(project);
        return host;
    }

    [Fact]
    public async Task StartupAttachesDefaultProjectOrRunsStartupFlowOfLatestProject()
    {
        using (var empty = new TestHost())
        {
            // With nothing stored, start-up is expected to create a project called NewProject and
            // write its project.json under Flow/Projects.
            await StartAsync(empty);
            await empty.Participant.StopAsync(CancellationToken.None);
            Assert.Equal("NewProject", empty.Get<IFlowProjectHost>().CurrentProject?.Name);
            Assert.True(File.Exists(Path.Combine(empty.DataRoot, "Flow", "Projects", "NewProject", "project.json")));
        }

        using var host = new TestHost();
        var storage = host.Get<IFlowProjectStorageService>();
        storage.SaveProject(Project("Old", Flow("OldBoot", FlowCategory.SoftwareStartup)), null);
        storage.SaveProject(Project("Latest", Flow("Boot", FlowCategory.SoftwareStartup)), null);
        var projects = Path.Combine(host.DataRoot, "Flow", "Projects");
        // Both saves happen within moments of each other, so Old's write time is moved an hour
        // back. That makes Latest definitely the newest file, and only its startup flow should
        // run.
        File.SetLastWriteTimeUtc(Path.Combine(projects, "Old", "project.json"), DateTime.UtcNow.AddHours(-1));
        var executed = Executed(host);

        await StartAsync(host);
        await host.Participant.StopAsync(CancellationToken.None);

        Assert.Equal("Latest", host.Get<IFlowProjectHost>().CurrentProject?.Name);
        Assert.Contains("Boot/RandomResult", executed);
        Assert.DoesNotContain("OldBoot/RandomResult", executed);
    }

    [Fact]
    public async Task BrokenProjectFileStopsStartup()
    {
        using var host = new TestHost();
        var dir = Directory.CreateDirectory(Path.Combine(host.DataRoot, "Flow", "Projects", "Broken"));
        // The text is not valid JSON, so loading it at application-ready must fail.
        File.WriteAllText(Path.Combine(dir.FullName, "project.json"), "{ not json");

        await host.Participant.InitializeAsync(CancellationToken.None);
        // InitializeAsync is awaited without an assertion because it has to succeed. Only the
        // application-ready step is expected to throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Participant.OnApplicationReadyAsync(CancellationToken.None));
    }

    [Fact]
    public async Task FailedStartupFlowWarnsAndLocksTheRunner()
    {
        using var host = new TestHost();
        host.Get<IFlowProjectStorageService>().SaveProject(
            Project("P", Flow("Boot", FlowCategory.SoftwareStartup, rate: 0), Flow("OnX", trigger: "X")), null);
        var executed = Executed(host);

        await StartAsync(host);
        host.Get<IFlowEventService>().Trigger("X");

        // The startup warning is already logged when StartAsync returns. The trigger's failure
        // warning is logged asynchronously, hence Until.
        Assert.True(host.Log.Has("WARN", "软件启动流程失败"));
        Assert.True(host.Get<IStateFlowRunner>().IsMaintenanceLocked);
        Assert.True(await Until(() => host.Log.Has("WARN", "触发流程 OnX 失败")));
        // Once the runner is maintenance-locked, the triggered flow is reported as failed without
        // any of its nodes executing.
        Assert.DoesNotContain(executed, line => line.StartsWith("OnX/"));
        await host.Participant.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task TriggerHandsDataToWaiterAndPublishesState()
    {
        using var host = new TestHost();
        var published = Published(host);
        var events = host.Get<IFlowEventService>();

        // The wait starts before the trigger, with a 3000 ms timeout. It must complete with the
        // triggered flag true and the payload handed to Trigger.
        var wait = events.WaitAsync("E", 3000, CancellationToken.None);
        events.Trigger("E", "payload");

        Assert.Equal((true, (object?)"payload"), await wait);
        Assert.Contains(new FlowEventStateChangedEvent("E", true, "payload"), published);
    }

    [Fact]
    public async Task WaitSeesEarlierTriggerTimesOutAndThrowsOnCancel()
    {
        using var host = new TestHost();
        var events = host.Get<IFlowEventService>();
        // The trigger comes before any waiter, so the event keeps a triggered state instead of
        // only pulsing waiters already present.
        events.Trigger("Early", 7);

        // Even with a timeout of 0, an event that was already triggered returns true and its data,
        // here 7.
        Assert.Equal((true, (object?)7), await events.WaitAsync("Early", 0, CancellationToken.None));
        // A timeout yields Triggered = false rather than throwing. Cancellation, below, throws
        // instead.
        Assert.False((await events.WaitAsync("Never", 50, CancellationToken.None)).Triggered);
        using var cts = new CancellationTokenSource(50);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => events.WaitAsync("Never", Timeout.Infinite, cts.Token).WaitAsync(TimeSpan.FromSeconds(3)));
    }

    [Fact]
    public async Task ResetAndResetAllClearEventsAndPublishTheirState()
    {
        using var host = new TestHost();
        var published = Published(host);
        var events = host.Get<IFlowEventService>();
        events.Trigger("A", 1);
        events.Trigger("B", 2);

        // Reset publishes the event name with false and null data. ResetAll publishes a null name,
        // meaning all events.
        events.Reset("A");
        Assert.Contains(new FlowEventStateChangedEvent("A", false, null), published);
        Assert.False((await events.WaitAsync("A", 0, CancellationToken.None)).Triggered);

        events.ResetAll();
        Assert.Contains(new FlowEventStateChangedEvent(null, false, null), published);
        Assert.False((await events.WaitAsync("B", 0, CancellationToken.None)).Triggered);
    }

    [Fact]
    public async Task EveryFlowWithTheTriggerEventRunsWhenItIsTriggered()
    {
        // " X " with spaces is expected to match trigger X. OnY, on another event, must stay idle.
        using var host = await TriggerHostAsync(Project("P", Flow("OnX", trigger: "X"), Flow("AlsoX", trigger: " X "), Flow("OnY", trigger: "Y")));
        var executed = Executed(host);

        host.Get<IFlowEventService>().Trigger("X");

        Assert.True(await Until(() => executed.Contains("OnX/RandomResult") && executed.Contains("AlsoX/RandomResult")));
        Assert.DoesNotContain("OnY/RandomResult", executed);
        await host.Participant.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task StopAsyncEndsTriggeredRunsAndStopsTriggers()
    {
        var builder = new FlowBuilder("Cycle");
        var start = builder.Node("Start");
        var delay = builder.Node("Delay", null, ("DelayMs", "20"));
        // AutoRestart on End makes Cycle repeat. Each pass takes about 20 ms of delay, so two End
        // executions prove it is looping.
        var cycle = builder.Connect(start, delay).Connect(delay, builder.Node("End", null, ("AutoRestart", "true"))).Build();
        cycle.TriggerEvent = "C";
        using var host = await TriggerHostAsync(Project("P", cycle, Flow("OnX", trigger: "X")));
        var executed = Executed(host);
        host.Get<IFlowEventService>().Trigger("C");
        Assert.True(await Until(() => executed.Count(line => line == "Cycle/End") >= 2));

        await host.Participant.StopAsync(CancellationToken.None);
        // The 100 ms pause lets events from nodes still in progress arrive before the count is
        // taken.
        await Task.Delay(100);
        var countAtStop = executed.Count;
        host.Get<IFlowEventService>().Trigger("X");

        // Nothing new may run within 300 ms, neither the looping Cycle nor the freshly triggered
        // OnX.
        Assert.False(await Until(() => executed.Count > countAtStop, 300));
    }

    [Fact]
    public async Task FlowOfNewlyLoadedProjectRunsOnItsEvent()
    {
        using var host = await TriggerHostAsync(Project("First", Flow("OnX", trigger: "X")));
        var executed = Executed(host);

        // Loading a second project must register its flows' triggers, so OnY runs on Y.
        await host.Get<IFlowProjectHost>().LoadProjectAsync(Project("Second", Flow("OnY", trigger: "Y")));
        host.Get<IFlowEventService>().Trigger("Y");

        Assert.True(await Until(() => executed.Contains("OnY/RandomResult")));
        await host.Participant.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task ClearAllReleasesBarrierWaitersWithFalse()
    {
        using var host = new TestHost();
        var barriers = host.Get<FlowBarrierManager>();
        // The barrier needs two arrivals. With one arrival and no timeout, this waiter can only
        // end through ClearAll or cancellation.
        var waiter = barriers.SignalAndWaitAsync("B", 2, Timeout.Infinite, CancellationToken.None);

        barriers.ClearAll();

        // ClearAll is expected to end the waiter with false. The three-second bound keeps a missed
        // release from hanging the test.
        Assert.False(await waiter.WaitAsync(TimeSpan.FromSeconds(3)));
        // The cleared arrival no longer counts towards the next meeting.
        Assert.False(await barriers.SignalAndWaitAsync("B", 2, 50, CancellationToken.None));
    }

    [Fact]
    public async Task CompiledActionsRunTheirMethods()
    {
        using var host = new TestHost();
        var axis = new Axis();
        // Action keys are the method names with any Async suffix dropped, so MoveAsync becomes
        // "Move".
        var actions = host.Get<IEquipmentActionRuntimeCompiler>().Compile(axis, "axis").ToDictionary(a => a.Key.Value);

        Assert.True((await actions["Home"].Handler(null, CancellationToken.None)).Success);
        // Home takes no arguments. Move receives the MoveArgs object and a token, and Calls shows
        // each method really ran with its argument.
        Assert.True((await actions["Move"].Handler(new MoveArgs { Steps = 3 }, CancellationToken.None)).Success);
        Assert.Equal(["Home", "Move 3"], axis.Calls);
    }

    [Fact]
    public async Task ActionHandlersRejectWrongArgumentsAndReportCancellation()
    {
        using var host = new TestHost();
        var axis = new Axis();
        var actions = host.Get<IEquipmentActionRuntimeCompiler>().Compile(axis, "axis").ToDictionary(a => a.Key.Value);

        // A string for Move and arguments for the parameterless Home are both rejected with
        // ActionArgumentsInvalid. A token that is already cancelled gives Cancelled. Calls stays
        // empty, so none of the methods ran.
        Assert.Equal("ActionArgumentsInvalid", (await actions["Move"].Handler("wrong", CancellationToken.None)).Code);
        Assert.Equal("ActionArgumentsInvalid", (await actions["Home"].Handler(new MoveArgs(), CancellationToken.None)).Code);
        Assert.Equal("Cancelled", (await actions["Home"].Handler(null, new CancellationToken(true))).Code);
        Assert.Empty(axis.Calls);
    }

    [Fact]
    public void InvalidActionSignatureThrows()
    {
        using var host = new TestHost();
        // Bad returns int, which is not a command result, and compiling it must throw.
        Assert.Throws<InvalidOperationException>(() => host.Get<IEquipmentActionRuntimeCompiler>().Compile(new BadAction(), "bad"));
    }

    [Fact]
    public void StartAsyncAndStartShareOneKeyAndTheFirstWins()
    {
        using var host = new TestHost();
        // The interface's StartAsync and the class's own Start map to the same key, "Start". Only
        // one action results, and it carries the interface method's display name.
        var action = Assert.Single(host.Get<IEquipmentActionRuntimeCompiler>().Compile(new Starter(), "starter"));

        Assert.Equal("Start", action.Key.Value);
        Assert.Equal("接口启动", action.DisplayName);
    }
}

/// <summary>
/// The argument object Axis.MoveAsync expects. It is also the wrong argument for Home in the
/// rejection test.
/// </summary>
internal sealed class MoveArgs
{
    public int Steps { get; set; }
}

/// <summary>
/// Records every action call in order, so tests can check what ran and with which argument.
/// </summary>
internal sealed class Axis
{
    public List<string> Calls { get; } = [];

    [Action("回零")]
    public EqpCommandResult Home()
    {
        Calls.Add("Home");
        return EqpCommandResult.Ok("axis");
    }

    [Action("移动")]
    public Task<EqpCommandResult> MoveAsync(MoveArgs args, CancellationToken ct)
    {
        Calls.Add("Move " + args.Steps);
        return Task.FromResult(EqpCommandResult.Ok("axis"));
    }
}

/// <summary>
/// Its action method returns int, which the compiler must refuse.
/// </summary>
internal sealed class BadAction
{
    [Action("坏")]
    public int Bad() => 0;
}

/// <summary>
/// The Action attribute sits on the interface method, not on the implementation in Starter.
/// </summary>
public interface IStarter
{
    [Action("接口启动")]
    Task<EqpCommandResult> StartAsync(CancellationToken ct);
}

internal sealed class Starter : IStarter
{
    public Task<EqpCommandResult> StartAsync(CancellationToken ct) => Task.FromResult(EqpCommandResult.Ok("starter"));

    [Action("自身启动")]
    public EqpCommandResult Start() => EqpCommandResult.Ok("starter");
}
