/*
 * Holds the engine state as an int so that Volatile reads and writes make a change on one thread
 * visible to readers on others.
 */
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// 引擎的运行状态，由批量运行与调试器修改，由调试闸门读取。
/// </summary>
[Singleton<FlowRunLifetime>]
internal sealed class FlowRunLifetime
{
    private int _state = (int)FlowEngineState.Idle;

    public FlowEngineState State
    {
        get => (FlowEngineState)Volatile.Read(ref _state);
        set => Volatile.Write(ref _state, (int)value);
    }
}
