/*
 * Copies the stored parameter text from a node's data onto that node's [NodeParameter] properties.
 * The metadata catalog supplies the properties, and each property type's TypeDescriptor converter
 * parses the text.
 */
using System.ComponentModel;
using System.Globalization;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;

namespace BRAVANIA.Flow.Serialization;

/// <summary>
/// 把节点数据中的参数文本绑定到节点的 [NodeParameter] 属性。
/// </summary>
public static class NodeParameterBinder
{
    /// <summary>
    /// 每个在 <see cref="FlowNodeData.Parameters"/> 中有值（名称忽略大小写）的参数属性，经其类型转换器
    /// （不变区域性）赋值；无法转换的值抛出带节点与参数名的异常。
    /// </summary>
    public static void LoadFromData(IFlowNode node, FlowNodeData data, INodeMetadataCatalog catalog)
    {
        var metadata = catalog.Find(node.GetType());
        // A node class with no catalog entry, because it has no parameters or was never scanned,
        // is left unchanged.
        if (metadata is null)
        {
            return;
        }

        foreach (var property in metadata.Parameters)
        {
            // Uses a linear search so that the match ignores case whatever comparer the stored
            // dictionary has. If the dictionary holds keys that differ only in case, the first one
            // in enumeration order is used.
            var entry = data.Parameters.FirstOrDefault(pair =>
                string.Equals(pair.Key, property.Name, StringComparison.OrdinalIgnoreCase));
            // A missing key gives a default pair whose Key is null. The property then keeps its
            // current value; for example, BarrierNode.Parties stays 2.
            if (entry.Key is null)
            {
                continue;
            }

            object? value;
            try
            {
                // Invariant culture, so "0.5" parses the same way on any machine. Text such as
                // "abc" for an Int32 property throws and is rewrapped below.
                value = TypeDescriptor.GetConverter(property.PropertyType)
                    .ConvertFromString(null, CultureInfo.InvariantCulture, entry.Value);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"节点 {node.Name} 的参数 {property.Name} 值 '{entry.Value}' 无法转换为 {property.PropertyType.Name}", ex);
            }

            // Assigned only after conversion succeeds. A failed conversion therefore leaves
            // earlier properties already set and this property unchanged.
            property.SetValue(node, value);
        }
    }
}
