/*
 * Asks the engine to fork by returning a parallel result that lists port names parsed from Ports.
 */
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Nodes.Flow;

/// <summary>并行节点：同时启动所列端口（为空时全部出线）的分支。</summary>
public sealed class ParallelNode() : FlowNodeBase("并行")
{
    public override string NodeType => "Parallel";

    /// <summary>逗号分隔的端口名。</summary>
    [NodeParameter("端口")]
    public string Ports { get; set; } = string.Empty;

    public override Task<FlowNodeResult> ExecuteAsync(FlowExecutionContext context, CancellationToken ct)
    {
        // For example, "A, B,,C " parses to A, B and C. An empty or all-blank list falls back to
        // the single port Out.
        var ports = Ports.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        return Task.FromResult(new FlowNodeResult
        {
            Success = true,
            IsParallel = true,
            ParallelPorts = ports.Count > 0 ? ports : ["Out"],
        });
    }
}
