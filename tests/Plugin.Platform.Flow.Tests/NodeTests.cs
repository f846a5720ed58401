/*
 * Tests how the flow plugin builds and runs nodes. Initialization registers the node types. The
 * composed runtime's factory then turns FlowDef node data into IFlowNode instances with their
 * parameters bound, and single nodes are executed against a FlowExecutionContext. IfElse and
 * RandomResult are created directly, since they need no services.
 */
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using Plugin.Platform.Flow.Nodes.Flow;
using Plugin.Platform.Flow.Services.Execution;
using Xunit;

namespace Plugin.Platform.Flow.Tests;

public class NodeTests
{
    private static readonly FlowExecutionContext Empty = new([]);

    /// <summary>
    /// The result is keyed by each FlowNodeData's Id; node types the factory does not know are left
    /// out rather than failing the build.
    /// </summary>
    private static Dictionary<Guid, IFlowNode> Build(TestHost host, FlowDef flow)
        => host.Get<FlowRuntimeComposer>().Compose().NodeFactory.BuildNodeInstances(flow, "[x]");

    /// <summary>
    /// Indexing by data.Id throws if the factory left the node type out.
    /// </summary>
    private static IFlowNode Make(TestHost host, string nodeType, params (string, string)[] parameters)
    {
        var flow = new FlowBuilder("f");
        var data = flow.Node(nodeType, null, parameters);
        return Build(host, flow.Build())[data.Id];
    }

    [Fact]
    public async Task InitializeRegistersTypesPrefixAndNodesThenFactoryBindsParameters()
    {
        using var host = new TestHost();
        // This must run first, because it fills the registries that the asserts and Build below
        // read.
        await host.Participant.InitializeAsync(CancellationToken.None);

        var types = host.Get<Host.Stubs.VariableTypeRegistry>().Types;
        Assert.Equal(typeof(FlowDef), types["Flow/Flow"]);
        Assert.Equal(typeof(FlowVariable), types["Flow/Variable"]);
        Assert.Equal("Plugin.Platform.Flow", host.Get<Host.Stubs.VariableEditor>().Prefixes["Flow/"]);
        var registered = host.Get<IFlowNodeRegistry>().Registrations.Select(r => r.NodeType).Order();
        Assert.Equal(
            new[] { "Barrier", "Break", "Delay", "End", "IfElse", "Join", "Loop", "Parallel", "RandomResult", "SafetyCheck", "Start", "SubFlow" },
            registered);
        // Eight of the twelve nodes carry parameter descriptions, and both counts are logged at
        // INFO.
        Assert.True(host.Log.Has("INFO", "8 个节点带参数描述"));
        Assert.True(host.Log.Has("INFO", "共 12 个节点可用"));

        var flow = new FlowBuilder("Main");
        var delay = flow.Node("Delay", "等一下", ("DelayMs", "50"));
        var ifElse = flow.Node("IfElse", null, ("Condition", "Ready"));
        var loop = flow.Node("Loop", null, ("Count", "3"));
        var nodes = Build(host, flow.Build());

        Assert.Equal(3, nodes.Count);
        Assert.Equal(50, Assert.IsType<DelayNode>(nodes[delay.Id]).DelayMs);
        Assert.Equal("等一下", nodes[delay.Id].Name);
        Assert.Equal("Ready", Assert.IsType<IfElseNode>(nodes[ifElse.Id]).Condition);
        // FlowBuilder stores a null name as an empty string, so the built IfElse reports its own
        // default name instead.
        Assert.Equal("条件分支", nodes[ifElse.Id].Name);
        Assert.Equal(3, Assert.IsType<LoopNode>(nodes[loop.Id]).Count);
    }

    [Fact]
    public async Task ParametersAreConvertedByNameIgnoringCaseAndABadValueNamesTheParameter()
    {
        using var host = await TestHost.InitializedAsync();

        // The key "autorestart" still binds AutoRestart, so parameter names match without regard
        // to case, and "True" is parsed to a bool.
        var end = Assert.IsType<EndNode>(Make(host, "End", ("autorestart", "True")));
        Assert.True(end.AutoRestart);
        // Parties is not given, so it keeps its default of 2; TimeoutMs takes -1 unchanged.
        var barrier = Assert.IsType<BarrierNode>(Make(host, "Barrier", ("TimeoutMs", "-1"), ("BarrierName", "B")));
        Assert.Equal(2, barrier.Parties);
        Assert.Equal(-1, barrier.TimeoutMs);

        // "soon" cannot become an int, so the build throws, and the message names DelayMs so the
        // bad entry can be found.
        var ex = Assert.ThrowsAny<Exception>(() => Make(host, "Delay", ("DelayMs", "soon")));
        Assert.Contains("DelayMs", ex.Message);
    }

    [Fact]
    public async Task IfElseFollowsTheVariableAndFailsOnAnUnknownOne()
    {
        var ready = new FlowVariable { Name = "Ready", DataType = "System.Boolean" };
        var context = new FlowExecutionContext([ready]);
        // The condition "ready" finds the variable "Ready", so the variable lookup ignores case.
        var node = new IfElseNode { Condition = "ready" };

        // The same node follows the variable's value at each run: true goes to port "True", false
        // to "False".
        ready.Value = true;
        Assert.Equal("True", (await node.ExecuteAsync(context, CancellationToken.None)).NextPortName);
        ready.Value = false;
        Assert.Equal("False", (await node.ExecuteAsync(context, CancellationToken.None)).NextPortName);

        // A missing variable gives a failed result with a reason code instead of throwing.
        node.Condition = "Missing";
        var failed = await node.ExecuteAsync(context, CancellationToken.None);
        Assert.False(failed.Success);
        Assert.Equal("FLOW_CONDITION_INVALID", failed.ReasonCode);
    }

    [Fact]
    public async Task BarrierReleasesAllPartiesAndTimesOutAlone()
    {
        using var host = await TestHost.InitializedAsync();
        // Ends the test if the two barriers never meet, instead of letting it hang.
        using var guard = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        IFlowNode Barrier(string name, string timeoutMs)
            => Make(host, "Barrier", ("BarrierName", name), ("Parties", "2"), ("TimeoutMs", timeoutMs));

        // Two separate instances from separate flows share only the name "Meet", so they can meet
        // only through state keyed by that name; with Parties at 2, both are released.
        var both = await Task.WhenAll(
            Barrier("Meet", "5000").ExecuteAsync(Empty, guard.Token),
            Barrier("Meet", "5000").ExecuteAsync(Empty, guard.Token));
        Assert.All(both, result => Assert.True(result.Success));

        // No other party arrives under "Alone", so this barrier fails after its 30 ms wait.
        var result = await Barrier("Alone", "30").ExecuteAsync(Empty, guard.Token);
        Assert.False(result.Success);
        Assert.Equal("FLOW_BARRIER_TIMEOUT", result.ReasonCode);
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(100, true)]
    public async Task RandomResultAtTheEndsOfItsRateAlwaysGivesTheSameAnswer(int rate, bool success)
    {
        var node = new RandomResultNode { SuccessRate = rate };
        // Each rate is checked 50 times: 0 must fail every time with FLOW_RANDOM_FAIL, and 100
        // must succeed every time with no reason code.
        for (var i = 0; i < 50; i++)
        {
            var result = await node.ExecuteAsync(Empty, CancellationToken.None);
            Assert.Equal(success, result.Success);
            Assert.Equal(success ? null : "FLOW_RANDOM_FAIL", result.ReasonCode);
        }
    }

    [Fact]
    public async Task SafetyCheckPassesWithoutAnAlarmAndFailsWithOne()
    {
        using var host = await TestHost.InitializedAsync();
        var node = Make(host, "SafetyCheck");

        Assert.True((await node.ExecuteAsync(Empty, CancellationToken.None)).Success);

        // Any alarm text on the stub makes the next check fail.
        host.Get<Host.Stubs.SafetySystem>().ActiveAlarm = "急停";
        var result = await node.ExecuteAsync(Empty, CancellationToken.None);
        Assert.False(result.Success);
        Assert.Equal("FLOW_SAFETY_ALARM", result.ReasonCode);
    }

    [Fact]
    public async Task AnUnknownNodeTypeIsLeftOutWithAWarning()
    {
        using var host = await TestHost.InitializedAsync();
        var flow = new FlowBuilder("Main");
        var start = flow.Node("Start");
        flow.Node("Teleport");

        var nodes = Build(host, flow.Build());

        Assert.Equal([start.Id], nodes.Keys);
        Assert.True(host.Log.Has("WARN", "Teleport"));
    }
}
