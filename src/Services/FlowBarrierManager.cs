/*
 * Each barrier name holds the list of arrivals still waiting. The arrival that brings the count to
 * parties removes the list and completes every waiter, so the next arrival under that name starts
 * a new round. All list changes happen under one lock, while the waiting happens outside it with a
 * timeout and cancellation.
 */
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Flow.Services;

/// <summary>
/// 命名屏障：参与方到齐后一起放行，屏障随即重新开始。
/// </summary>
[Singleton<FlowBarrierManager>]
public sealed class FlowBarrierManager
{
    private readonly object _gate = new();
    /// <summary>
    /// Names compare without case, so "Load" and "load" share one barrier.
    /// </summary>
    private readonly Dictionary<string, List<TaskCompletionSource<bool>>> _arrivals = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>到齐时为 true；超时（本次到达撤回）或 <see cref="ClearAll"/> 时为 false；取消时抛出。</summary>
    public async Task<bool> SignalAndWaitAsync(string barrierName, int parties, int timeoutMs, CancellationToken ct)
    {
        // Continuations run asynchronously so that completing waiters inside the lock does not run
        // their code on this thread while the lock is held.
        var arrival = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            if (!_arrivals.TryGetValue(barrierName, out var waiting))
            {
                _arrivals[barrierName] = waiting = new List<TaskCompletionSource<bool>>();
            }

            waiting.Add(arrival);
            // Example: with parties 3, the third arrival sees Count 3 and releases all three; with
            // parties 0 or 1, the caller is released at once.
            if (waiting.Count >= parties)
            {
                _arrivals.Remove(barrierName);
                foreach (var waiter in waiting)
                {
                    waiter.TrySetResult(true);
                }
            }
        }

        try
        {
            // A timeoutMs of -1 waits without limit; any other negative value makes WaitAsync
            // throw ArgumentOutOfRangeException, which the catch below does not take.
            return await arrival.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            lock (_gate)
            {
                // Released while timing out: the barrier was met after all.
                if (arrival.Task.IsCompleted)
                {
                    return arrival.Task.Result;
                }

                // The withdrawn arrival no longer counts toward parties, so a later party still
                // needs the full number to arrive.
                if (_arrivals.TryGetValue(barrierName, out var waiting))
                {
                    waiting.Remove(arrival);
                }
            }

            if (ex is OperationCanceledException)
            {
                throw;
            }

            return false;
        }
    }

    /// <summary>释放全部等待者（结果为 false）并清空所有屏障。</summary>
    public void ClearAll()
    {
        lock (_gate)
        {
            foreach (var waiter in _arrivals.Values.SelectMany(waiting => waiting))
            {
                waiter.TrySetResult(false);
            }

            _arrivals.Clear();
        }
    }
}
