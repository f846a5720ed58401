namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// 单步执行状态：是否单步，以及下一步要执行的节点游标。
/// </summary>
internal sealed class FlowStepState
{
    public bool StepMode { get; set; }

    /// <summary>下一步执行的节点；为 null 时从开始节点起步。</summary>
    public Guid? CursorNodeId { get; set; }

    public string? FlowName { get; set; }
}
