/*
 * Sets up the flow engine inside the host runtime. InitializeAsync registers variable types, the
 * "Flow/" editor prefix, the twelve core nodes, auto-discovered nodes and their parameter
 * metadata. StartAsync subscribes to project changes and starts the trigger service.
 * OnApplicationReadyAsync loads or applies the active project and runs the software startup flow.
 * StopAsync undoes StartAsync, and in between every project change clears flow events and
 * barriers.
 */
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Variable.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Flow.Services;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Flow.Runtime;
using BRAVANIA.Flow.Abstractions.Metadata;

namespace Plugin.Platform.Flow;

/// <summary>
/// Flow 平台能力的统一运行期参与者。
/// 负责变量类型、编辑器、流程节点和项目运行时注册。
/// </summary>
internal sealed class FlowRuntimeParticipant : IBravaniaRuntimeParticipant
{
    private readonly IVariableTypeRegistry _typeRegistry;
    private readonly IVariableEditor _variableEditor;
    private readonly IFlowEventService _events;
    private readonly FlowBarrierManager _barrierManager;
    private readonly IFlowProjectHost _projectHost;
    private readonly IFlowNodeRegistry _registry;
    private readonly INodeMetadataCatalog _metadataCatalog;
    private readonly IEquipmentActionRuntimeCompiler _runtimeCompiler;
    private readonly FlowTriggerService _triggerService;
    private readonly FlowProjectReadyBootstrap _readyBootstrap;
    private readonly IStateFlowRunner _runner;
    private readonly ILogService _logger;

    public FlowRuntimeParticipant(
        IVariableTypeRegistry typeRegistry,
        IVariableEditor variableEditor,
        IFlowEventService events,
        FlowBarrierManager barrierManager,
        IFlowProjectHost projectHost,
        IFlowNodeRegistry registry,
        INodeMetadataCatalog metadataCatalog,
        IEquipmentActionRuntimeCompiler runtimeCompiler,
        FlowTriggerService triggerService,
        FlowProjectReadyBootstrap readyBootstrap,
        IStateFlowRunner runner,
        ILogService logger)
    {
        _typeRegistry = typeRegistry;
        _variableEditor = variableEditor;
        _events = events;
        _barrierManager = barrierManager;
        _projectHost = projectHost;
        _registry = registry;
        _metadataCatalog = metadataCatalog;
        _runtimeCompiler = runtimeCompiler;
        _triggerService = triggerService;
        _readyBootstrap = readyBootstrap;
        _runner = runner;
        _logger = logger;
        // The id is also the owner passed to the variable editor in InitializeAsync, and
        // dependencies are named by the other participants' ids.
        Descriptor = new RuntimeParticipantDescriptor(
            id: "Plugin.Platform.Flow",
            displayName: "流程引擎",
            criticality: RuntimeCriticality.Required,
            dependsOn: new[]
            {
                "Plugin.Platform.Variable",
                "Plugin.Platform.Safety",
                "Plugin.Platform.Equipment",
            });
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    public Task InitializeAsync(CancellationToken ct)
    {
        FlowVariableTypes.RegisterAll(_typeRegistry);
        // Variables whose names start with "Flow/" are bound to this participant's id, so the
        // prefix stays tied to the descriptor built in the constructor.
        _variableEditor.RegisterPrefix("Flow/", Descriptor.Id);

        _registry.RegisterNode<Nodes.Flow.StartNode>();
        _registry.RegisterNode<Nodes.Flow.EndNode>();
        _registry.RegisterNode<Nodes.Flow.IfElseNode>();
        _registry.RegisterNode<Nodes.Flow.DelayNode>();
        _registry.RegisterNode<Nodes.Flow.LoopNode>();
        _registry.RegisterNode<Nodes.Flow.BreakNode>();
        _registry.RegisterNode<Nodes.Flow.ParallelNode>();
        _registry.RegisterNode<Nodes.Flow.JoinNode>();
        _registry.RegisterNode<Nodes.Flow.SubFlowNode>();
        _registry.RegisterNode<Nodes.Flow.BarrierNode>();
        _registry.RegisterNode<Nodes.Flow.RandomResultNode>();
        _registry.RegisterNode<Nodes.Flow.SafetyCheckNode>();
        // The count in this message is a literal matching the twelve RegisterNode calls above, not
        // a value read from the registry.
        _logger.Info("已注册 12 个核心流程控制节点");

        // Discovery runs after the manual registrations, so Registrations afterwards holds both
        // kinds; the returned count is only logged.
        var discovered = _registry.DiscoverNodes();
        // Metadata is scanned once per distinct assembly of all registered node types; for
        // example, twelve core nodes from one assembly plus two discovered nodes from another give
        // two assemblies to scan.
        var assemblies = _registry.Registrations
            .Select(registration => registration.ClrType.Assembly)
            .Distinct();
        _metadataCatalog.ScanAssemblies(assemblies);
        _logger.Info($"节点元数据扫描完成：{_metadataCatalog.All.Count} 个节点带参数描述");
        _logger.Info($"流程引擎初始化完成，共 {_registry.Registrations.Count} 个节点可用（自动发现 {discovered} 个）");

        _ = _runtimeCompiler;
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken ct)
    {
        // Cancellation is checked only here, before subscribing, so a cancelled token leaves no
        // handler attached and triggers not started.
        ct.ThrowIfCancellationRequested();
        _projectHost.ProjectChanged += OnProjectChanged;
        _triggerService.Start();
        _logger.Info("流程引擎已启动");
        return Task.CompletedTask;
    }

    public async Task OnApplicationReadyAsync(CancellationToken ct)
    {
        // A failed load throws, so no startup flow runs against a project that is not ready.
        var loaded = await _readyBootstrap.LoadOrApplyDefaultAsync(ct).ConfigureAwait(false);
        if (!loaded.Success)
            throw new InvalidOperationException("活动流程工程未就绪：" + loaded.Message);

        var startup = await _runner.RunSoftwareStartupAsync(
            new SoftwareStartupStartContext(DateTimeOffset.UtcNow, "Host.ApplicationReady"),
            ct).ConfigureAwait(false);
        // A failed startup flow is logged, using Error when present and Message otherwise, and the
        // method returns without throwing.
        if (!startup.Success)
        {
            _logger.Warn("软件启动流程失败，已进入维护锁定：" + (startup.Error ?? startup.Message));
            return;
        }

        // A missing project counts as zero resident flows; resident flows are only reported here,
        // never started.
        if ((_projectHost.CurrentProject?.GetFlowsByCategory(FlowCategory.Resident).Count ?? 0) > 0)
            _logger.Warn("工程包含常驻流程；当前单实例引擎不支持常驻流程与动作流程并行，本期未启动。");
    }

    public Task StopAsync(CancellationToken ct)
    {
        // Triggers stop before the handler is removed, the reverse of the order in StartAsync.
        _triggerService.Stop();
        _projectHost.ProjectChanged -= OnProjectChanged;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The new project is ignored; any change, including to null, clears all events and barriers so
    /// state from the previous project does not carry over.
    /// </summary>
    private void OnProjectChanged(FlowProject? _)
    {
        _events.ResetAll();
        _barrierManager.ClearAll();
    }
}
