/*
 * Defines the results returned by a whole flow run and by a single node. A node result both
 * reports success and steers execution. NextPortName picks the outgoing port, and the flags ask to
 * end the flow, restart it, break out of a loop, continue a loop, or fork into the ports listed in
 * ParallelPorts.
 */
namespace BRAVANIA.Flow.Models;

/// <summary>一次流程运行的结果。</summary>
public sealed class FlowResult
{
    public bool Success { get; init; }

    public string? Message { get; init; }

    public string? Error { get; init; }

    public static FlowResult Ok(string? message = null) => new() { Success = true, Message = message };

    /// <summary>
    /// Also copies the error into Message, so a caller that reads only Message still sees why the
    /// run failed.
    /// </summary>
    public static FlowResult Fail(string error) => new() { Success = false, Error = error, Message = error };
}

/// <summary>单个节点的执行结果及其路由指示。</summary>
public sealed class FlowNodeResult
{
    public bool Success { get; init; }

    public string? NextPortName { get; init; }

    public string? ReasonCode { get; init; }

    public string? ErrorMessage { get; init; }

    public Exception? Exception { get; init; }

    /// <summary>
    /// The only member with a public setter, so the elapsed time can be written after the result
    /// has been built.
    /// </summary>
    public double ElapsedMs { get; set; }

    public bool IsFlowEnd { get; init; }

    public bool IsRestart { get; init; }

    public bool IsLoopBreak { get; init; }

    public bool IsLoopContinue { get; init; }

    public bool IsParallel { get; init; }

    /// <summary>
    /// Filled by ParallelNode, which falls back to a single port named Out when none are listed.
    /// </summary>
    public List<string>? ParallelPorts { get; init; }

    public static FlowNodeResult Ok(string? nextPortName = null) => new() { Success = true, NextPortName = nextPortName };

    public static FlowNodeResult Fail(string reasonCode, string message, Exception? exception = null)
        => new() { Success = false, ReasonCode = reasonCode, ErrorMessage = message, Exception = exception };
}
