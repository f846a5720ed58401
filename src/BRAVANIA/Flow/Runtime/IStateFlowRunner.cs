/*
 * Declares the entry points that run the current project's flows: a software-startup run, whose
 * failure locks the runner into maintenance, and runs of single flows. It also declares a compiler
 * that turns an object's [Action] methods into equipment actions.
 */
using BRAVANIA.Equipment.Actions;
using BRAVANIA.Flow.Models;

namespace BRAVANIA.Flow.Runtime;

/// <summary>软件启动流程的启动请求。</summary>
public sealed record SoftwareStartupStartContext(DateTimeOffset RequestedAt, string Source);

/// <summary>运行当前工程的流程。</summary>
public interface IStateFlowRunner
{
    /// <summary>启动流程失败后为 true，此时拒绝运行其他流程。</summary>
    bool IsMaintenanceLocked { get; }

    Task<FlowResult> RunSoftwareStartupAsync(SoftwareStartupStartContext context, CancellationToken ct);

    Task<FlowResult> RunFlowAsync(FlowDef flow, CancellationToken ct);
}

/// <summary>把对象的 [Action] 方法编译为设备动作。</summary>
public interface IEquipmentActionRuntimeCompiler
{
    IReadOnlyList<EquipmentAction> Compile(object instance, string owner, Type? actionContract = null);
}
