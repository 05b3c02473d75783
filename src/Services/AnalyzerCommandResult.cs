namespace MelriVel.Services;

/// <summary>
/// Typed outcome of an analyzer control-plane command.
/// </summary>
public sealed class AnalyzerCommandResult<T>
{
    public AnalyzerCommandOutcome Outcome { get; init; }

    public T? Payload { get; init; }

    public string Code { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    /// <summary>The id this command was reconciled against, as assigned or echoed.</summary>
    public string CommandId { get; init; } = string.Empty;

    /// <summary>When <see cref="Outcome"/> is <see cref="AnalyzerCommandOutcome.Conflict"/>, the command that won.</summary>
    public string CurrentCommand { get; init; } = string.Empty;

    /// <summary>Suggested wait before the caller retries a busy conflict.</summary>
    public int RetryAfterMs { get; init; }

    /// <summary>
    /// A success leaves Code and Message empty.
    /// </summary>
    public static AnalyzerCommandResult<T> Success(T payload, string commandId)
    {
        return new AnalyzerCommandResult<T>
        {
            Outcome = AnalyzerCommandOutcome.Success,
            Payload = payload,
            CommandId = commandId,
        };
    }

    /// <summary>
    /// A busy conflict that may be retried: fixed code LIFECYCLE_BUSY with a 1000 ms retry hint.
    /// </summary>
    public static AnalyzerCommandResult<T> Conflict(string currentCommand, string message)
    {
        return new AnalyzerCommandResult<T>
        {
            Outcome = AnalyzerCommandOutcome.Conflict,
            Code = "LIFECYCLE_BUSY",
            Message = message,
            CurrentCommand = currentCommand,
            RetryAfterMs = 1_000,
        };
    }

    /// <summary>
    /// Has the same Outcome as Conflict but leaves RetryAfterMs at 0, so callers tell the two apart
    /// by Code and retry hint.
    /// </summary>
    public static AnalyzerCommandResult<T> PermanentConflict(string code, string message, string currentCommand = "")
    {
        return new AnalyzerCommandResult<T>
        {
            Outcome = AnalyzerCommandOutcome.Conflict,
            Code = code,
            Message = message,
            CurrentCommand = currentCommand,
        };
    }

    public static AnalyzerCommandResult<T> ValidationError(string message, string commandId, string code = "LIFECYCLE_VALIDATION")
    {
        return new AnalyzerCommandResult<T>
        {
            Outcome = AnalyzerCommandOutcome.ValidationError,
            Code = code,
            Message = message,
            CommandId = commandId,
        };
    }

    /// <summary>
    /// The command was canceled before it reached a terminal state.
    /// </summary>
    public static AnalyzerCommandResult<T> Canceled(string commandId = "")
    {
        // A cancel is reported with the ValidationError outcome and is recognizable only by its
        // LIFECYCLE_CANCELED code.
        return new AnalyzerCommandResult<T>
        {
            Outcome = AnalyzerCommandOutcome.ValidationError,
            Code = "LIFECYCLE_CANCELED",
            Message = "The lifecycle command was canceled.",
            CommandId = commandId,
        };
    }

    /// <summary>
    /// The analyzer is still starting and cannot take commands yet.
    /// </summary>
    public static AnalyzerCommandResult<T> ServiceUnavailable()
    {
        // Carries no CommandId because no command was accepted.
        return new AnalyzerCommandResult<T>
        {
            Outcome = AnalyzerCommandOutcome.ServiceUnavailable,
            Code = "ANALYZER_STARTING",
            Message = "Just getting started, try again.",
        };
    }
}

/// <summary>
/// Success is the first member and therefore the default value, so a result whose Outcome was never
/// set reads as Success.
/// </summary>
public enum AnalyzerCommandOutcome
{
    Success,
    Conflict,
    ValidationError,
    ServiceUnavailable,
}
