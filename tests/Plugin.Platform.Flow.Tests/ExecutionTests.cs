/*
 * Runs small flow graphs built with FlowBuilder through the plug-in's runner and checks which
 * nodes execute, in what order and with what result. Each test gets an initialized TestHost. Run
 * attaches a project holding the test's flows and records executed node names and failure details
 * from the event aggregator; the subscriptions are made before loading, so no event is lost. Flows
 * then run through IStateFlowRunner, except the step-mode test, which calls the composed
 * coordinator directly to keep one step state across calls. Node names like S, D and E serve as
 * markers in the expected sequences.
 */
using System.Collections.Concurrent;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Debugging;
using BRAVANIA.Flow.Events;
using BRAVANIA.Flow.Models;
using BRAVANIA.Flow.Runtime;
using Plugin.Platform.Flow.Services.Execution;
using Prism.Events;
using Xunit;

namespace Plugin.Platform.Flow.Tests;

public class ExecutionTests
{
    /// <summary>Attaches a project holding the flows and records the names of executed nodes and the failures.</summary>
    private sealed class Run
    {
        public ConcurrentQueue<string> Executed { get; } = new();
        public ConcurrentQueue<FlowNodeFailureDetail> Failed { get; } = new();
        public FlowProject Project { get; }

        private Run(TestHost host, FlowDef[] flows)
        {
            Project = new FlowProject { Name = "P" };
            Project.DeviceFlows.AddRange(flows);
            var bus = host.Get<IEventAggregator>();
            // The subscriptions are made before LoadProjectAsync, so anything published while
            // loading is also caught.
            bus.GetEvent<PubSubEvent<FlowNodeExecutedEvent>>().Subscribe(e => Executed.Enqueue(e.Args.NodeName));
            bus.GetEvent<PubSubEvent<FlowNodeFailedEvent>>().Subscribe(e => Failed.Enqueue(e.Detail));
        }

        public static async Task<Run> AttachAsync(TestHost host, params FlowDef[] flows)
        {
            var run = new Run(host, flows);
            // The load must report true. Otherwise the flows, and any sub-flow they call by name,
            // would not be in the attached project.
            Assert.True(await host.Get<IFlowProjectHost>().LoadProjectAsync(run.Project));
            return run;
        }
    }

    private static Task<FlowResult> RunAsync(TestHost host, FlowDef flow)
        => host.Get<IStateFlowRunner>().RunFlowAsync(flow, CancellationToken.None);

    /// <summary>Start -> Delay -> End, named S, D, E.</summary>
    private static (FlowDef Flow, FlowNodeData Delay) Linear(string name)
    {
        // The 2 ms delay keeps runs quick. The Delay node is returned so tests can compare its Id
        // with the step cursor, a failure or a breakpoint.
        var b = new FlowBuilder(name);
        var s = b.Node("Start", "S");
        var d = b.Node("Delay", "D", ("DelayMs", "2"));
        var e = b.Node("End", "E");
        b.Connect(s, d).Connect(d, e);
        return (b.Build(), d);
    }

    [Fact]
    public async Task ProjectFlowRunsFromStartToEnd()
    {
        using var host = await TestHost.InitializedAsync();
        var (flow, _) = Linear("main");
        var run = await Run.AttachAsync(host, flow);

        var result = await RunAsync(host, flow);

        Assert.True(result.Success, result.Message);
        Assert.Equal(["S", "D", "E"], run.Executed);
        Assert.Equal(FlowRuntimeStatus.Completed, flow.RuntimeStatus);
    }

    [Theory]
    [InlineData("true", "Yes")]
    [InlineData("false", "No")]
    public async Task IfElseRoutesByThePortItChooses(string value, string expected)
    {
        using var host = await TestHost.InitializedAsync();
        var b = new FlowBuilder("branch");
        var s = b.Node("Start", "S");
        // Condition names the flow-local variable Go, which is declared below with the test's
        // "true" or "false" as its default.
        var c = b.Node("IfElse", "C", ("Condition", "Go"));
        var yes = b.Node("Delay", "Yes");
        var no = b.Node("Delay", "No");
        // The third argument picks the output port. IfElse is expected to follow True or False, so
        // only one of Yes and No runs.
        b.Connect(s, c).Connect(c, yes, "True").Connect(c, no, "False");
        var flow = b.Build();
        flow.LocalVariables["Go"] = new FlowVariable { Name = "Go", DataType = "System.Boolean", DefaultValue = value };
        var run = await Run.AttachAsync(host, flow);

        var result = await RunAsync(host, flow);

        Assert.True(result.Success, result.Message);
        Assert.Equal(["S", "C", expected], run.Executed);
    }

    [Fact]
    public async Task FailureGoesDownFailPortOrStopsWithLocatedMessage()
    {
        using var host = await TestHost.InitializedAsync();
        var withFail = new FlowBuilder("withFail");
        var s1 = withFail.Node("Start", "S");
        var r1 = withFail.Node("RandomResult", "R", ("SuccessRate", "0"));
        var ok1 = withFail.Node("End", "E");
        var recover = withFail.Node("End", "Recover");
        // R has a 0 rate and always fails. Its Fail edge leads to Recover, so this flow still
        // succeeds, and E is never reached.
        withFail.Connect(s1, r1).Connect(r1, ok1).Connect(r1, recover, "Fail");
        var noFail = new FlowBuilder("noFail");
        var s2 = noFail.Node("Start", "S");
        var r2 = noFail.Node("RandomResult", "R", ("SuccessRate", "0"));
        var ok2 = noFail.Node("End", "E");
        // noFail has no Fail edge, so the failure of R ends the run.
        noFail.Connect(s2, r2).Connect(r2, ok2);
        var (handled, stopped) = (withFail.Build(), noFail.Build());
        var run = await Run.AttachAsync(host, handled, stopped);

        var first = await RunAsync(host, handled);
        Assert.True(first.Success, first.Message);
        Assert.Equal(["S", "R", "Recover"], run.Executed);

        run.Executed.Clear();
        var second = await RunAsync(host, stopped);
        Assert.False(second.Success);
        // The failure message must name both the flow and the step, in the quoted forms asserted
        // here.
        Assert.Contains("流程「noFail」", second.Message);
        Assert.Contains("步骤「R」", second.Message);
        Assert.Equal(["S", "R"], run.Executed);
        Assert.Equal(FlowRuntimeStatus.Failed, stopped.RuntimeStatus);
    }

    [Fact]
    public async Task DisabledNodeIsPassedThrough()
    {
        using var host = await TestHost.InitializedAsync();
        var b = new FlowBuilder("disabled");
        var s = b.Node("Start", "S");
        var off = b.Node("RandomResult", "Off", ("SuccessRate", "0"));
        // Off would fail with its 0 rate, but as a disabled node it is passed over and never
        // reported as executed.
        off.IsEnabled = false;
        var e = b.Node("End", "E");
        b.Connect(s, off).Connect(off, e);
        var flow = b.Build();
        var run = await Run.AttachAsync(host, flow);

        var result = await RunAsync(host, flow);

        Assert.True(result.Success, result.Message);
        Assert.Equal(["S", "E"], run.Executed);
    }

    [Fact]
    public async Task LoopRunsBodyCountTimesAndBreakLeavesIt()
    {
        using var host = await TestHost.InitializedAsync();
        var counted = new FlowBuilder("counted");
        var s1 = counted.Node("Start", "S");
        var l1 = counted.Node("Loop", "L", ("Count", "3"));
        var body = counted.Node("Delay", "Body");
        var e1 = counted.Node("End", "E");
        // Body leads into the body and back to L, and Done leads on. L is listed once in the
        // expected run, so the loop node is reported on entry, not each time the body returns to
        // it.
        counted.Connect(s1, l1).Connect(l1, body, "Body").Connect(body, l1).Connect(l1, e1, "Done");
        // The broken loop sits in an outer loop, so each of the three entries runs its body once.
        var broken = new FlowBuilder("broken");
        var s2 = broken.Node("Start", "S");
        var outer = broken.Node("Loop", "Outer", ("Count", "3"));
        var l2 = broken.Node("Loop", "L", ("Count", "2"));
        var once = broken.Node("Delay", "Once");
        var brk = broken.Node("Break", "Brk");
        var e2 = broken.Node("End", "E");
        // Brk leads back to L, yet L ends after one body pass. That gives three L, Once, Brk
        // rounds, one per Outer iteration, as in the expected list.
        broken.Connect(s2, outer).Connect(outer, l2, "Body").Connect(l2, once, "Body").Connect(once, brk).Connect(brk, l2)
            .Connect(l2, outer, "Done").Connect(outer, e2, "Done");
        var (first, second) = (counted.Build(), broken.Build());
        var run = await Run.AttachAsync(host, first, second);

        var loop = await RunAsync(host, first);
        Assert.True(loop.Success, loop.Message);
        Assert.Equal(["S", "L", "Body", "Body", "Body", "E"], run.Executed);

        run.Executed.Clear();
        var broke = await RunAsync(host, second);
        Assert.True(broke.Success, broke.Message);
        Assert.Equal(["S", "Outer", "L", "Once", "Brk", "L", "Once", "Brk", "L", "Once", "Brk", "E"], run.Executed);
    }

    [Fact]
    public async Task ParallelBranchesMeetAtJoinAndTheNodeAfterRunsOnce()
    {
        using var host = await TestHost.InitializedAsync();
        var b = new FlowBuilder("parallel");
        var s = b.Node("Start", "S");
        var p = b.Node("Parallel", "P");
        // A waits 5 ms and B 1 ms, so the two branches reach J at different times.
        var a = b.Node("Delay", "A", ("DelayMs", "5"));
        var c = b.Node("Delay", "B", ("DelayMs", "1"));
        var j = b.Node("Join", "J");
        var after = b.Node("Delay", "After");
        var e = b.Node("End", "E");
        b.Connect(s, p).Connect(p, a).Connect(p, c).Connect(a, j).Connect(c, j).Connect(j, after).Connect(after, e);
        var flow = b.Build();
        var run = await Run.AttachAsync(host, flow);

        var result = await RunAsync(host, flow);

        Assert.True(result.Success, result.Message);
        var executed = run.Executed.ToList();
        Assert.Single(executed, "A");
        Assert.Single(executed, "B");
        // J is reported once per arriving branch, but After runs only once and only after both
        // branches have arrived.
        Assert.Equal(2, executed.Count(n => n == "J"));
        Assert.Equal(["After", "E"], executed[^2..]);
        Assert.Single(executed, "After");

        // In a loop body the branches end at the loop node, so the loop runs its count and goes on once.
        var inLoop = new FlowBuilder("inLoop");
        var s2 = inLoop.Node("Start", "S");
        var l = inLoop.Node("Loop", "L", ("Count", "2"));
        var p2 = inLoop.Node("Parallel", "P");
        var a2 = inLoop.Node("Delay", "A");
        var b2 = inLoop.Node("Delay", "B");
        var j2 = inLoop.Node("Join", "J");
        var after2 = inLoop.Node("Delay", "After");
        inLoop.Connect(s2, l).Connect(l, p2, "Body").Connect(p2, a2).Connect(p2, b2).Connect(a2, j2).Connect(b2, j2)
            .Connect(j2, l).Connect(l, after2, "Done");
        run.Executed.Clear();
        // The ten-second token bounds a run that never leaves the loop.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        var looped = await host.Get<IStateFlowRunner>().RunFlowAsync(inLoop.Build(), cts.Token);

        Assert.True(looped.Success, looped.Message);
        // With Count 2, each branch runs twice, and After runs once after the loop is done.
        Assert.Equal([2, 2, 1], new[] { "A", "B", "After" }.Select(n => run.Executed.Count(e => e == n)));
    }

    [Fact]
    public async Task SubFlowRunsByNameAndMissingOneFails()
    {
        using var host = await TestHost.InitializedAsync();
        var (child, _) = Linear("Child");
        var calls = new FlowBuilder("calls");
        var s1 = calls.Node("Start", "Main");
        // The lowercase "child" is expected to find the flow named Child. Its S, D and E then run
        // between Sub and Done.
        var sub = calls.Node("SubFlow", "Sub", ("FlowName", "child"));
        var e1 = calls.Node("End", "Done");
        calls.Connect(s1, sub).Connect(sub, e1);
        var missing = new FlowBuilder("missing");
        var s2 = missing.Node("Start", "Main");
        var gone = missing.Node("SubFlow", "Sub", ("FlowName", "nowhere"));
        var e2 = missing.Node("End", "Done");
        missing.Connect(s2, gone).Connect(gone, e2);
        var (found, lost) = (calls.Build(), missing.Build());
        var run = await Run.AttachAsync(host, found, lost, child);

        var ok = await RunAsync(host, found);
        Assert.True(ok.Success, ok.Message);
        Assert.Equal(["Main", "Sub", "S", "D", "E", "Done"], run.Executed);

        run.Executed.Clear();
        var failed = await RunAsync(host, lost);
        Assert.False(failed.Success);
        Assert.Contains("nowhere", failed.Message);
        // The failure names the missing flow, and Done is never reached.
        Assert.Equal(["Main", "Sub"], run.Executed);
    }

    [Fact]
    public async Task StepModeAdvancesTheCursorNodeByNode()
    {
        using var host = await TestHost.InitializedAsync();
        var (flow, delay) = Linear("steps");
        var run = await Run.AttachAsync(host, flow);
        // The coordinator is used directly so that the same context and step state can be passed
        // to each call. The cursor lives in step, so a fresh FlowStepState would start over at
        // Start.
        var coordinator = host.Get<FlowRuntimeComposer>().Compose().Coordinator;
        var context = new FlowExecutionContext([]);
        var step = new FlowStepState { StepMode = true };
        var end = flow.Nodes.Single(n => n.NodeType == "End");

        Task<FlowResult> Step() => coordinator.ExecuteFlowAsync(run.Project, flow, context, CancellationToken.None, step);

        // Each call runs one node and leaves the cursor on the next: first S with the cursor on D,
        // then D with the cursor on End, then End with the cursor cleared.
        Assert.True((await Step()).Success);
        Assert.Equal(delay.Id, step.CursorNodeId);
        Assert.Equal(["S"], run.Executed);

        Assert.True((await Step()).Success);
        Assert.Equal(end.Id, step.CursorNodeId);
        Assert.Equal(["S", "D"], run.Executed);

        Assert.True((await Step()).Success);
        Assert.Null(step.CursorNodeId);
        Assert.Equal(["S", "D", "E"], run.Executed);
    }

    [Fact]
    public async Task SafetyGuardStopsNodeOnAlarmAndOnInterlock()
    {
        using var host = await TestHost.InitializedAsync();
        var safety = host.Get<Host.Stubs.SafetySystem>();
        var (flow, delay) = Linear("guarded");
        var run = await Run.AttachAsync(host, flow);

        // With an alarm active, the very first node S fails with FLOW_SAFETY_ALARM. Assert.Single
        // shows that exactly one failure is reported.
        safety.ActiveAlarm = "E-STOP";
        var alarmed = await RunAsync(host, flow);
        Assert.False(alarmed.Success);
        var alarm = Assert.Single(run.Failed);
        Assert.Equal(("S", "FLOW_SAFETY_ALARM"), (alarm.NodeName, alarm.ReasonCode));

        safety.ActiveAlarm = null;
        // The interlock blocks only the Delay type, so S runs, D fails with FLOW_SAFETY_INTERLOCK,
        // and E never runs. The queues are cleared first so only this run is counted.
        safety.InterlockedNodeTypes.Add("Delay");
        run.Executed.Clear();
        run.Failed.Clear();
        var interlocked = await RunAsync(host, flow);
        Assert.False(interlocked.Success);
        var interlock = Assert.Single(run.Failed);
        Assert.Equal((delay.Id, "FLOW_SAFETY_INTERLOCK"), (interlock.NodeId, interlock.ReasonCode));
        Assert.DoesNotContain("E", run.Executed);
    }

    [Fact]
    public async Task BreakpointHoldsTheRunUntilContinue()
    {
        using var host = await TestHost.InitializedAsync();
        var (flow, delay) = Linear("debugged");
        var run = await Run.AttachAsync(host, flow);
        var debugger = host.Get<IFlowDebugger>();
        var lifetime = host.Get<FlowRunLifetime>();
        debugger.SetBreakpoint(delay.Id, true);

        // The run is not awaited, so the test can watch it pause at the breakpoint.
        var running = RunAsync(host, flow);
        var waited = 0;
        // Polls every 10 ms, up to 500 times, which is about five seconds, for the engine to reach
        // Paused.
        while (lifetime.State != FlowEngineState.Paused && waited++ < 500)
        {
            await Task.Delay(10);
        }

        Assert.Equal(FlowEngineState.Paused, lifetime.State);
        // After 60 ms more the run must still be held, with only S executed and D waiting behind
        // its breakpoint.
        await Task.Delay(60);
        Assert.False(running.IsCompleted);
        Assert.Equal(["S"], run.Executed);

        debugger.Continue();
        // Continue resumes from D. The five-second bound keeps a run that stays paused from
        // hanging the test.
        var result = await running.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(result.Success, result.Message);
        Assert.Equal(["S", "D", "E"], run.Executed);
    }
}
