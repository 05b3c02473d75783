/*
 * Runs lifecycle commands one at a time against one shared Analyzer. The two public methods each
 * wrap an analyzer call as a delegate that returns an error string. RunAsync runs that delegate
 * under a one-permit gate, publishes its record as Current and wires the analyzer's commit and
 * progress hooks to that record. It then maps the outcome to a record state and a command result,
 * and unhooks before releasing the gate.
 */
using MelriVel.ViewModels;

namespace MelriVel.Services;

/// <summary>What a finished lifecycle command answers.</summary>
public sealed record LifecycleCommandPayload(string CommandId, string Kind, string State, string TradingMode);

/// <summary>
/// Runs the analyzer's lifecycle commands (backtest start, session stop) one at a time. A command
/// arriving while another runs is refused as busy; an analyzer error "CODE|message" becomes a
/// validation error with that code.
/// </summary>
public sealed class SessionCoordinator(Analyzer analyzer)
{
    /// <summary>
    /// Taken without waiting, and released last in RunAsync's finally, after the analyzer hooks
    /// have been cleared.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Volatile for readers on other threads; it is never cleared, so after a command ends it still
    /// holds the finished record.
    /// </summary>
    private volatile LifecycleCommandRecord? current;

    /// <summary>The running command, or the last one.</summary>
    public LifecycleCommandRecord? Current => current;

    public Task<AnalyzerCommandResult<LifecycleCommandPayload>> StartBacktestAsync(
        BacktestStartViewModel request, CancellationToken ct, string commandId) =>
        RunAsync("StartBacktest", "Backtesting", commandId, ct, token => analyzer.StartBacktest(request, token));

    /// <summary>
    /// A false from the analyzer becomes the pending-orders code plus a message, which RunAsync
    /// splits into code and text; a true becomes an empty string, which means success.
    /// </summary>
    public Task<AnalyzerCommandResult<LifecycleCommandPayload>> StopSessionAsync(
        bool stopAndKill, CancellationToken ct, string commandId) =>
        RunAsync(stopAndKill ? "StopAndKill" : "Stop", "Stopped", commandId, ct, async token =>
            await analyzer.StopSession(stopAndKill, token)
                ? string.Empty
                : Analyzer.LIVE_ORDERS_PENDING_CODE + "Live-fill effects are still pending; the session stays active. Retry the stop.");

    private async Task<AnalyzerCommandResult<LifecycleCommandPayload>> RunAsync(
        string kind, string mode, string commandId, CancellationToken ct, Func<CancellationToken, Task<string>> command)
    {
        // Example: " abc " becomes "abc", while a null or blank id gets a new GUID written as 32
        // hex digits.
        commandId = string.IsNullOrWhiteSpace(commandId) ? Guid.NewGuid().ToString("N") : commandId.Trim();
        // Zero timeout and no token, so a busy gate gets an immediate conflict naming the current
        // command instead of waiting.
        if (!await gate.WaitAsync(0, CancellationToken.None))
            return AnalyzerCommandResult<LifecycleCommandPayload>.Conflict(current?.CommandId ?? string.Empty,
                $"Another lifecycle command ({current?.Kind}) is running.");
        var record = new LifecycleCommandRecord { CommandId = commandId, Kind = kind, RequestedMode = mode, State = LifecycleCommandState.Running };
        current = record;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, record.Cancellation.Token);
        analyzer.LifecycleCommitBoundaryReached = () => record.State = LifecycleCommandState.Committing;
        analyzer.SymbolRetrievalProgressReported = p => record.Progress = p;
        try
        {
            var error = await command(linked.Token);
            record.UpdatedUtc = DateTime.UtcNow;
            if (string.IsNullOrEmpty(error))
            {
                record.State = LifecycleCommandState.Committed;
                return AnalyzerCommandResult<LifecycleCommandPayload>.Success(
                    new LifecycleCommandPayload(commandId, kind, record.State.ToString(), mode), commandId);
            }
            record.State = LifecycleCommandState.Failed;
            // When no code can be parsed, the whole error text becomes the public message and the
            // result carries no code.
            var hasCode = Analyzer.TryParseBacktestError(error, out var code, out var message);
            record.ResultCode = hasCode ? code : string.Empty;
            record.PublicMessage = hasCode ? message : error;
            return hasCode
                ? AnalyzerCommandResult<LifecycleCommandPayload>.ValidationError(message, commandId, code)
                : AnalyzerCommandResult<LifecycleCommandPayload>.ValidationError(error, commandId);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested && !record.HasPassedCommitBoundary)
        {
            // Only cancellation through the linked token before the commit boundary ends up here;
            // later cancellation and any other exception mark the record failed and rethrow.
            record.State = LifecycleCommandState.CanceledBeforeCommit;
            return AnalyzerCommandResult<LifecycleCommandPayload>.Canceled(commandId);
        }
        catch
        {
            record.State = LifecycleCommandState.Failed;
            throw;
        }
        finally
        {
            analyzer.LifecycleCommitBoundaryReached = null!;
            analyzer.SymbolRetrievalProgressReported = null!;
            record.UpdatedUtc = DateTime.UtcNow;
            gate.Release();
        }
    }
}
