using BRAVANIA.Equipment.Actions;
using BRAVANIA.Flow.Runtime;
using BRAVANIA.Plugin.SDK.Registration;

namespace BRAVANIA.Flow.Actions;

/// <summary>
/// 运行期设备动作编译器：按 <see cref="ActionInterfaceScanner"/> 扫描对象的 [Action] 方法。
/// </summary>
[Singleton<IEquipmentActionRuntimeCompiler>]
internal sealed class EquipmentActionRuntimeCompiler : IEquipmentActionRuntimeCompiler
{
    /// <inheritdoc />
    public IReadOnlyList<EquipmentAction> Compile(object instance, string owner, Type? actionContract = null)
        => ActionInterfaceScanner.Scan(instance, owner, actionContract);
}
