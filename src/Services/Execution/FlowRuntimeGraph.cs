namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// <see cref="FlowRuntimeComposer"/> 组装出的运行期部件。
/// </summary>
internal sealed record FlowRuntimeGraph(
    FlowNodeFactory NodeFactory,
    FlowNodeExecutor NodeExecutor,
    FlowRunCoordinator Coordinator,
    FlowProjectRun ProjectRun,
    FlowBatchRunner BatchRunner);
