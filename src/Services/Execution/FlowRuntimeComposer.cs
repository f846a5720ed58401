/*
 * Builds the flow execution runtime from injected services and returns its main parts as a
 * FlowRuntimeGraph. Compose creates the node factory, safety guard, debug gate and the executors,
 * then links executors that refer to each other through Attach calls made after construction. Each
 * call produces new runtime objects that share the same injected services, including the run
 * lifetime whose state the debug gate reads.
 */
using System;
using Prism.Events;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Debugging;
using BRAVANIA.Flow.Events;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Flow.Services.Execution;

/// <summary>
/// 플로우 런타임 구성 요소들을 생성하고 조립합니다.
/// </summary>
[Singleton<FlowRuntimeComposer>]
internal sealed class FlowRuntimeComposer
{
    private readonly ILogService _logger;
    private readonly IEventAggregator _eventBus;
    private readonly IFlowNodeRegistry _nodeRegistry;
    private readonly INodeMetadataCatalog _metadataCatalog;
    private readonly ISafetySystem _safetyService;
    private readonly IEquipmentSystem _equipmentService;
    private readonly FlowRunLifetime _lifetime;
    private readonly IFlowProjectHost _projectHost;
    private readonly IVariableEditor _variableEditor;
    private readonly FlowBarrierManager _barrierManager;
    private readonly IFlowEventService _events;
    /// <summary>
    /// Kept lazy and passed on as is, so the debugger instance is not created while the graph is
    /// composed.
    /// </summary>
    private readonly Lazy<IFlowDebugger> _debugger;

    /// <summary>
    /// Every dependency is required; a null argument throws ArgumentNullException with that
    /// parameter's name, so Compose uses the fields without null checks.
    /// </summary>
    public FlowRuntimeComposer(
        ILogService logger,
        IEventAggregator eventBus,
        IFlowNodeRegistry nodeRegistry,
        INodeMetadataCatalog metadataCatalog,
        ISafetySystem safetyService,
        IEquipmentSystem equipmentService,
        FlowRunLifetime lifetime,
        IFlowProjectHost projectHost,
        IVariableEditor variableEditor,
        FlowBarrierManager barrierManager,
        IFlowEventService events,
        Lazy<IFlowDebugger> debugger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _nodeRegistry = nodeRegistry ?? throw new ArgumentNullException(nameof(nodeRegistry));
        _metadataCatalog = metadataCatalog ?? throw new ArgumentNullException(nameof(metadataCatalog));
        _safetyService = safetyService ?? throw new ArgumentNullException(nameof(safetyService));
        _equipmentService = equipmentService ?? throw new ArgumentNullException(nameof(equipmentService));
        _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
        _projectHost = projectHost ?? throw new ArgumentNullException(nameof(projectHost));
        _variableEditor = variableEditor ?? throw new ArgumentNullException(nameof(variableEditor));
        _barrierManager = barrierManager ?? throw new ArgumentNullException(nameof(barrierManager));
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _debugger = debugger ?? throw new ArgumentNullException(nameof(debugger));
    }

    /// <summary>
    /// Construction order follows the constructor arguments. The loop, parallel and sub-flow
    /// executors exist before the branch executor and coordinator they call back into, so those
    /// back-references are supplied later through Attach.
    /// </summary>
    public FlowRuntimeGraph Compose()
    {
        var nodeFactory = new FlowNodeFactory(_nodeRegistry, _metadataCatalog, _logger);
        var safetyGuard = new FlowSafetyGuard(
            _safetyService, _metadataCatalog, new FlowNodeSafetyCtxFactory(), _logger, _equipmentService);
        // The state is read through a lambda, so the gate sees the lifetime's current state at
        // each call rather than the value when the graph was composed.
        var debugGate = new FlowDebugGate(() => _lifetime.State, _debugger);

        // Each callback looks up the Prism event on the bus and publishes a new event that wraps
        // the callback argument.
        var nodeExecutor = new FlowNodeExecutor(safetyGuard, debugGate, _logger,
            nodeExecuting: args => _eventBus.GetEvent<PubSubEvent<FlowNodeExecutingEvent>>().Publish(new FlowNodeExecutingEvent(args)),
            nodeExecuted: args => _eventBus.GetEvent<PubSubEvent<FlowNodeExecutedEvent>>().Publish(new FlowNodeExecutedEvent(args)),
            nodeFailed: detail => _eventBus.GetEvent<PubSubEvent<FlowNodeFailedEvent>>().Publish(new FlowNodeFailedEvent(detail)));

        var loopExecutor = new FlowLoopExecutor(_logger, nodeExecutor);
        var parallelExecutor = new FlowParallelExecutor(_logger);
        var subFlowExecutor = new FlowSubFlowExecutor(_logger,
            progress: args => _eventBus.GetEvent<PubSubEvent<FlowNodeProgressChangedEvent>>().Publish(new FlowNodeProgressChangedEvent(args)));
        var branchExecutor = new FlowBranchExecutor(_logger, nodeExecutor, debugGate, loopExecutor, parallelExecutor, subFlowExecutor,
            cycleRestart: args => _eventBus.GetEvent<PubSubEvent<FlowCycleRestartingEvent>>().Publish(new FlowCycleRestartingEvent(args)));
        // This closes the loop between executors: the branch executor needs the loop executor to
        // be built, so the loop executor only receives the branch executor's ExecuteUntilAsync
        // here.
        loopExecutor.Attach(branchExecutor.ExecuteUntilAsync);
        // A non-null stopBeforeNodeId runs the branch up to that node; null calls ExecuteAsync
        // with only the start node.
        parallelExecutor.Attach((session, startNodeId, stopBeforeNodeId) => stopBeforeNodeId is { } boundary
            ? branchExecutor.ExecuteUntilAsync(session, startNodeId, boundary)
            : branchExecutor.ExecuteAsync(session, startNodeId));

        var coordinator = new FlowRunCoordinator(branchExecutor, nodeFactory);
        // The coordinator needs the branch executor, which needs the sub-flow executor, so
        // sub-flows reach the coordinator only through this callback.
        subFlowExecutor.Attach((project, flow, context, ct) =>
            coordinator.ExecuteFlowAsync(project, flow, context, ct));

        var projectRun = new FlowProjectRun(_logger, _eventBus, _variableEditor, coordinator);
        var batchRunner = new FlowBatchRunner(_projectHost, coordinator, projectRun, _barrierManager, _events, _lifetime);

        // Only these five objects are exposed; the guard, gate and the other executors stay
        // reachable only through them.
        return new FlowRuntimeGraph(nodeFactory, nodeExecutor, coordinator, projectRun, batchRunner);
    }
}
