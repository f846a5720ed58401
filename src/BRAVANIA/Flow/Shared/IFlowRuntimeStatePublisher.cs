/*
 * Declares publishing the set or reset state of each flow event with its data, and clearing all of
 * them.
 */
namespace BRAVANIA.Flow.Shared;

/// <summary>向界面发布流程运行期状态。</summary>
public interface IFlowRuntimeStatePublisher
{
    void PublishEventState(string eventName, bool isSet, object? data);

    void ClearEvents();
}
