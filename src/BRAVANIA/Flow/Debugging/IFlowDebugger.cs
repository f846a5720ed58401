/*
 * Declares breakpoints keyed by node id, and a Continue call that resumes a run paused at one.
 */
namespace BRAVANIA.Flow.Debugging;

/// <summary>流程调试器：断点与继续。</summary>
public interface IFlowDebugger
{
    /// <summary>节点执行前调用；命中断点时暂停引擎并返回 true。</summary>
    bool ShouldBreakOn(Guid nodeId, string flowName, string nodeName);

    void SetBreakpoint(Guid nodeId, bool enabled);

    void Continue();
}
