/*
 * Keeps one manual-reset signal and one optional payload per event name, so callers on any thread
 * can set, await and clear named events. Trigger and WaitAsync both create the signal on first
 * use, so a waiter may start before or after the trigger. Reset and ResetAll clear the signal and
 * payload and report the change to the publisher.
 */
using System.Collections.Concurrent;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Shared;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Flow.Services;

/// <summary>
/// <see cref="IFlowEventService"/>의 기본 구현.
/// 스레드 안전한 이벤트 핸들 저장소와 블로킹/비동기 대기를 제공합니다.
/// 상태 변경 시 <see cref="IFlowRuntimeStatePublisher"/>를 통해 이벤트 상태를 게시합니다.
/// </summary>
[Singleton<IFlowEventService>]
public sealed class FlowEventService(IFlowRuntimeStatePublisher publisher) : IFlowEventService, IDisposable
{
    private readonly IFlowRuntimeStatePublisher _publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
    private readonly ConcurrentDictionary<string, ManualResetEventSlim> _events = new();
    private readonly ConcurrentDictionary<string, object?> _eventData = new();

    /// <inheritdoc />
    public void Trigger(string eventName, object? data = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);

        // The payload is stored before Set so a released waiter can read it; a repeated Trigger
        // overwrites the earlier payload.
        _eventData[eventName] = data;
        var handle = _events.GetOrAdd(eventName, _ => new ManualResetEventSlim(false));
        handle.Set();
        _publisher.PublishEventState(eventName, true, data);
    }

    /// <inheritdoc />
    public async Task<(bool Triggered, object? Data)> WaitAsync(
        string eventName,
        int timeoutMs,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);
        ct.ThrowIfCancellationRequested();

        var handle = _events.GetOrAdd(eventName, _ => new ManualResetEventSlim(false));

        // The blocking wait runs on a pool thread; a timeout yields false, cancellation throws,
        // and a timeout of -1 waits without limit.
        var triggered = await Task.Run(() => handle.Wait(timeoutMs, ct), ct).ConfigureAwait(false);

        if (!triggered)
        {
            return (false, null);
        }

        // A Reset between wake-up and this read returns Triggered true with null data.
        _eventData.TryGetValue(eventName, out var data);
        return (true, data);
    }

    /// <inheritdoc />
    public void Reset(string eventName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);

        if (_events.TryGetValue(eventName, out var handle))
        {
            handle.Reset();
        }

        _eventData.TryRemove(eventName, out _);
        _publisher.PublishEventState(eventName, false, null);
    }

    /// <inheritdoc />
    public void ResetAll()
    {
        // Handles stay in the dictionary, so current waiters keep waiting on the same objects.
        foreach (var handle in _events.Values)
        {
            handle.Reset();
        }

        _eventData.Clear();
        _publisher.ClearEvents();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        foreach (var handle in _events.Values)
        {
            handle.Dispose();
        }

        _events.Clear();
        _eventData.Clear();
    }
}
