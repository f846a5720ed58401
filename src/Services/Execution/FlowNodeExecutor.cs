using System.Diagnostics;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Core.Abstractions;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// Unified node execution kernel for full runs and for loop node re-evaluation.
/// Behavior differences are controlled via Options.
///
/// Execution flow:
/// 1. Update current node in context (optional)
/// 2. Emit Executing event (optional)
/// 3. Debug breakpoint or pause wait
/// 4. Safety guard (alarm + interlock)
/// 5. Node.ExecuteAsync
/// 6. RecordNodeResult (optional)
/// 7. Emit Executed event + failure attribution (optional)
/// </summary>
internal sealed class FlowNodeExecutor
{
    private readonly FlowSafetyGuard _safetyGuard;
    private readonly FlowDebugGate _debugGate;
    private readonly ILogService _logger;
    private readonly Action<FlowNodeEventArgs>? _nodeExecuting;
    private readonly Action<FlowNodeEventArgs>? _nodeExecuted;
    private readonly Action<FlowNodeFailureDetail>? _nodeFailed;

    public FlowNodeExecutor(
        FlowSafetyGuard safetyGuard,
        FlowDebugGate debugGate,
        ILogService logger,
        Action<FlowNodeEventArgs>? nodeExecuting,
        Action<FlowNodeEventArgs>? nodeExecuted,
        Action<FlowNodeFailureDetail>? nodeFailed)
    {
        _safetyGuard = safetyGuard;
        _debugGate = debugGate;
        _logger = logger;
        _nodeExecuting = nodeExecuting;
        _nodeExecuted = nodeExecuted;
        _nodeFailed = nodeFailed;
    }

    /// <summary>Unified node execution entry point; behavior controlled by Options</summary>
    public async Task<FlowNodeExecutorResult> ExecuteAsync(
        FlowProject project,
        FlowDef flow,
        Guid nodeId,
        IFlowNode node,
        FlowNodeData nodeData,
        FlowExecutionContext context,
        string flowContextPrefix,
        FlowNodeExecutorOptions options,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        if (options.UpdateContextCurrentNode)
        {
            // Set before events and waits so listeners and breakpoint code see the node that is
            // about to run.
            context.CurrentNodeId = nodeId;
            context.CurrentNodeName = node.Name;
        }
        if (options.EmitEvents)
        {
            _nodeExecuting?.Invoke(new FlowNodeEventArgs
            {
                FlowName = flow.Name,
                NodeId = nodeId,
                NodeName = node.Name,
                NodeType = node.NodeType
            });
        }

        // Breakpoint mode waits on breakpoints; otherwise only a global pause can hold the node.
        if (options.EnableDebugBreakpoints)
        {
            await _debugGate.WaitForDebugBreakpointAsync(nodeId, flow.Name, node.Name, ct).ConfigureAwait(false);
        }
        else
        {
            await _debugGate.WaitWhilePausedAsync(ct).ConfigureAwait(false);
        }
        // A pause or breakpoint wait may end because of cancellation, so the token is checked
        // again before any side effects.
        ct.ThrowIfCancellationRequested();

        // Timing starts after the debug wait, so time spent paused is not counted as node time.
        var nodeSw = Stopwatch.StartNew();
        Exception? nodeException = null;

        FlowNodeResult nodeResult;
        try
        {
            // A non-null guard result replaces execution entirely, so the node body never runs
            // when the guard blocks it.
            var guardResult = await _safetyGuard.TryEvaluateAsync(flow, nodeData, node, flowContextPrefix, ct).ConfigureAwait(false);
            if (guardResult is not null)
            {
                nodeResult = guardResult;
            }
            else
            {
                nodeResult = await node.ExecuteAsync(context, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error($"{flowContextPrefix} 节点执行异常: {node.Name}({node.NodeType})", ex);
            // An unexpected exception becomes a failed result with reason "FLOW_NODE_EXCEPTION" so
            // callers always get a result.
            nodeResult = FlowNodeResult.Fail("FLOW_NODE_EXCEPTION", ex.Message, ex);
            nodeException = ex;
        }

        nodeSw.Stop();
        // Cancellation during execution throws here, so no result is recorded and no events are
        // raised for a cancelled node.
        ct.ThrowIfCancellationRequested();
        nodeResult.ElapsedMs = nodeSw.Elapsed.TotalMilliseconds;
        // Keeps the caught exception if there is one; otherwise takes any exception carried on the
        // result.
        nodeException ??= nodeResult.Exception;

        if (options.RecordNodeResult)
        {
            context.RecordNodeResult(nodeId, nodeResult);
        }
        if (options.EmitEvents)
        {
            _nodeExecuted?.Invoke(new FlowNodeEventArgs
            {
                FlowName = flow.Name,
                NodeId = nodeId,
                NodeName = node.Name,
                NodeType = node.NodeType,
                Result = nodeResult,
                ElapsedMs = nodeSw.ElapsedMilliseconds,
                Variables = context.CreateVariablesSnapshot()
            });
            // Runs only when events are enabled, so Minimal executions never report failures
            // through this callback.
            RaiseNodeFailedIfNeeded(flow.Name, nodeId, node, nodeResult, nodeException);
        }

        ct.ThrowIfCancellationRequested();

        return new FlowNodeExecutorResult
        {
            NodeResult = nodeResult,
            Exception = nodeException,
            ElapsedMs = nodeSw.Elapsed.TotalMilliseconds
        };
    }

    private void RaiseNodeFailedIfNeeded(
        string flowName,
        Guid nodeId,
        IFlowNode node,
        FlowNodeResult? result,
        Exception? ex = null)
    {
        // Successful and null results raise nothing.
        if (result == null || result.Success)
            return;

        // An exception on the result takes priority over the one caught by the executor.
        var exceptionToReport = result.Exception ?? ex;
        _nodeFailed?.Invoke(new FlowNodeFailureDetail
        {
            FlowName = flowName,
            NodeId = nodeId,
            NodeName = node.Name,
            NodeType = node.NodeType,
            TimestampUtc = DateTime.UtcNow,
            ReasonCode = result.ReasonCode,
            Message = result.ErrorMessage ?? exceptionToReport?.Message ?? "节点执行失败",
            Exception = exceptionToReport
        });
    }
}

/// <summary>Execution options: controls whether context updates, events, breakpoints, and result recording are performed</summary>
internal sealed class FlowNodeExecutorOptions
{
    /// <summary>Whether to emit NodeExecuting / NodeExecuted events.</summary>
    public bool EmitEvents { get; init; } = true;

    /// <summary>Whether to execute debug breakpoint checks; otherwise only waits while paused.</summary>
    public bool EnableDebugBreakpoints { get; init; } = true;

    /// <summary>Whether to record node results to context.</summary>
    public bool RecordNodeResult { get; init; } = true;

    /// <summary>Whether to update context.CurrentNodeId/CurrentNodeName before execution.</summary>
    public bool UpdateContextCurrentNode { get; init; } = true;

    /// <summary>Default: full execution</summary>
    public static FlowNodeExecutorOptions Full { get; } = new()
    {
        EmitEvents = true,
        EnableDebugBreakpoints = true,
        RecordNodeResult = true,
        UpdateContextCurrentNode = true
    };

    /// <summary>Loop node re-evaluation: no events, breakpoints or result recording.</summary>
    public static FlowNodeExecutorOptions Minimal { get; } = new()
    {
        EmitEvents = false,               // Do not trigger NodeExecuting/NodeExecuted
        EnableDebugBreakpoints = false,    // Skip debug breakpoint detection
        RecordNodeResult = false,          // Do not record node result
        UpdateContextCurrentNode = true    // Still need to update CurrentNodeId/Name
    };
}

/// <summary>Unified node execution result</summary>
internal sealed class FlowNodeExecutorResult
{
    public required FlowNodeResult NodeResult { get; init; }
    public Exception? Exception { get; init; }
    public double ElapsedMs { get; init; }
}
