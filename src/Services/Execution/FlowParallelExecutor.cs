using BRAVANIA.Flow.Models;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Serialization;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// Parallel branch executor: runs the branches of a parallel node together with Task.WhenAll.
/// Receives session explicitly instead of reading mutable state, supporting concurrent flow execution.
/// </summary>
internal sealed class FlowParallelExecutor
{
    private readonly ILogService _logger;
    private Func<FlowRunSession, Guid, Guid?, Task<FlowResult>>? _executeBranch;

    public FlowParallelExecutor(ILogService logger)
    {
        _logger = logger;
    }

    /// <summary>后续绑定分支执行委托（打破构造函数循环依赖）</summary>
    public void Attach(
        Func<FlowRunSession, Guid, Guid?, Task<FlowResult>> executeBranch)
    {
        _executeBranch = executeBranch ?? throw new ArgumentNullException(nameof(executeBranch));
    }

    /// <summary>
    /// Execute all branches from a Parallel node concurrently (Task.WhenAll).
    /// Returns the first failed branch result, or success when all branches complete.
    /// Branches stop before <paramref name="stopBeforeNodeId"/>, the boundary of the scope the
    /// parallel node runs in, so a parallel node in a loop body ends at its loop node.
    /// </summary>
    public async Task<FlowResult> ExecuteAsync(
        FlowRunSession session,
        Guid parallelNodeId,
        List<string> parallelPorts,
        CancellationToken ct,
        Guid? stopBeforeNodeId = null)
    {
        ct.ThrowIfCancellationRequested();
        var flow = session.Flow;
        var graph = session.Graph;
        var flowPrefix = FlowContextFormatter.Format(flow, session.Project);
        // Blank port names are dropped and duplicates are removed case-insensitively, e.g.
        // ["A","a",""] becomes ["A"].
        var requestedPorts = parallelPorts
            .Where(port => !string.IsNullOrWhiteSpace(port))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An empty list, or any port named "Out", means every outgoing connection is used and the
        // port check below is skipped.
        var useAllOutgoing = requestedPorts.Count == 0
            || requestedPorts.Any(port => string.Equals(port, "Out", StringComparison.OrdinalIgnoreCase));

        if (!useAllOutgoing)
        {
            var outgoing = graph.GetOutgoingConnections(parallelNodeId);
            var missingPorts = requestedPorts
                .Where(requestedPort => !outgoing.Any(connection =>
                    string.Equals(connection.SourcePort, requestedPort, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // If any requested port has no connection, no branch starts at all, so a partial
            // fan-out cannot happen.
            if (missingPorts.Count > 0)
            {
                var nodeName = graph.GetNode(parallelNodeId)?.Name;
                if (string.IsNullOrWhiteSpace(nodeName))
                {
                    nodeName = parallelNodeId.ToString();
                }
                var availablePorts = outgoing.Count == 0
                    ? "<none>"
                    : string.Join(
                        ", ",
                        outgoing
                            .Select(connection => string.IsNullOrWhiteSpace(connection.SourcePort) ? "<empty>" : connection.SourcePort)
                            .Distinct(StringComparer.OrdinalIgnoreCase));
                var message = $"并行节点 {nodeName} 输出端口 [{string.Join(", ", missingPorts)}] 无匹配连线；可用端口: {availablePorts}。流程已停止，未执行部分分支。";
                _logger.Error(flowPrefix + " " + message);
                return FlowResult.Fail(message);
            }
        }

        // Uses the original parallelPorts rather than the filtered list.
        var targets = graph.ResolveParallelTargets(parallelNodeId, parallelPorts);
        if (targets.Count == 0)
        {
            return FlowResult.Ok("并行分支无出站连线");
        }
        if (_executeBranch is null)
        {
            return FlowResult.Fail("并行未执行：分支执行入口还未接上。");
        }
        // A single target runs inline on the caller's context, with no fork and no join counts
        // set.
        if (targets.Count == 1)
        {
            ct.ThrowIfCancellationRequested();
            return await _executeBranch(session, targets[0], stopBeforeNodeId).ConfigureAwait(false);
        }

        // Count-based auto-detection of join semantics.
        // For each Join node reachable from the parallel targets, record how many
        // parallel branches lead to that Join.
        var joinTargets = targets
            .Select(graph.FindFirstReachableJoin)
            .Where(joinId => joinId.HasValue)
            .Select(joinId => joinId!.Value);

        // Expected counts are the number of branches whose first reachable Join is that node, e.g.
        // three targets reaching J, J, K give J=2 and K=1. The dictionary entries are overwritten
        // on every parallel run.
        foreach (var joinGroup in joinTargets.GroupBy(id => id))
        {
            session.JoinState.ExpectedCounts[joinGroup.Key] = joinGroup.Count();
        }

        _logger.Info($"{flowPrefix} 启动 {targets.Count} 条并行分支");

        // Run each parallel branch inside Task.Run.
        var tasks = new Task<FlowResult>[targets.Count];
        for (var i = 0; i < targets.Count; i++)
        {
            var targetId = targets[i];
            // Each branch gets its own forked execution context.
            var branchContext = session.Context.ForkForParallelBranch();
            var branchSession = new FlowRunSession(
                project: session.Project,
                flow: session.Flow,
                context: branchContext,
                token: session.Token,
                graph: session.Graph,
                nodeInstances: session.NodeInstances,
                stepState: session.StepState,
                joinState: session.JoinState);
            // Passing ct to Task.Run means branches that have not yet started never run once
            // cancellation is requested.
            tasks[i] = Task.Run(async () =>
            {
                ct.ThrowIfCancellationRequested();
                return await _executeBranch(branchSession, targetId, stopBeforeNodeId).ConfigureAwait(false);
            }, ct);
        }

        FlowResult[] results;
        try
        {
            // WhenAll waits for every branch, so a failing branch does not stop the others.
            results = await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is turned into a failed result instead of being rethrown.
            return FlowResult.Fail("流程执行被取消");
        }

        // Check if any branch failed or cancelled
        ct.ThrowIfCancellationRequested();
        // Results come back in target order, so the first failure in target order is returned, not
        // the earliest one in time.
        foreach (var branchResult in results)
        {
            if (!branchResult.Success)
            {
                return branchResult;
            }
        }

        return FlowResult.Ok("并行分支全部完成");
    }
}
