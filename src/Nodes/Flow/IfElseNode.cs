/*
 * Routes on a boolean variable: Condition names a variable in the run context, and that variable's
 * value picks the True or False port.
 */
using System.Globalization;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;

namespace Plugin.Platform.Flow.Nodes.Flow;

/// <summary>条件分支：按变量的布尔值走 True 或 False 端口。</summary>
public sealed class IfElseNode() : FlowNodeBase("条件分支")
{
    public override string NodeType => "IfElse";

    /// <summary>作为条件的变量名。</summary>
    [NodeParameter("条件变量")]
    public string Condition { get; set; } = string.Empty;

    public override Task<FlowNodeResult> ExecuteAsync(FlowExecutionContext context, CancellationToken ct)
    {
        // The name is trimmed before lookup, and the context's lookup ignores case, so " Ready "
        // finds the variable ready.
        if (string.IsNullOrWhiteSpace(Condition) || !context.Variables.TryGetValue(Condition.Trim(), out var variable))
        {
            return Task.FromResult(FlowNodeResult.Fail("FLOW_CONDITION_INVALID", $"条件变量 '{Condition}' 不存在"));
        }

        // Convert.ToBoolean accepts bools, numbers where 0 is false and anything else true, and
        // the text "true" or "false". A null Value gives false, and other text such as "yes"
        // throws a FormatException.
        var value = Convert.ToBoolean(variable.Value, CultureInfo.InvariantCulture);
        return Task.FromResult(FlowNodeResult.Ok(value ? "True" : "False"));
    }
}
