/*
 * Backtests a 10/30 simple-moving-average crossover strategy on a candle list using paper funds,
 * writes every per-candle decision to a SQLite audit store, and returns a summary.
 * RunSimulationWithAuditStore wraps RunSimulation in four steps: it rejects a session id already
 * in the store, writes a Pending run row, runs the simulation, and then finalizes that row as
 * Committed or as a failure before rethrowing. RunSimulation checks the config hash, the candles
 * and the lookback first. It then loops over the candles inside one transaction, bulk-inserts all
 * decisions, reads them back for verification and commits. Audit rows, run rows and both summaries
 * are linked only by the session id.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using MelriVel.Data;
using MelriVel.ViewModels;
using Microsoft.Data.Sqlite;

namespace MelriVel.Services;

/// <summary>
/// Simulation engine for testing trading signals against historical OHLCV data.
/// Runs SMA crossover detection over provided history, executes paper trades,
/// and persists full execution audit logs to a SQLite audit store.
/// </summary>
public class SimulationEngineService
{
    /// <summary>
    /// Trailing window lengths, in candles, for the two averages the crossover compares. The candle
    /// loop starts at index LONG_SMA_PERIOD so that index i - 1 still has a full long window
    /// (indices 0..29 when i = 30).
    /// </summary>
    private const int SHORT_SMA_PERIOD = 10;
    private const int LONG_SMA_PERIOD = 30;
    /// <summary>
    /// Paper capital at the start of every run. The local fallback PnL is the final funds minus
    /// this amount.
    /// </summary>
    private const decimal INITIAL_FUNDS = 1000m;
    /// <summary>
    /// Maximum allowed overhead (ms) for the full audit persistence path
    /// (bulk insert + verification query + commit). Exceeding this triggers a trace warning.
    /// </summary>
    private const double LOGGING_OVERHEAD_WARNING_MS = 50.0;

    /// <summary>
    /// Validation failure code indicating a persistence-layer commit or systemic write failure.
    /// </summary>
    private const string AUDIT_PERSISTENCE_FAILURE_CODE = "AUDIT_PERSISTENCE_FAILURE";

    /// <summary>
    /// Validation failure code indicating that OHLCV candle data is malformed or incomplete.
    /// </summary>
    private const string DATA_VALIDATION_FAILURE_CODE = "FAILED_DATA_VALIDATION";

    /// <summary>
    /// Validation failure code indicating a bot configuration hash mismatch.
    /// Used when the supplied hash does not match the supplied <c>TradeBot</c> configuration,
    /// preventing a backtest from running under misconfigured parameters.
    /// </summary>
    private const string HASH_MISMATCH_FAILURE_CODE = "HASH_MISMATCH";
    
    /// <summary>
    /// Validation failure code indicating the simulation history is too short
    /// for the configured indicator lookback periods.
    /// </summary>
    internal const string INSUFFICIENT_DATA_LOOKBACK_CODE = "INSUFFICIENT_DATA_LOOKBACK";

    /// <summary>
    /// Absolute minimum lookback length (50 candles) required to compute indicators and
    /// avoid insufficient data warnings.
    /// </summary>
    internal const int MINIMUM_LOOKBACK_CANDLES = 50;

    /// <summary>
    /// Run the SMA crossover simulation against the cached history and persist
    /// all trade decisions to the external simulation audit SQLite store with full transactional consistency.
    /// </summary>
    /// <param name="history">Symbol OHLCV history (list of SymbolHistory)</param>
    /// <param name="symbol">Ticker/pair (e.g. BTC-AUD)</param>
    /// <param name="sessionId">Unique session identifier for linking audit results</param>
    /// <param name="connectionString">Connection string of the external simulation audit SQLite store</param>
    /// <param name="botId">Optional TradeBots.Id for traceability (default 0 = unlinked)</param>
    /// <param name="botConfigHash">Hash of bot configuration at simulation dispatch/validation time</param>
    /// <param name="botConfig">Optional live <c>TradeBot</c> entity to verify against the supplied hash</param>
    /// <param name="marketRegime">Detected market regime label at simulation time (e.g. Bullish, Sideways)</param>
    public MelriVel.ViewModels.SimulationSummaryViewModel RunSimulation(List<SymbolHistory> history, string symbol,
        string sessionId, string connectionString, long botId = 0, string botConfigHash = "",
        TradeBot? botConfig = null, string marketRegime = "")
    {
        // This check runs before hash, OHLCV and lookback validation, so a missing store is
        // reported before the history is examined at all.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new DataIntegrityException("Audit persistence is required: connection string is missing.");
        }

        // Validation order decides which failure code surfaces: a hash problem (HASH_MISMATCH)
        // beats malformed candles (FAILED_DATA_VALIDATION), which beat a short history
        // (INSUFFICIENT_DATA_LOOKBACK). All three throw before a connection is opened, so nothing
        // is written.
        ValidateBotConfigHash(botConfig, botConfigHash);
        ValidateOhlcvData(history);
        // This must run after ValidateOhlcvData, which has already rejected a null list, because
        // it reads history.Count directly.
        ValidateLookbackPeriod(history);

        // decisions gets one audit row per processed candle plus any session-end close.
        // tradeRecords gets only Buy and Sell entries, for the returned summary.
        var decisions = new List<SimulatedTradesLog>();
        var tradeRecords = new List<SimulationTradeRecord>();

        // The strategy is all-in/all-out. While holding, lastFunds is 0 and position is the
        // quantity bought. After a sell, lastFunds holds the proceeds and position goes back to 0.
        decimal lastFunds = INITIAL_FUNDS;
        decimal position = 0m;
        decimal entryPrice = 0m;
        bool inPosition = false;

        int buys = 0;
        int sells = 0;
        int holds = 0;
        int profitableSells = 0;

        // 31 candles is the fewest that give the loop one iteration (i = 30) whose previous index
        // still has a full 30-candle window. This early return opens no connection and writes
        // nothing.
        if (history.Count < LONG_SMA_PERIOD + 1)
        {
            return new MelriVel.ViewModels.SimulationSummaryViewModel
            {
                sessionId = sessionId,
                symbol = symbol,
                status = "InsufficientData",
                totalTrades = 0,
                totalPnl = 0,
                loggingOverheadMs = 0
            };
        }

        // These defaults remain only if nothing is persisted. Otherwise they are overwritten by
        // the local results and then by the verified read-back.
        var totalPnl = 0m;
        var winRatePct = 0m;
        var loggingOverheadMs = 0.0;

        try
        {
            // Transactional scope for both simulation audit log insertion and dashboard audit summary query.
            // Both legs run on the SAME open connection within the SAME transactional boundary.
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            // One transaction covers the bulk insert and the verification query. A failed check
            // therefore rolls back every row of the session, and no partial audit trail remains.
            using var transaction = connection.BeginTransaction();
            try
            {
                long startTimestamp;
                // The loop starts at LONG_SMA_PERIOD because ComputeSma(history, i - 1, 30) needs
                // indices i-30..i-1, which is 0..29 when i = 30. Every iteration adds exactly one
                // decision.
                for (int i = LONG_SMA_PERIOD; i < history.Count; i++)
                {
                    // Both averages are recomputed from scratch at i and at i - 1, so the
                    // crossover can compare the previous relationship with the current one.
                    var currentShort = ComputeSma(history, i, SHORT_SMA_PERIOD);
                    var currentLong = ComputeSma(history, i, LONG_SMA_PERIOD);
                    var prevShort    = ComputeSma(history, i - 1, SHORT_SMA_PERIOD);
                    var prevLong     = ComputeSma(history, i - 1, LONG_SMA_PERIOD);

                    // The candle's close is the trade price, and its openTime becomes the
                    // timestamp of the log and trade record.
                    var price = history[i].lastPrice;

                    SimulatedTradesLog.eAction action;
                    decimal pnl;
                    pnl = 0;
                    string reason;
                    // A cross needs a strict change. The previous bar may be equal or on the other
                    // side, but the current bar must be strictly past. Example: prev short 99 <=
                    // prev long 100 and current short 101 > current long 100 is a golden cross. If
                    // the current averages are equal, neither cross fires.
                    bool goldenCross = prevShort <= prevLong && currentShort > currentLong;
                    bool deathCross = prevShort >= prevLong && currentShort < currentLong;

                    // A buy needs no open position and positive cash. A golden cross while already
                    // holding, or a death cross while flat, falls through to Hold.
                    if (!inPosition && goldenCross && lastFunds > 0m)
                    {
                        action = SimulatedTradesLog.eAction.Buy;
                        // All cash is spent: with 1000 funds at price 50, position becomes 20
                        // units. The price cannot be zero here because ValidateOhlcvData rejects a
                        // zero close.
                        position = lastFunds / price;
                        entryPrice = price;
                        lastFunds = 0m;
                        reason = "SMA golden cross";
                        string buySignalName = "SMA_GoldenCross";
                        // Confidence is the gap between the averages as a percentage of price,
                        // capped at SHORT_SMA_PERIOD * 0.1 = 1.0. Example: short 100.5, long 100,
                        // price 100 gives 0.5. A gap of 3 gives 3, which is capped to 1.0. The
                        // price > 0 guard yields 0 otherwise.
                        decimal buySignalConfidence = price > 0m ? Math.Min(SHORT_SMA_PERIOD * 0.1m, Math.Abs(currentShort - currentLong) / price * 100m) : 0m;
                        buys++;
                        
                        var log = CreateLog(sessionId, symbol, history[i].openTime, action, position, entryPrice, 0m, 0m, reason, buySignalName, buySignalConfidence, botId, botConfigHash, marketRegime);
                        // Each decision is validated before it is queued. A throw here leaves the
                        // loop, reaches the inner catch and rolls the transaction back.
                        ValidateTradeDecision(log);
                        decisions.Add(log);
                        
                        var trade = CreateTradeRecord(action, entryPrice, 0m, position, 0m, reason, buySignalName, buySignalConfidence, history[i].openTime);
                        tradeRecords.Add(trade);
                    }
                    else if (inPosition && deathCross)
                    {
                        action = SimulatedTradesLog.eAction.Sell;
                        // Continuing the buy example, selling 20 units at 55 gives pnl (55 - 50) *
                        // 20 = 100 and lastFunds 1100. A sale below entry gives negative pnl and
                        // is not counted as profitable.
                        pnl = (price - entryPrice) * position;
                        lastFunds = position * price;
                        reason = "SMA death cross";
                        string sellSignalName = "SMA_DeathCross";
                        decimal sellSignalConfidence = price > 0m ? Math.Min(SHORT_SMA_PERIOD * 0.1m, Math.Abs(currentShort - currentLong) / price * 100m) : 0m;
                        sells++;
                        if (pnl > 0m) profitableSells++;
                        
                        var log = CreateLog(sessionId, symbol, history[i].openTime, action, position, entryPrice, price, pnl, reason, sellSignalName, sellSignalConfidence, botId, botConfigHash, marketRegime);
                        ValidateTradeDecision(log);
                        decisions.Add(log);
                        
                        var trade = CreateTradeRecord(action, entryPrice, price, position, pnl, reason, sellSignalName, sellSignalConfidence, history[i].openTime);
                        tradeRecords.Add(trade);
                        
                        // Position and entry price are cleared only after both records are built,
                        // because the log and the trade record need the sold quantity and entry
                        // price.
                        position = 0m;
                        entryPrice = 0m;
                    }
                    else
                    {
                        action = SimulatedTradesLog.eAction.Hold;
                        reason = inPosition ? "Holding position" : "No signal";
                        holds++;
                        
                        // Hold rows log zero quantity, prices, PnL and confidence with an empty
                        // signal name, even while a position is open. They are not added to
                        // tradeRecords.
                        var log = CreateLog(sessionId, symbol, history[i].openTime, action, 0m, 0m, 0m, 0m, reason, string.Empty, 0m, botId, botConfigHash, marketRegime);
                        ValidateTradeDecision(log);
                        decisions.Add(log);
                    }

                    // inPosition is recomputed from position after every branch and never set
                    // inside them. A Buy switches it on for the next candle, and a Sell switches
                    // it off.
                    inPosition = position > 0m;
                }

                // Close open position at end of simulation
                if (inPosition && history.Count > 0)
                {
                    // A position still open after the loop is liquidated at the last candle's
                    // close, so final funds are cash only. It counts as a sell and logs confidence
                    // 0. If the buy happened on that same last candle, its PnL is 0.
                    var last = history[history.Count - 1];
                    var pnlLast = (last.lastPrice - entryPrice) * position;
                    lastFunds = position * last.lastPrice;
                    sells++;
                    if (pnlLast > 0m) profitableSells++;
                    
                    var log = CreateLog(sessionId, symbol, last.openTime, SimulatedTradesLog.eAction.Sell, position, entryPrice, last.lastPrice, pnlLast, "Session end close", "SMA_SessionClose", 0m, botId, botConfigHash, marketRegime);
                    ValidateTradeDecision(log);
                    decisions.Add(log);
                    
                    var trade = CreateTradeRecord(SimulatedTradesLog.eAction.Sell, entryPrice, last.lastPrice, position, pnlLast, "Session end close", "SMA_SessionClose", 0m, last.openTime);
                    tradeRecords.Add(trade);
                    
                    position = 0m;
                }

                // These are the local results: funds minus 1000 rounded to 8 places, and
                // profitable sells as a percentage of all sells rounded to 2 places (2 of 3 gives
                // 66.67). With no sells the win rate is 0.
                totalPnl = decimal.Round(lastFunds - INITIAL_FUNDS, 8);
                winRatePct = sells > 0 ? decimal.Round((decimal)profitableSells / sells * 100m, 2) : 0m;

                // Persist all decisions as an atomic batch of insertions with a non-streaming verification query.
                // Both the insert and the verification query run on the SAME connection + transaction.
                startTimestamp = 0;
                if (decisions.Count > 0)
                {
                    // The timing window opens only when there is something to insert. Otherwise
                    // startTimestamp stays 0 and elapsed time is never read.
                    startTimestamp = Stopwatch.GetTimestamp();
                    // All decisions are written on this connection and transaction. Other
                    // connections see none of them until the commit.
                    SimulatedTradesLog.InsertBulkTransactional(decisions, connection, transaction);

                    // Aggregates are read back through the same open transaction so they include
                    // the uncommitted rows. Any count or symbol mismatch throws and triggers the
                    // rollback.
                    var verifiedSummary = SimulatedTradesLog.GetSessionAuditSummaryTransactional(sessionId, connection, transaction);
                    ValidatePersistedAuditSummary(decisions.Count, buys, sells, holds, symbol, verifiedSummary);

                    // The reported PnL and win rate come from the verified stored rows, not the
                    // local counters, using the same rounding as the fallback.
                    totalPnl = decimal.Round(verifiedSummary.SellPnlTotal, 8);
                    winRatePct = verifiedSummary.SellCount > 0
                        ? decimal.Round((decimal)verifiedSummary.ProfitableSellCount / verifiedSummary.SellCount * 100m, 2)
                        : 0m;
                }

                // The commit follows verification, so only a batch that passed the read-back
                // becomes durable.
                transaction.Commit();

                // Stop the stopwatch AFTER transaction commit -- the full persistence path
                // (bulk insert + verification query + commit) has now completed.
                if (decisions.Count > 0)
                {
                    // The elapsed time covers the bulk insert, the verification query and the
                    // commit, measured from the timestamp taken just before the insert.
                    loggingOverheadMs = Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;
                }
            }
            catch
            {
                // Any failure inside the transaction, including validation throws from the loop,
                // rolls back before being rethrown.
                transaction.Rollback();
                throw;
            }
        }
        catch (DataIntegrityException)
        {
            // A DataIntegrityException passes through unchanged, so its ValidationFailureCode
            // reaches RunSimulationWithAuditStoreInternal. Any other exception, such as a
            // SqliteException on open, is wrapped without a code and is later classed as an audit
            // persistence failure.
            throw;
        }
        catch (Exception ex)
        {
            throw new DataIntegrityException("Failed to persist simulated trade audit logs atomically.", ex);
        }

        // Slow persistence is only traced. The run still returns status Completed.
        if (loggingOverheadMs > LOGGING_OVERHEAD_WARNING_MS)
        {
            Trace.TraceWarning(
                $"Simulation audit logging overhead exceeded {LOGGING_OVERHEAD_WARNING_MS}ms threshold. " +
                $"Session={sessionId}, Symbol={symbol}, OverheadMs={loggingOverheadMs:F2}, Decisions={decisions.Count}.");
        }

        // totalTrades counts buys plus sells, including any session-end close. Holds are reported
        // separately.
        return new MelriVel.ViewModels.SimulationSummaryViewModel
        {
            sessionId = sessionId,
            symbol = symbol,
            status = "Completed",
            totalTrades = buys + sells,
            buys = buys,
            sells = sells,
            holds = holds,
            totalPnl = totalPnl,
            winRate = winRatePct,
            loggingOverheadMs = loggingOverheadMs,
            trades = tradeRecords
        };
    }

    /// <summary>
    /// Run simulation while persisting trade decisions to the centralized external SQLite store,
    /// tracking the run in a pending/committed/failed run record.
    /// </summary>
    public MelriVel.ViewModels.SimulationSummaryViewModel RunSimulationWithAuditStore(
        List<SymbolHistory> history,
        string symbol,
        string sessionId,
        long botId = 0,
        string? auditStorePathOverride = null,
        string botConfigHash = "",
        TradeBot? botConfig = null,
        string marketRegime = "Sideways")
    {
        // This public entry point passes no test hooks, so every run-record step runs without
        // injected behaviour.
        return RunSimulationWithAuditStoreInternal(
            history,
            symbol,
            sessionId,
            botId,
            auditStorePathOverride,
            testHooks: null,
            botConfigHash: botConfigHash,
            botConfig: botConfig,
            marketRegime: marketRegime);
    }

    /// <summary>
    /// Run-row writes use their own connections and only trace their failures. Exceptions reach the
    /// caller from the connection-string and duplicate-session steps, or from the simulation after
    /// the run row has been finalized as failed.
    /// </summary>
    internal MelriVel.ViewModels.SimulationSummaryViewModel RunSimulationWithAuditStoreInternal(
        List<SymbolHistory> history,
        string symbol,
        string sessionId,
        long botId = 0,
        string? auditStorePathOverride = null,
        SimulationAuditStoreTestHooks? testHooks = null,
        string botConfigHash = "",
        TradeBot? botConfig = null,
        string marketRegime = "Sideways")
    {
        string connectionString = SimulationAuditStorePathHelper.BuildConnectionString(auditStorePathOverride);

        // The session id must be unused in both the log table and the run table. This check runs
        // before the pending row and outside the try, so a duplicate throws without writing or
        // changing any run record.
        if (SimulatedTradesLog.HasAnyForSession(sessionId, connectionString) ||
            SimulationRunRecord.ExistsForSession(sessionId, connectionString))
        {
            throw new DataIntegrityException(
                "Simulation session '" + sessionId + "' already exists in the external audit store.");
        }

        // Round-trip ISO 8601 UTC text. It is reused in the pending, committed and failed records
        // so the start time matches across them.
        string startedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        var pendingRunRecord = CreatePendingRunRecord(
            sessionId,
            symbol,
            botId,
            history.Count,
            startedAtUtc);

        // A failed pending insert is only traced and the simulation still runs. A later finalize
        // may then find no row and trace that too.
        TryInsertPendingRunRecord(pendingRunRecord, connectionString, testHooks);

        try
        {
            var summary = RunSimulation(history, symbol, sessionId, connectionString, botId, botConfigHash, botConfig, marketRegime);
            // Counted through a fresh connection after RunSimulation has committed, so this
            // reflects durable rows. buys + sells + holds equals the number of decisions logged,
            // including a session-end close.
            int storedAuditCount = SimulatedTradesLog.CountForSession(sessionId, connectionString);
            long expectedAuditCount = summary.buys + summary.sells + summary.holds;
            var committedRunRecord = CreateCommittedRunRecord(
                summary,
                botId,
                history.Count,
                expectedAuditCount,
                storedAuditCount,
                startedAtUtc,
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

            // The success finalize never throws here. If it fails, the run row can stay Pending
            // while the audit logs remain committed.
            TryFinalizeSuccessfulRunRecord(committedRunRecord, connectionString, testHooks);

            return summary;
        }
        catch (Exception ex)
        {
            // Only FAILED_DATA_VALIDATION marks a data validation failure. Every other exception,
            // including hash mismatches and short lookbacks, gets status AuditPersistenceFailure.
            bool isDataValidationFailure =
                ex is DataIntegrityException die &&
                string.Equals(die.ValidationFailureCode, DATA_VALIDATION_FAILURE_CODE, StringComparison.Ordinal);

            // Any non-empty code from a DataIntegrityException is kept as the ErrorCode, for
            // example HASH_MISMATCH. Other exceptions leave it null, so CreateFailedRunRecord
            // picks the fallback code.
            string? resolvedErrorCode =
                ex is DataIntegrityException die2 && !string.IsNullOrEmpty(die2.ValidationFailureCode)
                    ? die2.ValidationFailureCode
                    : null;

            // The failed record carries zero counts, PnL and overhead no matter how far the run
            // got.
            var failedRunRecord = CreateFailedRunRecord(
                sessionId,
                symbol,
                botId,
                history.Count,
                startedAtUtc,
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                totalTrades: 0,
                buys: 0,
                sells: 0,
                holds: 0,
                totalPnl: 0m,
                winRate: 0m,
                loggingOverheadMs: 0.0,
                expectedAuditCount: 0,
                actualAuditCount: 0,
                error: ex,
                isDataValidationFailure: isDataValidationFailure,
                resolvedErrorCode: resolvedErrorCode);

            TryFinalizeFailedRunRecord(failedRunRecord, connectionString, testHooks);
            // The bare throw rethrows the original exception with its stack after the run row has
            // been updated.
            throw;
        }
    }

    /// <summary>
    /// Validates a trade decision record before persistence to ensure all required fields,
    /// including BotConfigHash for complete traceability, are populated and valid.
    /// </summary>
    private static void ValidateTradeDecision(SimulatedTradesLog decision)
    {
        if (string.IsNullOrWhiteSpace(decision.Symbol))
        {
            throw new DataIntegrityException("Trade decision validation failed: Symbol is required.");
        }
        if (string.IsNullOrWhiteSpace(decision.SessionId))
        {
            throw new DataIntegrityException("Trade decision validation failed: SessionId is required.");
        }
        // The hash is required on every decision, holds included, so a run with a blank
        // botConfigHash fails at its first candle.
        if (string.IsNullOrWhiteSpace(decision.BotConfigHash))
        {
            throw new DataIntegrityException("Trade decision validation failed: BotConfigHash is required.");
        }
        // Action is stored as an int. This check rejects any integer that is not a named eAction
        // value.
        if (!Enum.IsDefined(typeof(SimulatedTradesLog.eAction), (int)decision.Action))
        {
            throw new DataIntegrityException($"Trade decision validation failed: Action '{decision.Action}' is not a valid eAction value.");
        }
        // Zero is allowed: Hold rows and Buy rows use 0 for the exit price.
        if (decision.EntryPrice < 0)
        {
            throw new DataIntegrityException($"Trade decision validation failed: EntryPrice cannot be negative ({decision.EntryPrice}).");
        }
        if (decision.ExitPrice < 0)
        {
            throw new DataIntegrityException($"Trade decision validation failed: ExitPrice cannot be negative ({decision.ExitPrice}).");
        }
        if (decision.Quantity < 0)
        {
            throw new DataIntegrityException($"Trade decision validation failed: Quantity cannot be negative ({decision.Quantity}).");
        }
        if (string.IsNullOrWhiteSpace(decision.Reason))
        {
            throw new DataIntegrityException("Trade decision validation failed: Reason is required.");
        }
    }

    /// <summary>
    /// Compares the read-back aggregates with the loop's counters in this order: total rows,
    /// per-action counts, then symbol scope. It throws without a failure code, so the caller
    /// records AUDIT_PERSISTENCE_FAILURE.
    /// </summary>
    private static void ValidatePersistedAuditSummary(
        int expectedLogCount,
        int expectedBuys,
        int expectedSells,
        int expectedHolds,
        string expectedSymbol,
        SimulatedTradesLog.SessionAuditSummary persistedSummary)
    {
        if (persistedSummary.TotalCount != expectedLogCount)
        {
            throw new DataIntegrityException(
                $"Audit trail count mismatch: expected {expectedLogCount} records, persisted {persistedSummary.TotalCount}.");
        }

        if (persistedSummary.BuyCount != expectedBuys ||
            persistedSummary.SellCount != expectedSells ||
            persistedSummary.HoldCount != expectedHolds)
        {
            throw new DataIntegrityException(
                "Audit action-count mismatch. " +
                $"Expected Buy/Sell/Hold = {expectedBuys}/{expectedSells}/{expectedHolds}, " +
                $"Persisted = {persistedSummary.BuyCount}/{persistedSummary.SellCount}/{persistedSummary.HoldCount}.");
        }

        // The session must hold rows for exactly one symbol, and that symbol must match the
        // requested one ignoring case ('btc-aud' matches 'BTC-AUD').
        if (persistedSummary.DistinctSymbolCount != 1)
        {
            throw new DataIntegrityException(
                $"Audit symbol scope mismatch: expected exactly one symbol for session but found {persistedSummary.DistinctSymbolCount}.");
        }

        if (!string.Equals(persistedSummary.SingleSymbol, expectedSymbol, StringComparison.OrdinalIgnoreCase))
        {
            throw new DataIntegrityException(
                $"Audit symbol mismatch: expected '{expectedSymbol}', persisted '{persistedSummary.SingleSymbol}'.");
        }
    }

    /// <summary>
    /// No config with an empty hash is accepted. A hash without a config fails with HASH_MISMATCH,
    /// and so does a config whose recomputed hash differs in any way, including letter case.
    /// </summary>
    private static void ValidateBotConfigHash(TradeBot? botConfig, string botConfigHash)
    {
        if (botConfig == null)
        {
            if (string.IsNullOrEmpty(botConfigHash))
            {
                return;
            }

            throw new DataIntegrityException(
                "Bot configuration hash was supplied but no bot configuration object was provided for verification.",
                HASH_MISMATCH_FAILURE_CODE);
        }

        var expectedHash = TradeBot.ComputeConfigHash(botConfig, ConfigHashSourceContext.Simulation);
        if (!string.Equals(expectedHash, botConfigHash, StringComparison.Ordinal))
        {
            throw new DataIntegrityException(
                "Bot configuration hash mismatch: simulation parameters do not match the registered bot configuration.",
                HASH_MISMATCH_FAILURE_CODE);
        }
    }

    /// <summary>
    /// The scan stops at the first bad candle and reports its index and openTime. For prices only
    /// zero is rejected; for volume only negatives are, so zero volume passes. Every failure
    /// carries FAILED_DATA_VALIDATION.
    /// </summary>
    private static void ValidateOhlcvData(List<SymbolHistory> history)
    {
        if (history == null)
        {
            throw new DataIntegrityException("OHLCV data validation failed: history list is null.", DATA_VALIDATION_FAILURE_CODE);
        }

        if (history.Count == 0)
        {
            throw new DataIntegrityException("OHLCV data validation failed: history list is empty.", DATA_VALIDATION_FAILURE_CODE);
        }

        for (int i = 0; i < history.Count; i++)
        {
            var candle = history[i];
            if (candle == null)
            {
                throw new DataIntegrityException(
                    $"OHLCV data validation failed at candle index {i}: candle entry is null.",
                    DATA_VALIDATION_FAILURE_CODE);
            }

            if (candle.openPrice == 0)
            {
                throw new DataIntegrityException(
                    $"OHLCV data validation failed at candle index {i} (openTime={candle.openTime}): Open price is zero.",
                    DATA_VALIDATION_FAILURE_CODE);
            }
            if (candle.highPrice == 0)
            {
                throw new DataIntegrityException(
                    $"OHLCV data validation failed at candle index {i} (openTime={candle.openTime}): High price is zero.",
                    DATA_VALIDATION_FAILURE_CODE);
            }
            if (candle.lowPrice == 0)
            {
                throw new DataIntegrityException(
                    $"OHLCV data validation failed at candle index {i} (openTime={candle.openTime}): Low price is zero.",
                    DATA_VALIDATION_FAILURE_CODE);
            }
            if (candle.lastPrice == 0)
            {
                throw new DataIntegrityException(
                    $"OHLCV data validation failed at candle index {i} (openTime={candle.openTime}): Close price is zero.",
                    DATA_VALIDATION_FAILURE_CODE);
            }
            if (candle.volume < 0)
            {
                throw new DataIntegrityException(
                    $"OHLCV data validation failed at candle index {i} (openTime={candle.openTime}): Volume is negative.",
                    DATA_VALIDATION_FAILURE_CODE);
            }
        }
    }

    internal static void ValidateLookbackPeriod(List<SymbolHistory> history)
    {
        // 49 candles throws INSUFFICIENT_DATA_LOOKBACK and 50 passes.
        if (history.Count < MINIMUM_LOOKBACK_CANDLES)
        {
            throw new DataIntegrityException(
                $"Simulation requires a minimum of {MINIMUM_LOOKBACK_CANDLES} candles for indicator calculations, but only {history.Count} were provided.",
                INSUFFICIENT_DATA_LOOKBACK_CODE);
        }
    }

    /// <summary>
    /// Returns the mean close over the trailing window ending at endIndex inclusive. Example:
    /// endIndex 30 with period 10 sums indices 21..30 and divides by 10. endIndex must be at least
    /// period - 1, or the first index is negative and the list indexer throws.
    /// </summary>
    private static decimal ComputeSma(List<SymbolHistory> history, int endIndex, int period)
    {
        decimal sum = 0m;
        for (int i = endIndex - period + 1; i <= endIndex; i++)
        {
            sum += history[i].lastPrice;
        }
        return sum / period;
    }

    private static SimulatedTradesLog CreateLog(
        string sessionId,
        string symbol,
        long timestamp,
        SimulatedTradesLog.eAction action,
        decimal quantity,
        decimal entryPrice,
        decimal exitPrice,
        decimal pnl,
        string reason,
        string signalName,
        decimal signalConfidence,
        long botId = 0,
        string botConfigHash = "",
        string marketRegime = "")
    {
        // IsLiveTrade is fixed at 0, marking every row as simulated, and Action is stored as its
        // integer value.
        return new SimulatedTradesLog
        {
            SessionId = sessionId,
            Symbol = symbol,
            Timestamp = timestamp,
            Action = (int)action,
            Quantity = quantity,
            EntryPrice = entryPrice,
            ExitPrice = exitPrice,
            PnlAmount = pnl,
            Reason = reason,
            SignalName = signalName,
            SignalConfidence = signalConfidence,
            IsLiveTrade = 0,
            BotId = botId,
            BotConfigHash = botConfigHash,
            MarketRegime = marketRegime
        };
    }

    private static SimulationTradeRecord CreateTradeRecord(
        SimulatedTradesLog.eAction action,
        decimal entryPrice,
        decimal exitPrice,
        decimal quantity,
        decimal pnl,
        string reason,
        string signalName,
        decimal signalConfidence,
        long timestamp)
    {
        // action becomes the enum name, such as "Buy" or "Sell".
        return new SimulationTradeRecord
        {
            action = action.ToString(),
            entryPrice = entryPrice,
            exitPrice = exitPrice,
            quantity = quantity,
            pnlAmount = pnl,
            reason = reason,
            signalName = signalName,
            signalConfidence = signalConfidence,
            timestamp = timestamp
        };
    }

    private static SimulationRunRecord CreatePendingRunRecord(
        string sessionId,
        string symbol,
        long botId,
        int sourceCandleCount,
        string startedAtUtc)
    {
        // Holds only identity, source size, status and start time. Results and completion time
        // arrive later in the committed or failed record passed to FinalizeBySessionId.
        return new SimulationRunRecord
        {
            SessionId = sessionId,
            BotId = botId,
            Symbol = symbol,
            SourceCandleCount = sourceCandleCount,
            AuditStatus = "Pending",
            StartedAtUtc = startedAtUtc,
        };
    }

    private static SimulationRunRecord CreateCommittedRunRecord(
        MelriVel.ViewModels.SimulationSummaryViewModel summary,
        long botId,
        int sourceCandleCount,
        long expectedAuditCount,
        long actualAuditCount,
        string startedAtUtc,
        string completedAtUtc)
    {
        // IsAuditVerified is 1 only when the durable row count equals buys + sells + holds.
        return new SimulationRunRecord
        {
            SessionId = summary.sessionId,
            BotId = botId,
            Symbol = summary.symbol,
            SourceCandleCount = sourceCandleCount,
            TotalTrades = summary.totalTrades,
            Buys = summary.buys,
            Sells = summary.sells,
            Holds = summary.holds,
            TotalPnl = summary.totalPnl,
            WinRate = summary.winRate,
            LoggingOverheadMs = summary.loggingOverheadMs,
            AuditStatus = "Committed",
            ExpectedAuditCount = expectedAuditCount,
            ActualAuditCount = actualAuditCount,
            IsAuditVerified = expectedAuditCount == actualAuditCount ? 1 : 0,
            StartedAtUtc = startedAtUtc,
            CompletedAtUtc = completedAtUtc,
        };
    }

    private static SimulationRunRecord CreateFailedRunRecord(
        string sessionId,
        string symbol,
        long botId,
        int sourceCandleCount,
        string startedAtUtc,
        string completedAtUtc,
        long totalTrades,
        long buys,
        long sells,
        long holds,
        decimal totalPnl,
        decimal winRate,
        double loggingOverheadMs,
        long expectedAuditCount,
        long actualAuditCount,
        Exception error,
        bool isDataValidationFailure = false,
        string? resolvedErrorCode = null)
    {
        // Status and code mapping: FAILED_DATA_VALIDATION gives status FailedDataValidation. Any
        // other code, such as HASH_MISMATCH, gives AuditPersistenceFailure with that code kept. No
        // code gives AUDIT_PERSISTENCE_FAILURE. Only the exception message is stored.
        return new SimulationRunRecord
        {
            SessionId = sessionId,
            BotId = botId,
            Symbol = symbol,
            SourceCandleCount = sourceCandleCount,
            TotalTrades = totalTrades,
            Buys = buys,
            Sells = sells,
            Holds = holds,
            TotalPnl = totalPnl,
            WinRate = winRate,
            LoggingOverheadMs = loggingOverheadMs,
            AuditStatus = isDataValidationFailure ? "FailedDataValidation" : "AuditPersistenceFailure",
            ExpectedAuditCount = expectedAuditCount,
            ActualAuditCount = actualAuditCount,
            IsAuditVerified = 0,
            ErrorCode = resolvedErrorCode ?? (isDataValidationFailure ? DATA_VALIDATION_FAILURE_CODE : AUDIT_PERSISTENCE_FAILURE_CODE),
            ErrorDetail = error.Message,
            StartedAtUtc = startedAtUtc,
            CompletedAtUtc = completedAtUtc,
        };
    }

    private static void TryInsertPendingRunRecord(
        SimulationRunRecord record,
        string connectionString,
        SimulationAuditStoreTestHooks? testHooks)
    {
        // The test hook runs inside the same try, so an exception from the hook is traced exactly
        // like a failed insert.
        try
        {
            testHooks?.BeforePendingInsert?.Invoke();
            SimulationRunRecord.InsertPending(record, connectionString);
        }
        catch (Exception metadataError)
        {
            Trace.TraceWarning(
                $"Simulation run metadata pending insert failed. " +
                $"Session={record.SessionId}, Status={record.AuditStatus}, Error={metadataError.Message}");
        }
    }

    private static void TryFinalizeSuccessfulRunRecord(
        SimulationRunRecord record,
        string connectionString,
        SimulationAuditStoreTestHooks? testHooks)
    {
        try
        {
            testHooks?.BeforeFinalizeSuccess?.Invoke();
            bool updated = SimulationRunRecord.FinalizeBySessionId(record, connectionString);
            // A false return (no row persisted) and an exception are both only traced, because the
            // audit logs are already committed.
            if (!updated)
            {
                Trace.TraceWarning(
                    $"Simulation run metadata success finalization did not persist a row. " +
                    $"Session={record.SessionId}, Status={record.AuditStatus}");
            }
        }
        catch (Exception metadataError)
        {
            Trace.TraceWarning(
                $"Simulation run metadata success finalization failed after raw logs committed. " +
                $"Session={record.SessionId}, Status={record.AuditStatus}, Error={metadataError.Message}");
        }
    }

    private static void TryFinalizeFailedRunRecord(
        SimulationRunRecord record,
        string connectionString,
        SimulationAuditStoreTestHooks? testHooks)
    {
        // This method swallows its own errors, so the caller's rethrow still surfaces the
        // simulation's original exception rather than this one.
        try
        {
            testHooks?.BeforeFinalizeFailure?.Invoke();
            bool updated = SimulationRunRecord.FinalizeBySessionId(record, connectionString);
            if (!updated)
            {
                Trace.TraceWarning(
                    $"Simulation run metadata failure finalization did not persist a row. " +
                    $"Session={record.SessionId}, Status={record.AuditStatus}");
            }
        }
        catch (Exception metadataError)
        {
            Trace.TraceWarning(
                $"Simulation run metadata failure finalization failed while preserving the original simulation exception. " +
                $"Session={record.SessionId}, Status={record.AuditStatus}, Error={metadataError.Message}");
        }
    }
}
