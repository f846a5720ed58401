using System;
using System.Collections.Concurrent;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// 单次流程执行的 Join 节点到达计数与预期数快照。
/// </summary>
internal sealed class FlowJoinState
{
    /// <summary>Join 节点到达计数。Key=JoinNodeId, Value=当前到达数</summary>
    public ConcurrentDictionary<Guid, int> Counters { get; } = new();

    /// <summary>
    /// 每次执行独立持有的预期数映射，避免多个流程/工站并行执行时彼此覆盖。
    /// </summary>
    public ConcurrentDictionary<Guid, int> ExpectedCounts { get; } = new();
}
