/*
 * Runs one flow of a project and keeps the flow's RuntimeStatus in step with the outcome. It
 * builds a FlowExecutionContext from global, station and flow-local variables and hands it to
 * FlowRunCoordinator. Success maps to Completed, a failed result or exception to Failed, and
 * cancellation back to Idle.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Variable.Abstractions;
using Prism.Events;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// 运行工程中的一个流程：建立变量上下文并维护流程的 <see cref="FlowDef.RuntimeStatus"/>。
/// </summary>
internal sealed class FlowProjectRun
{
    private readonly ILogService _logger;
    private readonly IEventAggregator _eventBus;
    private readonly IVariableEditor _variableEditor;
    private readonly FlowRunCoordinator _coordinator;

    public FlowProjectRun(
        ILogService logger,
        IEventAggregator eventBus,
        IVariableEditor variableEditor,
        FlowRunCoordinator coordinator)
    {
        _logger = logger;
        _eventBus = eventBus;
        _variableEditor = variableEditor;
        _coordinator = coordinator;
    }

    public async Task<FlowResult> RunAsync(FlowProject project, FlowDef flow, CancellationToken ct)
    {
        // Globals first, then the station's groups, then the flow's locals, so the nearer scope wins a
        // shared name.
        var stationVariables = project.FindStationByFlow(flow.Id)?.LocalVariables.SelectMany(group => group.Variables)
            ?? Enumerable.Empty<FlowVariable>();
        // A flow that no station owns adds no station variables; the context receives the three
        // sources in this concatenated order.
        var context = new FlowExecutionContext(project.AllGlobalVariables
            .Concat(stationVariables)
            .Concat(flow.LocalVariables.Values));

        flow.RuntimeStatus = FlowRuntimeStatus.Running;
        try
        {
            var result = await _coordinator.ExecuteFlowAsync(project, flow, context, ct).ConfigureAwait(false);
            flow.RuntimeStatus = result.Success ? FlowRuntimeStatus.Completed : FlowRuntimeStatus.Failed;
            return result;
        }
        catch (OperationCanceledException)
        {
            flow.RuntimeStatus = FlowRuntimeStatus.Idle;
            // Cancellation is rethrown rather than turned into a failed result, so callers still
            // see it as cancellation, and the flow is left Idle, not Failed.
            throw;
        }
        catch (Exception ex)
        {
            flow.RuntimeStatus = FlowRuntimeStatus.Failed;
            // The failure text includes context.CurrentNodeName as the context holds it at the
            // moment the exception escaped.
            var message = FlowContextFormatter.FormatFailure(flow, project, context.CurrentNodeName, ex.Message);
            _logger.Error($"{FlowContextFormatter.Format(flow, project)} 流程执行异常: {message}", ex);
            // Other exceptions end as a failed result instead of propagating.
            return FlowResult.Fail(message);
        }
    }
}
