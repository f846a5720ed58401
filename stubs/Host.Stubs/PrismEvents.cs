// Stand-in for Prism's event aggregator (Prism is not served by the package registry here):
// only the members the plug-in and the host call.
using System.Collections.Concurrent;

namespace Prism.Events;

/// <summary>Base of every event the aggregator holds.</summary>
public abstract class EventBase
{
}

/// <summary>An event carrying a payload to its subscribers.</summary>
public class PubSubEvent<TPayload> : EventBase
{
    private readonly List<Action<TPayload>> _subscribers = new();

    public void Subscribe(Action<TPayload> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (_subscribers)
        {
            _subscribers.Add(action);
        }
    }

    public void Publish(TPayload payload)
    {
        Action<TPayload>[] subscribers;
        lock (_subscribers)
        {
            subscribers = _subscribers.ToArray();
        }

        foreach (var subscriber in subscribers)
        {
            subscriber(payload);
        }
    }
}

/// <summary>Hands out one instance per event type.</summary>
public interface IEventAggregator
{
    TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
}

/// <summary>The event aggregator: one instance per event type.</summary>
public sealed class EventAggregator : IEventAggregator
{
    private readonly ConcurrentDictionary<Type, EventBase> _events = new();

    public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
        => (TEvent)_events.GetOrAdd(typeof(TEvent), _ => new TEvent());
}
