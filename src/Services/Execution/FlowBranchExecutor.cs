/*
 * Walks one branch of a flow graph node by node from a start node, optionally stopping just before
 * a boundary node, and returns one FlowResult for that walk. Each iteration waits out an engine
 * pause, looks up the node instance, lets disabled nodes pass through their Out port, runs the
 * node through the node executor, and then acts on the node result: it ends the walk, follows a
 * failure port, jumps back to the start node, hands off to the loop, parallel or subflow executor,
 * waits at a join, or routes by the requested port. The routing helpers share a step counter
 * through ref, which caps one walk at 100000 advances. A port with no matching connection ends the
 * walk as a failure when the node has other outgoing connections, and as a success when it has
 * none.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// 分支上下文：负责一条 OutFlow 上的节点推进 / 路由 / 失败沿分支 / Loop会话 / Join 等待。
/// </summary>
/// <remarks>
/// <para>本类只做"图遍历与决策"；单节点执行调度委派给
/// <see cref="FlowNodeExecutor"/>，调试暂停委派给 <see cref="FlowDebugGate"/>，
/// 循环体执行委派给 <see cref="FlowLoopExecutor"/>，并行分发委派给
/// <see cref="FlowParallelExecutor"/>，SubFlow 执行委派给 <see cref="FlowSubFlowExecutor"/>。</para>
/// <para>失败时只沿 <c>Fail</c> 端口或节点显式给出的错误端口继续，不会 fallback 到 Out。</para>
/// </remarks>
internal sealed class FlowBranchExecutor
{
    private readonly ILogService _logger;
    private readonly FlowNodeExecutor _nodeExecutor;
    private readonly FlowDebugGate _debugGate;
    private readonly FlowLoopExecutor _loopExecutor;
    private readonly FlowParallelExecutor _parallelExecutor;
    private readonly FlowSubFlowExecutor _subFlowExecutor;
    /// <summary>
    /// Optional callback, raised when a node result asks for a restart and a start node is found,
    /// just before the walk jumps back to that start node.
    /// </summary>
    private readonly Action<FlowCycleRestartEventArgs>? _cycleRestart;

    public FlowBranchExecutor(
        ILogService logger,
        FlowNodeExecutor nodeExecutor,
        FlowDebugGate debugGate,
        FlowLoopExecutor loopExecutor,
        FlowParallelExecutor parallelExecutor,
        FlowSubFlowExecutor subFlowExecutor,
        Action<FlowCycleRestartEventArgs>? cycleRestart = null)
    {
        _logger = logger;
        _nodeExecutor = nodeExecutor;
        _debugGate = debugGate;
        _loopExecutor = loopExecutor;
        _parallelExecutor = parallelExecutor;
        _subFlowExecutor = subFlowExecutor;
        _cycleRestart = cycleRestart;
    }

    /// <summary>
    /// With no boundary node, the walk runs until the flow ends, a node fails with no failure
    /// connection, an unmatched port stops it, the step limit is hit, or cancellation occurs.
    /// </summary>
    public Task<FlowResult> ExecuteAsync(FlowRunSession session, Guid startNodeId)
        => ExecuteCoreAsync(session, startNodeId, stopBeforeNodeId: null);

    /// <summary>自中间节点执行到指定节点之前即返回（Loop/Parallel 子作用域用）。</summary>
    public Task<FlowResult> ExecuteUntilAsync(FlowRunSession session, Guid startNodeId, Guid stopBeforeNodeId)
        => ExecuteCoreAsync(session, startNodeId, stopBeforeNodeId);

    /// <summary>
    /// The boundary check comes before the node runs, so the stopBeforeNodeId node is never
    /// executed by this walk, and reaching it counts as success.
    /// </summary>
    private async Task<FlowResult> ExecuteCoreAsync(FlowRunSession session, Guid startNodeId, Guid? stopBeforeNodeId)
    {
        var ct = session.Token;
        var flow = session.Flow;
        var graph = session.Graph;
        var flowPrefix = FlowContextFormatter.Format(flow, session.Project);

        var currentNodeId = startNodeId;
        // Each call starts its own count at zero, so a walk started through ExecuteUntilAsync does
        // not add to the caller's count.
        var step = 0;

        while (!ct.IsCancellationRequested)
        {
            ct.ThrowIfCancellationRequested();

            // 分支边界：到达停止节点 → 作用域正常结束
            if (stopBeforeNodeId.HasValue && currentNodeId == stopBeforeNodeId.Value)
            {
                return FlowResult.Ok("分支边界已到达");
            }

            // This wait also applies to disabled nodes, because it happens before the instance
            // lookup; the cancellation check that follows catches a cancel that arrived during the
            // pause.
            await _debugGate.WaitWhilePausedAsync(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();

            if (!session.NodeInstances.TryGetValue(currentNodeId, out var node))
            {
                _logger.Warn($"{flowPrefix} 节点实例不存在: {currentNodeId}");
                return FlowResult.Fail($"节点实例不存在: {currentNodeId}");
            }

            // 禁用的节点不执行业务逻辑，直接沿 Out 端口穿透到下一节点继续执行。
            if (!node.IsEnabled)
            {
                // A disabled node does not advance step. A null result means nextAfterSkip holds
                // the Out target.
                var disabledPassthrough = HandleDisabledNode(session, graph, currentNodeId, flowPrefix, out var nextAfterSkip);
                if (disabledPassthrough is not null) return disabledPassthrough;
                ct.ThrowIfCancellationRequested();
                currentNodeId = nextAfterSkip;
                continue;
            }

            // Node data from the graph index is used first. The factory resolves it from the flow
            // definition only when the index has no entry.
            var nodeData = graph.GetNode(currentNodeId) ?? FlowNodeFactory.ResolveNodeData(flow, currentNodeId, node);
            var executorResult = await _nodeExecutor.ExecuteAsync(
                session.Project,
                flow,
                currentNodeId,
                node,
                nodeData,
                session.Context,
                flowPrefix,
                FlowNodeExecutorOptions.Full,
                ct).ConfigureAwait(false);
            var result = executorResult.NodeResult;

            ct.ThrowIfCancellationRequested();

            // 单步模式：执行一个节点后即返回，并记录下一节点游标。
            if (session.StepState.StepMode)
            {
                // Step mode is checked before the failure check, so in step mode a failed node is
                // also routed by its requested port in HandleStepMode instead of through the Fail
                // port.
                return HandleStepMode(session, graph, currentNodeId, node, result, flowPrefix);
            }

            // 失败端口语义：失败只沿 "Fail" 或节点给出的错误端口继续，不 fallback 到 "Out"；
            // 无对应连线时立即停止流程并返回错误。
            if (!result.Success)
            {
                var failureResult = HandleFailurePort(session, graph, currentNodeId, node, result, flowPrefix, ref step, out var nextAfterFailure);
                if (failureResult is not null) return failureResult;
                ct.ThrowIfCancellationRequested();
                currentNodeId = nextAfterFailure;
                continue;
            }

            // This runs only after the failure branch, so a failed result never ends the flow as
            // success, even when IsFlowEnd is set.
            if (result.IsFlowEnd)
            {
                return FlowResult.Ok("流程执行完成");
            }

            if (result.IsRestart)
            {
                var restartResult = HandleRestart(session, graph, flow, flowPrefix, ref step, out var nextAfterRestart);
                if (restartResult is not null) return restartResult;
                ct.ThrowIfCancellationRequested();
                currentNodeId = nextAfterRestart;
                continue;
            }

            // Both signals return Success = true, so the message text is the only thing that tells
            // the caller which one occurred.
            if (result.IsLoopBreak || result.IsLoopContinue)
            {
                return new FlowResult { Success = true, Message = result.IsLoopBreak ? "LoopBreak" : "LoopContinue" };
            }

            // Parallel 节点：委派给 FlowParallelExecutor 执行多分支
            if (result.IsParallel && result.ParallelPorts != null && result.ParallelPorts.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                // Parallel hands the rest of this branch to the parallel executor and returns its
                // result; this walk does not continue past the parallel node, and the branches
                // stop at this walk's boundary.
                return await _parallelExecutor.ExecuteAsync(session, currentNodeId, result.ParallelPorts, ct, stopBeforeNodeId).ConfigureAwait(false);
            }

            // Loop 节点：Body 端口时执行循环体，随后沿 Done 继续；其他端口直接路由
            if (string.Equals(node.NodeType, "Loop", StringComparison.OrdinalIgnoreCase))
            {
                // Async methods cannot take ref parameters, so step is passed in by value and the
                // updated count comes back in LoopWalk.Step.
                var loopOutcome = await HandleLoopAsync(session, graph, currentNodeId, result, flowPrefix, ct, step).ConfigureAwait(false);
                if (loopOutcome.Completed is not null) return loopOutcome.Completed;
                currentNodeId = loopOutcome.NextNodeId;
                step = loopOutcome.Step;
                continue;
            }

            // SubFlow 节点：委派给 FlowSubFlowExecutor 执行子流程
            if (string.Equals(node.NodeType, "SubFlow", StringComparison.OrdinalIgnoreCase))
            {
                ct.ThrowIfCancellationRequested();
                // A successful subflow falls through to normal routing below, using this node's
                // NextPortName or Out. A failed subflow ends the walk with the subflow's own
                // result.
                var subFlowResult = await HandleSubFlowAsync(session, node, ct).ConfigureAwait(false);
                if (subFlowResult is not null) return subFlowResult;
            }

            // Join 节点：等待所有并行分支到达
            if (string.Equals(node.NodeType, "Join", StringComparison.OrdinalIgnoreCase))
            {
                // Every arrival except the last one ends its branch here with success. The last
                // arrival gets null and goes on to route past the join.
                var joinResult = HandleJoin(session, currentNodeId);
                if (joinResult is not null) return joinResult;
            }

            var routeResult = RouteNext(session, graph, currentNodeId, result.NextPortName ?? "Out", flowPrefix, incrementStep: true, ref step, out var nextNodeId);
            if (routeResult is not null) return routeResult;
            ct.ThrowIfCancellationRequested();
            currentNodeId = nextNodeId;
        }

        // This line is reached only when cancellation is seen at the loop condition. Cancellation
        // detected inside an iteration throws OperationCanceledException instead of returning.
        return FlowResult.Fail("流程执行被取消");
    }

    /// <summary>
    /// 禁用节点穿透处理。
    /// </summary>
    /// <remarks>
    /// 行为契约：
    /// <list type="bullet">
    ///   <item>必须 <c>node.IsEnabled == false</c> 才会走本方法（上层调用前已保证）；</item>
    ///   <item>沿 <c>Out</c> 端口找下一节点；找到则返回 <c>null</c> 并输出 <paramref name="nextNodeId"/> 让上层继续跳转；</item>
    ///   <item>找不到 Out 下游时终止流程：节点有其他出线则返回端口不匹配失败，否则返回 <c>FlowResult.Ok</c>；</item>
    ///   <item>禁用节点本身不执行、不改变 step。</item>
    /// </list>
    /// </remarks>
    private FlowResult? HandleDisabledNode(
        FlowRunSession session,
        FlowGraphIndex graph,
        Guid currentNodeId,
        string flowPrefix,
        out Guid nextNodeId)
    {
        // Only Out is tried, because a disabled node produces no result and so requests no port.
        var fallback = graph.ResolveNext(currentNodeId, "Out");
        if (!fallback.HasValue)
        {
            // nextNodeId is assigned only to satisfy the out parameter. Callers ignore it when a
            // result is returned.
            nextNodeId = currentNodeId;
            return CreateUnmatchedPortFailure(session, graph, currentNodeId, "Out", flowPrefix)
                ?? FlowResult.Ok("流程执行完成");
        }
        nextNodeId = fallback.Value;
        return null;
    }

    /// <summary>
    /// This method never actually returns null. It always ends the step, and it leaves the node to
    /// run next in StepState.CursorNodeId, or null when the flow is over.
    /// </summary>
    private FlowResult? HandleStepMode(
        FlowRunSession session,
        FlowGraphIndex graph,
        Guid currentNodeId,
        IFlowNode node,
        FlowNodeResult result,
        string flowPrefix)
    {
        if (result.IsFlowEnd)
        {
            session.StepState.CursorNodeId = null;
            return FlowResult.Ok("单步执行完成（流程结束）");
        }

        var requestedPort = result.NextPortName ?? "Out";
        var stepNextId = graph.ResolveNext(currentNodeId, requestedPort);
        // The cursor is stored first and cleared below when no connection matches, so a dead-end
        // step leaves no stale cursor.
        session.StepState.CursorNodeId = stepNextId;
        session.StepState.FlowName = session.Flow.Name;

        if (!stepNextId.HasValue)
        {
            session.StepState.CursorNodeId = null;
            return CreateUnmatchedPortFailure(session, graph, currentNodeId, requestedPort, flowPrefix)
                ?? FlowResult.Ok("单步执行完成（流程结束）");
        }

        return new FlowResult { Success = true, Message = $"单步执行完成: {node.Name}" };
    }

    private FlowResult? HandleFailurePort(
        FlowRunSession session,
        FlowGraphIndex graph,
        Guid currentNodeId,
        IFlowNode node,
        FlowNodeResult result,
        string flowPrefix,
        ref int step,
        out Guid nextNodeId)
    {
        nextNodeId = currentNodeId;
        // A null, blank or "Out" (any case) port becomes "Fail"; any other port the node named,
        // for example "Error", is used as is. So a failure never continues through Out.
        var failurePort = string.IsNullOrWhiteSpace(result.NextPortName) || string.Equals(result.NextPortName, "Out", StringComparison.OrdinalIgnoreCase)
            ? "Fail"
            : result.NextPortName;

        // This uses ResolveNextByPort, not the ResolveNext used for normal routing. A missing
        // failure connection always fails the walk, even when the node has no outgoing connections
        // at all.
        var failureNextId = graph.ResolveNextByPort(currentNodeId, failurePort);
        if (!failureNextId.HasValue)
        {
            _logger.Error($"{flowPrefix} 节点执行失败且无失败端口连线: {node.Name} - {result.ErrorMessage}");
            return FlowResult.Fail(FlowContextFormatter.FormatFailure(
                session.Flow, session.Project,
                ResolveStepName(graph, currentNodeId, node), result.ErrorMessage));
        }

        _logger.Warn($"{flowPrefix} 节点执行失败，沿失败端口继续: {node.Name}, port={failurePort}, message={result.ErrorMessage}");
        nextNodeId = failureNextId.Value;
        // A failure route counts as a step, so a cycle through Fail ports also runs into the
        // 100000 limit.
        return AdvanceAndCheckLimit(ref step);
    }

    private FlowResult? HandleRestart(
        FlowRunSession session,
        FlowGraphIndex graph,
        FlowDef flow,
        string flowPrefix,
        ref int step,
        out Guid nextNodeId)
    {
        // The default value is returned only alongside a non-null result, which callers ignore.
        // Guid.Empty is used when the session has no StartNodeId.
        nextNodeId = session.StartNodeId.GetValueOrDefault();
        var restartStartNode = graph.FindStartNode();
        if (restartStartNode is null)
        {
            _logger.Warn(flowPrefix + " 自动重新运行失败：未找到开始节点");
            // A missing start node ends the walk as a success, with only a warning logged.
            return FlowResult.Ok("流程执行完成");
        }

        _cycleRestart?.Invoke(new FlowCycleRestartEventArgs
        {
            FlowId = flow.Id,
            FlowName = flow.Name,
            StartNodeId = restartStartNode.Id
        });
        nextNodeId = restartStartNode.Id;
        // step is not reset on restart, so repeated restarts within one call add up toward the
        // limit.
        return AdvanceAndCheckLimit(ref step);
    }

    private async Task<LoopWalk> HandleLoopAsync(
        FlowRunSession session, FlowGraphIndex graph, Guid currentNodeId,
        FlowNodeResult result, string flowPrefix, CancellationToken ct, int step)
    {
        var outputPort = result.NextPortName ?? "Out";
        // The Body port is matched case-insensitively. Any other port, including Done or Out, is
        // routed like a normal node output further down.
        if (string.Equals(outputPort, "Body", StringComparison.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();

            // 执行循环体，完成后沿 Done 端口继续。
            var bodyResult = await _loopExecutor.ExecuteLoopBodyAsync(session, currentNodeId, ct).ConfigureAwait(false);
            if (!bodyResult.Success)
            {
                // A failed loop body stops this walk with the body's own result, and Done is not
                // followed.
                return LoopWalk.Stop(bodyResult, step);
            }

            // After the body, the walk always continues from Done, whatever port the loop node
            // asked for. This path returns step unchanged.
            var doneNext = graph.ResolveNext(currentNodeId, "Done");
            if (!doneNext.HasValue)
            {
                var routeFailure = CreateUnmatchedPortFailure(session, graph, currentNodeId, "Done", flowPrefix);
                return LoopWalk.Stop(routeFailure ?? FlowResult.Ok("流程执行完成"), step);
            }

            ct.ThrowIfCancellationRequested();
            return LoopWalk.ContinueTo(doneNext.Value, step);
        }

        var outputNext = graph.ResolveNext(currentNodeId, outputPort);
        if (!outputNext.HasValue)
        {
            var routeFailure = CreateUnmatchedPortFailure(session, graph, currentNodeId, outputPort, flowPrefix);
            return LoopWalk.Stop(routeFailure ?? FlowResult.Ok("流程执行完成"), step);
        }

        ct.ThrowIfCancellationRequested();
        // Only the non-Body path advances step, matching how RouteNext counts a normal routed
        // move.
        var limit = AdvanceAndCheckLimit(ref step);
        if (limit is not null) return LoopWalk.Stop(limit, step);
        return LoopWalk.ContinueTo(outputNext.Value, step);
    }

    private async Task<FlowResult?> HandleSubFlowAsync(
        FlowRunSession session, IFlowNode node, CancellationToken ct)
    {
        var subFlowResult = await _subFlowExecutor
            .ExecuteAsync(session.Project, node, session.Context, ct)
            .ConfigureAwait(false);
        // Null tells the caller to keep routing; any failed result is passed up unchanged.
        return subFlowResult.Success ? null : subFlowResult;
    }

    private static FlowResult? HandleJoin(FlowRunSession session, Guid currentNodeId)
    {
        // A join with no recorded expected count defaults to 1 and passes straight through without
        // counting.
        var expected = session.JoinState.ExpectedCounts.TryGetValue(currentNodeId, out var count) ? count : 1;
        if (expected > 1)
        {
            // AddOrUpdate makes the increment atomic across parallel branches. For example, with 3
            // expected, the first two arrivals see 1 and 2 and stop, and the third sees 3 and
            // continues.
            var arrived = session.JoinState.Counters.AddOrUpdate(currentNodeId, 1, (_, c) => c + 1);
            if (arrived < expected)
            {
                return FlowResult.Ok("等待其他并行分支");
            }
            // Both entries are cleared on completion, so a later arrival at the same join finds no
            // expected count and passes immediately.
            session.JoinState.Counters.TryRemove(currentNodeId, out _);
            session.JoinState.ExpectedCounts.TryRemove(currentNodeId, out _);
        }
        return null;
    }

    private FlowResult? RouteNext(
        FlowRunSession session,
        FlowGraphIndex graph,
        Guid currentNodeId,
        string requestedPort,
        string flowPrefix,
        bool incrementStep,
        ref int step,
        out Guid nextNodeId)
    {
        nextNodeId = currentNodeId;
        var nextId = graph.ResolveNext(currentNodeId, requestedPort);
        if (!nextId.HasValue)
        {
            // With no match, the walk ends as a failure if the node has any outgoing connection,
            // and as a normal completion otherwise.
            return CreateUnmatchedPortFailure(session, graph, currentNodeId, requestedPort, flowPrefix)
                ?? FlowResult.Ok("流程执行完成");
        }

        nextNodeId = nextId.Value;
        // The only call in this class passes true, so every routed move here counts as a step.
        if (!incrementStep)
        {
            return null;
        }

        return AdvanceAndCheckLimit(ref step);
    }

    private static FlowResult? AdvanceAndCheckLimit(ref int step)
    {
        // The counter is incremented before the check. For example, step 100000 becomes 100001,
        // which is greater than 100000, so the 100001st advance fails.
        step++;
        return step > 100000 ? FlowResult.Fail("流程执行超过最大步数限制") : null;
    }

    private FlowResult? CreateUnmatchedPortFailure(
        FlowRunSession session,
        FlowGraphIndex graph,
        Guid currentNodeId,
        string requestedPort,
        string flowPrefix)
    {
        // Null means the node has no outgoing connections at all, and every caller treats that as
        // the normal end of the flow.
        var outgoingConnections = graph.GetOutgoingConnections(currentNodeId);
        if (outgoingConnections.Count == 0)
        {
            return null;
        }

        var nodeName = graph.GetNode(currentNodeId)?.Name;
        if (string.IsNullOrWhiteSpace(nodeName))
        {
            nodeName = currentNodeId.ToString();
        }

        // Blank ports show as <empty>, and duplicates that differ only in case are merged. For
        // example, "Out", "out" and "" list as "Out, <empty>".
        var availablePorts = string.Join(", ", outgoingConnections
            .Select(connection => string.IsNullOrWhiteSpace(connection.SourcePort) ? "<empty>" : connection.SourcePort)
            .Distinct(StringComparer.OrdinalIgnoreCase));
        var reason = $"节点 {nodeName} 输出端口 '{requestedPort}' 无匹配连线；可用端口: {availablePorts}。流程已停止，未执行任何回退分支。";
        _logger.Error($"{flowPrefix} {reason}");
        return FlowResult.Fail(FlowContextFormatter.FormatFailure(session.Flow, session.Project, nodeName, reason));
    }

    private static string ResolveStepName(FlowGraphIndex graph, Guid nodeId, IFlowNode node)
    {
        // The step name comes from the instance name first, then the graph node name, and finally
        // the node type.
        if (!string.IsNullOrWhiteSpace(node.Name)) return node.Name;
        var graphNodeName = graph.GetNode(nodeId)?.Name;
        return string.IsNullOrWhiteSpace(graphNodeName) ? node.NodeType : graphNodeName;
    }

    /// <summary>Loop 子步骤的执行结果：<see cref="Completed"/> 非空表示当前执行流程该终止；
    /// 否则 <see cref="NextNodeId"/> 为继续执行的下一节点。</summary>
    private readonly struct LoopWalk
    {
        public LoopWalk(FlowResult? completed, Guid nextNodeId, int step)
        {
            Completed = completed;
            NextNodeId = nextNodeId;
            Step = step;
        }

        public FlowResult? Completed { get; }
        public Guid NextNodeId { get; }
        public int Step { get; }

        /// <summary>
        /// In a stop result, NextNodeId is Guid.Empty and carries no meaning; callers check
        /// Completed first.
        /// </summary>
        public static LoopWalk Stop(FlowResult result, int step) => new(result, Guid.Empty, step);
        public static LoopWalk ContinueTo(Guid nextNodeId, int step) => new(null, nextNodeId, step);
    }
}
