/*
 * Runs the flow named by a SubFlow node as a nested run that shares the caller's execution
 * context, so the child reads and writes the same context the parent uses. The run goes through a
 * delegate supplied later by Attach, and until then every call fails with a result instead of
 * running. Progress is reported before and after the child run through the optional callback.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using Plugin.Platform.Flow.Nodes.Flow;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// SubFlow 节点执行器：按名称找到工程中的流程，以同一上下文运行。
/// </summary>
internal sealed class FlowSubFlowExecutor
{
    private readonly ILogService _logger;
    private readonly Action<FlowNodeProgressEventArgs>? _progress;
    private Func<FlowProject, FlowDef, FlowExecutionContext, CancellationToken, Task<FlowResult>>? _executeFlow;

    public FlowSubFlowExecutor(ILogService logger, Action<FlowNodeProgressEventArgs>? progress)
    {
        _logger = logger;
        _progress = progress;
    }

    /// <summary>后续绑定流程执行委托（打破构造函数循环依赖）</summary>
    public void Attach(Func<FlowProject, FlowDef, FlowExecutionContext, CancellationToken, Task<FlowResult>> executeFlow)
    {
        _executeFlow = executeFlow ?? throw new ArgumentNullException(nameof(executeFlow));
    }

    public async Task<FlowResult> ExecuteAsync(FlowProject project, IFlowNode node, FlowExecutionContext context, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A node that is not a SubFlowNode, or that has a blank name, finds no flow and takes the
        // not-found path; names match without case and the first match wins.
        var flowName = (node as SubFlowNode)?.FlowName;
        var subFlow = string.IsNullOrWhiteSpace(flowName)
            ? null
            : project.AllFlows.FirstOrDefault(flow => string.Equals(flow.Name, flowName, StringComparison.OrdinalIgnoreCase));
        if (subFlow is null)
        {
            var message = $"子流程 '{flowName}' 不存在";
            _logger.Error($"{FlowContextFormatter.Format(flowName, project)} {message}");
            return FlowResult.Fail(message);
        }

        if (_executeFlow is null)
        {
            return FlowResult.Fail("子流程未执行：流程执行入口还未接上。");
        }

        Report(subFlow, node, "子流程开始");
        // Exceptions and cancellation from the child run propagate unchanged, and only a returned
        // result gets the closing report.
        var result = await _executeFlow(project, subFlow, context, ct).ConfigureAwait(false);
        Report(subFlow, node, result.Success ? "子流程完成" : "子流程失败: " + result.Message);
        return result;
    }

    private void Report(FlowDef subFlow, IFlowNode node, string message)
        => _progress?.Invoke(new FlowNodeProgressEventArgs { FlowName = subFlow.Name, NodeName = node.Name, Message = message });
}
