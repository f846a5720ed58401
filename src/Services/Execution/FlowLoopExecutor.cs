using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Flow.Serialization;
using Plugin.Platform.Flow.Nodes.Flow;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// Loop body executor: runs a loop node's body and re-evaluates the node after each pass.
/// Receives session explicitly instead of reading mutable state, supporting concurrent execution.
/// </summary>
internal sealed class FlowLoopExecutor
{
    private readonly ILogService _logger;
    private readonly FlowNodeExecutor _nodeExecutor;
    /// <summary>
    /// Set once by Attach after construction; until then ExecuteLoopBodyAsync returns a failure
    /// instead of running the body.
    /// </summary>
    private Func<FlowRunSession, Guid, Guid, Task<FlowResult>>? _executeBranchUntilBoundary;

    public FlowLoopExecutor(ILogService logger, FlowNodeExecutor nodeExecutor)
    {
        _logger = logger;
        _nodeExecutor = nodeExecutor;
    }

    /// <summary>后续绑定分支执行委托（打破构造函数循环依赖）</summary>
    public void Attach(
        Func<FlowRunSession, Guid, Guid, Task<FlowResult>> executeBranchUntilBoundary)
    {
        _executeBranchUntilBoundary = executeBranchUntilBoundary
            ?? throw new ArgumentNullException(nameof(executeBranchUntilBoundary));
    }

    /// <summary>
    /// Execute all Body-chain nodes of the loop node, then re-evaluate the loop condition.
    /// Repeats while the loop node keeps selecting its Body port.
    /// </summary>
    public async Task<FlowResult> ExecuteLoopBodyAsync(
        FlowRunSession session, Guid loopNodeId, CancellationToken ct)
    {
        var flow = session.Flow;
        var graph = session.Graph;
        var flowPrefix = FlowContextFormatter.Format(flow, session.Project);
        // Counts iterations so a loop node that keeps selecting Body stops after 100,000 passes
        // with a failure result.
        var loopGuard = 0;

        while (!ct.IsCancellationRequested && loopGuard < 100_000)
        {
            // The while condition already checks cancellation; this turns a cancel into an
            // exception rather than falling through to the step-limit failure.
            ct.ThrowIfCancellationRequested();
            loopGuard++;

            // Enter Body chain and run until it exits back to this loop node.
            var bodyEntryId = graph.ResolveNext(loopNodeId, "Body");
            // No Body connection: if the node has other outgoing connections the wiring does not
            // match and the flow stops; with no connections at all the loop counts as an empty
            // success.
            if (!bodyEntryId.HasValue)
            {
                var outgoing = graph.GetOutgoingConnections(loopNodeId);
                if (outgoing.Count > 0)
                {
                    var nodeName = graph.GetNode(loopNodeId)?.Name;
                    if (string.IsNullOrWhiteSpace(nodeName))
                    {
                        nodeName = loopNodeId.ToString();
                    }
                    // Lists the ports that do exist, case-insensitively de-duplicated, with blank
                    // port names shown as "<empty>", e.g. "Next, <empty>".
                    var availablePorts = string.Join(
                        ", ",
                        outgoing
                            .Select(connection => string.IsNullOrWhiteSpace(connection.SourcePort) ? "<empty>" : connection.SourcePort)
                            .Distinct(StringComparer.OrdinalIgnoreCase));
                    var message = $"循环节点 {nodeName} 输出端口 'Body' 无匹配连线；可用端口: {availablePorts}。流程已停止，未执行任何回退分支。";
                    _logger.Error(flowPrefix + " " + message);
                    return FlowResult.Fail(message);
                }

                return FlowResult.Ok("循环体为空");
            }

            if (_executeBranchUntilBoundary is null)
            {
                return FlowResult.Fail("循环未执行：分支执行入口还未接上。");
            }

            // Runs from the Body entry until control returns to loopNodeId, which is passed as the
            // boundary.
            var bodyResult = await _executeBranchUntilBoundary(session, bodyEntryId.Value, loopNodeId).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (!bodyResult.Success)
            {
                return bodyResult;
            }
            // A successful result whose message is exactly "LoopBreak" ends the loop at once
            // without re-evaluating the loop node; its pass count starts over for the next entry.
            if (bodyResult.Message == "LoopBreak")
            {
                (session.NodeInstances.GetValueOrDefault(loopNodeId) as LoopNode)?.Reset();
                return bodyResult;
            }

            if (!session.NodeInstances.TryGetValue(loopNodeId, out var loopNode))
            {
                return FlowResult.Fail("循环节点丢失");
            }

            // Prefers graph node data; falls back to the flow definition or a synthesized record
            // built from the instance.
            var nodeData = session.Graph.GetNode(loopNodeId) ?? FlowNodeFactory.ResolveNodeData(flow, loopNodeId, loopNode);
            FlowNodeExecutorResult executorResult;
            try
            {
                // Use Minimal options for loop nodes: skip events and breakpoints, do not record results
                executorResult = await _nodeExecutor.ExecuteAsync(
                    session.Project, flow, loopNodeId, loopNode, nodeData,
                    session.Context, flowPrefix, FlowNodeExecutorOptions.Minimal, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates unchanged; every other exception becomes a failed
                // result.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(flowPrefix + " 循环节点迭代异常: " + loopNode.Name, ex);
                return FlowResult.Fail(ex.Message);
            }

            var loopResult = executorResult.NodeResult;
            ct.ThrowIfCancellationRequested();
            if (!loopResult.Success)
            {
                return FlowResult.Fail(FlowContextFormatter.FormatFailure(flow, session.Project, loopNode.Name, loopResult.ErrorMessage ?? "循环节点执行失败"));
            }
            // Any port other than Body, matched case-insensitively, ends the loop successfully;
            // Body runs another iteration.
            if (!string.Equals(loopResult.NextPortName, "Body", StringComparison.OrdinalIgnoreCase))
            {
                return FlowResult.Ok("循环结束");
            }
            // continue loop (re-evaluate loop node condition)
        }

        // Reached when the guard hits 100,000, or when the token is cancelled between the last
        // check and the loop test.
        return FlowResult.Fail("循环执行超过最大步数限制");
    }
}
