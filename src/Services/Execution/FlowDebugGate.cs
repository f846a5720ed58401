using System;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Debugging;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// 分支执行器的「运行态 + 调试断点」闸门。
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item>「引擎是否暂停」轮询（<see cref="WaitWhilePausedAsync"/>）：主循环每个节点开始前调一次。</item>
///   <item>「调试器断点」通知 + 等待继续（<see cref="WaitForDebugBreakpointAsync"/>）：通知调试器后，
///   在引擎暂停期间挂起。</item>
/// </list>
/// 类本身无状态，只持有「读状态」与「读调试器」的两个访问器。
/// 调试器走 <see cref="Lazy{T}"/>，首次需要时才解析调试器实例。
/// </remarks>
internal sealed class FlowDebugGate
{
    private readonly Func<FlowEngineState> _getState;
    private readonly Lazy<IFlowDebugger> _debugger;

    public FlowDebugGate(Func<FlowEngineState> getState, Lazy<IFlowDebugger> debugger)
    {
        _getState = getState;
        _debugger = debugger;
    }

    /// <summary>引擎处于 <see cref="FlowEngineState.Paused"/> 时挂起当前执行路径，直到状态改变或取消。</summary>
    /// <remarks>
    /// 取消时 <see cref="Task.Delay(int, CancellationToken)"/> 抛出取消异常，走标准取消路径。
    /// </remarks>
    public async Task WaitWhilePausedAsync(CancellationToken ct)
    {
        // This is a poll every 20 ms rather than an event wait; any state other than Paused, or a
        // cancel, ends the wait.
        while (_getState() == FlowEngineState.Paused && !ct.IsCancellationRequested)
        {
            await Task.Delay(20, ct).ConfigureAwait(false);
        }
    }

    /// <summary>节点执行前通知调试器断点，随后在引擎暂停期间等待继续。</summary>
    public async Task WaitForDebugBreakpointAsync(Guid nodeId, string flowName, string nodeName, CancellationToken ct)
    {
        // The debugger is resolved lazily here on first use, and the breakpoint is raised before
        // the pause wait, so a break that sets the engine to Paused is honored at once.
        _debugger.Value.ShouldBreakOn(nodeId, flowName, nodeName);
        await WaitWhilePausedAsync(ct).ConfigureAwait(false);
    }
}
