/*
 * Carries the data published around node execution: payloads before and after a node runs, with an
 * optional result, elapsed time and variable snapshot; a failure record with its reason code,
 * timestamp and exception; a restart notice that names the start node; and progress messages. All
 * the properties are init-only, so they are set once when each instance is built.
 */
namespace BRAVANIA.Flow.Models;

/// <summary>节点执行前后的事件数据。</summary>
public sealed class FlowNodeEventArgs
{
    public string FlowName { get; init; } = string.Empty;

    public Guid NodeId { get; init; }

    public string NodeName { get; init; } = string.Empty;

    public string NodeType { get; init; } = string.Empty;

    public FlowNodeResult? Result { get; init; }

    /// <summary>
    /// Whole milliseconds as a long, unlike FlowNodeResult.ElapsedMs, which is a double.
    /// </summary>
    public long ElapsedMs { get; init; }

    public IReadOnlyDictionary<string, object?>? Variables { get; init; }
}

/// <summary>节点失败的归因信息。</summary>
public sealed class FlowNodeFailureDetail
{
    public string FlowName { get; init; } = string.Empty;

    public Guid NodeId { get; init; }

    public string NodeName { get; init; } = string.Empty;

    public string NodeType { get; init; } = string.Empty;

    public DateTime TimestampUtc { get; init; }

    public string? ReasonCode { get; init; }

    public string Message { get; init; } = string.Empty;

    public Exception? Exception { get; init; }
}

/// <summary>流程自动重新运行时的事件数据。</summary>
public sealed class FlowCycleRestartEventArgs
{
    public Guid FlowId { get; init; }

    public string FlowName { get; init; } = string.Empty;

    public Guid StartNodeId { get; init; }
}

/// <summary>节点进度的事件数据。</summary>
public sealed class FlowNodeProgressEventArgs
{
    public string FlowName { get; init; } = string.Empty;

    public string NodeName { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
}
