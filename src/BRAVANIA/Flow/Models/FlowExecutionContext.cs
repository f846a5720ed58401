/*
 * Holds the state of one flow run: variables looked up by name ignoring case, the node that is
 * running now, and each node's latest result by node id. A fork made for a parallel branch shares
 * the same variable objects and result map but tracks its own current node. Branches can therefore
 * write results at the same time, which is why those results live in a concurrent dictionary.
 */
using System.Collections.Concurrent;

namespace BRAVANIA.Flow.Models;

/// <summary>
/// 一次流程运行的上下文：按名称（忽略大小写）访问的变量、当前节点与各节点结果。
/// </summary>
public sealed class FlowExecutionContext
{
    private readonly ConcurrentDictionary<Guid, FlowNodeResult> _nodeResults;

    public FlowExecutionContext(IEnumerable<FlowVariable> variables)
    {
        // Because the lookup ignores case, "Ready" and "ready" name one variable, and the later of
        // the two replaces the earlier.
        var byName = new Dictionary<string, FlowVariable>(StringComparer.OrdinalIgnoreCase);
        foreach (var variable in variables)
        {
            // A later variable of the same name replaces an earlier one, so flow locals win over globals.
            byName[variable.Name] = variable;
        }

        Variables = byName;
        _nodeResults = new ConcurrentDictionary<Guid, FlowNodeResult>();
    }

    private FlowExecutionContext(IReadOnlyDictionary<string, FlowVariable> variables, ConcurrentDictionary<Guid, FlowNodeResult> nodeResults)
    {
        // The parent's dictionaries are shared by reference here, not copied, so a variable value
        // written in one branch is seen by every other branch.
        Variables = variables;
        _nodeResults = nodeResults;
    }

    public IReadOnlyDictionary<string, FlowVariable> Variables { get; }

    public Guid? CurrentNodeId { get; set; }

    public string? CurrentNodeName { get; set; }

    public IReadOnlyDictionary<Guid, FlowNodeResult> NodeResults => _nodeResults;

    /// <summary>
    /// Overwrites any earlier result for the same node, so a node that runs several times in a loop
    /// keeps only its latest result.
    /// </summary>
    public void RecordNodeResult(Guid nodeId, FlowNodeResult result) => _nodeResults[nodeId] = result;

    /// <summary>变量名到当前值的快照。</summary>
    public IReadOnlyDictionary<string, object?> CreateVariablesSnapshot()
        => Variables.ToDictionary(pair => pair.Key, pair => pair.Value.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>并行分支用：共享变量与节点结果，自有当前节点。</summary>
    public FlowExecutionContext ForkForParallelBranch() => new(Variables, _nodeResults);
}
