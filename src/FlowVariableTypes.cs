/*
 * Registers the flow definition class and the flow variable class with the variable type registry,
 * under the names Flow/Flow and Flow/Variable.
 */
using BRAVANIA.Flow.Models;
using BRAVANIA.Variable.Abstractions;

namespace Plugin.Platform.Flow;

/// <summary>
/// 流程相关的变量类型。
/// </summary>
internal static class FlowVariableTypes
{
    public static void RegisterAll(IVariableTypeRegistry registry)
    {
        registry.Register("Flow/Flow", typeof(FlowDef));
        registry.Register("Flow/Variable", typeof(FlowVariable));
    }
}
