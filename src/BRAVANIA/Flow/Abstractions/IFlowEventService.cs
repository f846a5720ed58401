namespace BRAVANIA.Flow.Abstractions;

/// <summary>按名称触发与等待的流程事件。</summary>
public interface IFlowEventService
{
    /// <summary>置位事件并附带数据，唤醒其等待者。</summary>
    void Trigger(string eventName, object? data = null);

    /// <summary>等待事件置位；超时返回 false，取消时抛出。</summary>
    Task<(bool Triggered, object? Data)> WaitAsync(string eventName, int timeoutMs, CancellationToken ct);

    /// <summary>复位一个事件并清除其数据。</summary>
    void Reset(string eventName);

    /// <summary>复位全部事件。</summary>
    void ResetAll();
}
