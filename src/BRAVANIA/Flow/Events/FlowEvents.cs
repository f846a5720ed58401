using BRAVANIA.Flow.Models;

namespace BRAVANIA.Flow.Events;

/// <summary>节点即将执行。</summary>
public sealed record FlowNodeExecutingEvent(FlowNodeEventArgs Args);

/// <summary>节点已执行。</summary>
public sealed record FlowNodeExecutedEvent(FlowNodeEventArgs Args);

/// <summary>节点执行失败。</summary>
public sealed record FlowNodeFailedEvent(FlowNodeFailureDetail Detail);

/// <summary>节点报告进度。</summary>
public sealed record FlowNodeProgressChangedEvent(FlowNodeProgressEventArgs Args);

/// <summary>流程自动重新运行。</summary>
public sealed record FlowCycleRestartingEvent(FlowCycleRestartEventArgs Args);

/// <summary>流程事件状态变化；EventName 为 null 表示全部事件已清除。</summary>
public sealed record FlowEventStateChangedEvent(string? EventName, bool IsSet, object? Data);
