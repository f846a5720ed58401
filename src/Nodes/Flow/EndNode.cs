/*
 * Finishes a flow by returning a successful result. It sets IsRestart when AutoRestart is on,
 * otherwise IsFlowEnd, and leaves the engine to act on that flag.
 */
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Nodes.Flow;

/// <summary>结束节点：结束流程，或自动从开始节点重新运行。</summary>
public sealed class EndNode() : FlowNodeBase("结束")
{
    public override string NodeType => "End";

    [NodeParameter("自动重新运行")]
    public bool AutoRestart { get; set; }

    public override Task<FlowNodeResult> ExecuteAsync(FlowExecutionContext context, CancellationToken ct)
        => Task.FromResult(AutoRestart
            ? new FlowNodeResult { Success = true, IsRestart = true }
            : new FlowNodeResult { Success = true, IsFlowEnd = true });
}
