/*
 * Publishes flow event state changes on the Prism event aggregator, where FlowTriggerService
 * subscribes to the same event type. ClearEvents sends a null name with IsSet false, which that
 * subscriber ignores because it only acts on set events that carry a name.
 */
using BRAVANIA.Flow.Events;
using BRAVANIA.Flow.Shared;
using BRAVANIA.Plugin.SDK.Registration;
using Prism.Events;

namespace Plugin.Platform.Flow.Services;

/// <summary>
/// 通过事件聚合器发布流程事件状态。
/// </summary>
[Singleton<IFlowRuntimeStatePublisher>]
internal sealed class FlowRuntimeStatePublisher : IFlowRuntimeStatePublisher
{
    private readonly IEventAggregator _eventBus;

    public FlowRuntimeStatePublisher(IEventAggregator eventBus)
    {
        _eventBus = eventBus;
    }

    /// <inheritdoc />
    public void PublishEventState(string eventName, bool isSet, object? data)
        => _eventBus.GetEvent<PubSubEvent<FlowEventStateChangedEvent>>().Publish(new FlowEventStateChangedEvent(eventName, isSet, data));

    /// <inheritdoc />
    public void ClearEvents()
        => _eventBus.GetEvent<PubSubEvent<FlowEventStateChangedEvent>>().Publish(new FlowEventStateChangedEvent(null, false, null));
}
