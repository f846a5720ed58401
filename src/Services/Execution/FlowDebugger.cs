/*
 * Keeps the set of node ids that have breakpoints and pauses the shared engine state when a run
 * reaches one. ShouldBreakOn writes Paused into the singleton FlowRunLifetime and logs the hit,
 * and Continue writes Running back. Nothing in this class waits, so the pausing itself is done by
 * whatever reads that state.
 */
using System.Collections.Concurrent;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Debugging;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// 流程调试器：命中断点时暂停引擎，继续时恢复运行。
/// </summary>
[Singleton<IFlowDebugger>]
internal sealed class FlowDebugger : IFlowDebugger
{
    private readonly FlowRunLifetime _lifetime;
    private readonly ILogService _logger;
    /// <summary>
    /// Used as a concurrent set, where only the keys matter; a disabled breakpoint is removed
    /// rather than stored as false.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, bool> _breakpoints = new();

    public FlowDebugger(FlowRunLifetime lifetime, ILogService logger)
    {
        _lifetime = lifetime;
        _logger = logger;
    }

    /// <inheritdoc />
    public bool ShouldBreakOn(Guid nodeId, string flowName, string nodeName)
    {
        if (!_breakpoints.ContainsKey(nodeId))
        {
            return false;
        }

        _lifetime.State = FlowEngineState.Paused;
        _logger.Info($"[{flowName}] 命中断点: {nodeName}");
        return true;
    }

    /// <inheritdoc />
    public void SetBreakpoint(Guid nodeId, bool enabled)
    {
        if (enabled)
        {
            _breakpoints[nodeId] = true;
        }
        else
        {
            // Removing an id that has no breakpoint does nothing.
            _breakpoints.TryRemove(nodeId, out _);
        }
    }

    /// <inheritdoc />
    public void Continue() => _lifetime.State = FlowEngineState.Running;
}
