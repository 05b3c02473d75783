using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MelriVel.Data;
using MelriVel.Services;
using MelriVel.Services.Backtest;
using MelriVel.ViewModels;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Microsoft.ML;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelriVel
{
    public partial class Analyzer
    {
        private const int ML_SEED = 57177;
        internal const int MAX_PARALLEL_BACKTEST_HISTORY_FETCHES = 3;
        internal const int BACKTEST_HISTORY_TRAILING_REFRESH_PAGE_CANDLES = 1000;

        internal const string SESSION_WARMUP_CACHE_ENVIRONMENT_VARIABLE = "MELRIVEL_SESSION_WARMUP_CACHE";

        /// <summary>Prefix of the operator-facing message emitted while lifecycle work is blocked by durable live-order intents or broker reconciliation.</summary>
        public const string LIVE_ORDERS_PENDING_CODE = "LIVE_ORDERS_PENDING|";

        /// <summary>Validation code carried by <see cref="LiveBacktestHistoryException"/> when native live history cannot be fetched.</summary>
        public const string BACKTEST_HISTORY_UNAVAILABLE_CODE = "BACKTEST_HISTORY_UNAVAILABLE";

        /// <summary>Backtest-history span exceeded <c>MELRIVEL_MAX_BACKTEST_DAYS</c> at validation time.</summary>
        public const string BACKTEST_RANGE_EXCEEDS_CAP_CODE = "BACKTEST_RANGE_EXCEEDS_CAP";

        /// <summary>Public venue history is known to be too shallow for the requested window.</summary>
        public const string BACKTEST_HISTORY_DEPTH_EXCEEDED_CODE = "BACKTEST_HISTORY_DEPTH_EXCEEDED";

        /// <summary>Start time lacks enough prior candles for resolved warm-up.</summary>
        public const string BACKTEST_INSUFFICIENT_LOOKBACK_CODE = "BACKTEST_INSUFFICIENT_LOOKBACK";

        /// <summary>Another backtest (or heavy symbol load) is mid-flight; retry after its progress completes.</summary>
        public const string BACKTEST_SESSION_BUSY_CODE = "BACKTEST_SESSION_BUSY";
        public const string BACKTEST_REQUEST_INVALID_CODE = "BACKTEST_REQUEST_INVALID";

        /// <summary>Credential-disclosing settings request lacked current account proof or passkey.</summary>
        public const string SETTINGS_AUTH_REQUIRED_CODE = "SETTINGS_AUTH_REQUIRED";

        /// <summary>Settings purge failed locally, or the requested purge is logically invalid.</summary>
        public const string SETTINGS_INVALID_REQUEST_CODE = "SETTINGS_INVALID_REQUEST";

        /// <summary>Blank submitted credential did not include the extra clear confirmation.</summary>
        public const string SETTINGS_CONFIRM_CREDENTIAL_CLEAR_CODE = "SETTINGS_CONFIRM_CREDENTIAL_CLEAR";

        /// <summary>The supplied settings could not be canonicalized and saved.</summary>
        public const string SETTINGS_SAVE_FAILED_CODE = "SETTINGS_SAVE_FAILED";

        /// <summary>Purge cleared or partially changed state but one of its artifact-removal steps failed.</summary>
        public const string SETTINGS_PURGE_INCOMPLETE_CODE = "SETTINGS_PURGE_INCOMPLETE";

        public const string LIFECYCLE_SESSION_ACTIVE_CODE = "LIFECYCLE_SESSION_ACTIVE";

        public const string LIFECYCLE_REQUEST_INVALID_CODE = "LIFECYCLE_REQUEST_INVALID";

        /// <summary>
        /// Matches the trailing separator in LIVE_ORDERS_PENDING_CODE.
        /// </summary>
        internal const char BACKTEST_ERROR_SEPARATOR = '|';

        // A replay may contain fewer than Predictor's ten local scoring
        // candles when public history for a newly listed symbol ends early.
        // The service still requires pair regime, feature, and forward-label
        // continuity; with fewer scores it honestly emits no brains. This must
        // match TradingService's backtest pre-pass so preview coverage and the
        // LSTM calibration boundary cannot silently diverge.
        internal const int MIN_BACKTEST_SCORED_CANDLES = 1;

        protected MLContext mlContext;
        protected volatile StatusType currentStatus;
        protected volatile CommStatusType currentComms;
        protected ILogger logger;
        protected string dbConnectionString;
        protected string dbSessionConnectionString;
        // Replaced wholesale (never field-mutated) on settings change; concurrent
        // readers observe a consistent snapshot.
        protected volatile MelriVelSettings settings;
        protected TimeSpan serverTimeOffset;
        protected List<MelriVelOptionsViewModel> themeOptions;
        protected List<MelriVelOptionsViewModel> marketOptions;
        protected List<MelriVelOptionsViewModel> mathCoprocessorOptions;
        protected decimal proceeds;
        protected long iteration;
        protected DateTime sessionStartedAt;
        protected long monitorRoundCount;
        protected DateTime lastRun;
        protected DateTime lastSymbolRefresh;
        protected volatile bool stopRequested;
        protected volatile bool loadingBacktestHistory;

        internal Action LifecycleCommitBoundaryReached;

        private long persistenceFaults;

        // Set once the durable target-weight row has been reloaded on this
        // analyzer instance. It stays true if that row is missing or empty so
        // only the first validated post-apply broker snapshot may seed it.
        private bool rebalanceTargetWeightsLoaded;

        // Bounds persistence of idle-round equity snapshots (master reports
        // only). One snapshot at each round-count change (including round 0
        // immediately after the seed round), then at most one per this many
        // rounds while nothing else changes — keeps server state bounded.
        private const long IDLE_EQUITY_SNAPSHOT_MAX_ROUNDS = 250;

        protected bool currentRoundIsMonitor;

        // Unique identity assigned synchronously when a monitor-mode round begins,
        // independent of the monitor sampling counter and safe for concurrent
        // backtest contexts. Failures of the same window remain distinguishable
        // until that window's round succeeds and clears per-symbol failure state.
        private long monitorRoundAttemptSequence;
        // Round-count budget for trading-mode runs (--rounds N). Null = run until stop requested.
        private readonly int? roundLimit;
        private int completedTradingRounds;
        private int roundLimitLogWritten;

        /// <summary>
        /// Trading unless a round sets another outcome.
        /// </summary>
        internal AnalyzerRoundOutcome currentRoundOutcome = AnalyzerRoundOutcome.Completed;

        // Buy-and-hold benchmark safety caps (replay ranges must be bounded, not merely the
        // last-100-trades curve window).
        private const int MAX_BUY_HOLD_BENCHMARK_SYMBOLS = 8;
        private const int MAX_BUY_HOLD_BENCHMARK_POINTS_PER_SYMBOL = 5000;
        private bool sessionBuyHoldBenchmarkCapped;
        private bool sessionBuyHoldBenchmarkFinalized;
        private AnalyzerAcceleratorRuntime acceleratorRuntime;
        private int acceleratorRuntimeLogged;
        private volatile RegimeBatchExecution lastRegimeExecution;

        /// <summary>
        /// Commitment-stage condition observed by the analyzer loop. Unlike the
        /// declarative start time on <see cref="MelriVelSettings"/>, this latch is
        /// updated only after a round has passed post-window, market-hours,
        /// collector, and balance validation. Persistence for the candidate is
        /// in progress when set; persistence must succeed before the round is
        /// considered an active trading round.
        /// </summary>
        protected volatile AnalyzerRunWindow sessionRunWindow;

        /// <summary>
        /// Persisted seed boundary for the running session. The Analyzer seeds
        /// candles before this index (covering the trade window) and from this
        /// index onward (covering the upcoming scheduled session). A refresh
        /// inside the same session does not need to re-seed.
        /// </summary>
        protected volatile int sessionSeedCandles;

        /// <summary>First bounded prediction-preparation window for the target activation round. Main thread only.</summary>
        protected volatile AnalyzerWarmupPlan currentWarmupPlan;

        protected SymbolHistoryCache symbolCache;
        protected Dictionary<string, List<SymbolHistory>> scenarioCache;

        /// <summary>
        /// Snapshot of the active backtest's scoped fields, assigned once per
        /// backtest (TradingService entry/source setter). null in Trading mode;
        /// per-round derivation is lazy, in <see cref="GetBacktestRunContext"/>.
        /// </summary>
        protected volatile BacktestRunContext backtestRunContext;
        private bool tradingBoundaryLogged;
        internal Func<Task> SettingsBeforeCommitAsync;

        /// <summary>US-market clock cached to avoid repeated API calls per round.</summary>
        private MelriVel.Data.MarketClock cachedMarketClock;

        /// <summary>Trading sessions for PDT calculations — fetched once per session, not per round.</summary>
        private List<MelriVel.Data.MarketSession> pdtSessionsCache;

        public string LastArchivedSessionFile => lastArchivedSessionFile;

        /// <summary>
        /// Triggers an operator-requested graceful stop for one command. A different command cannot clear it.
        /// </summary>
        internal void RequestStop(string commandId)
        {
            // A later RequestStop replaces the owner, so only the most recent command can clear
            // the stop.
            stopRequestOwner = commandId;
            stopRequested = true;
        }

        internal void ClearStopRequest(string commandId)
        {
            // An empty owner means no command holds the stop, so any command may clear it. This
            // includes the null owner before any stop was requested.
            if (stopRequestOwner == commandId || string.IsNullOrEmpty(stopRequestOwner))
            {
                stopRequested = false;
                stopRequestOwner = string.Empty;
                return;
            }
            logger.LogWarning(
                "ClearStopRequest ignored: command {CommandId} does not own the active stop request ({Owner}).",
                commandId, stopRequestOwner);
        }

        /// <summary>Match a persisted TradingMode as either its integer or its name.</summary>
        internal static bool IsTradingMode(string persistedMode, MelriVelSettings.TradingMode expected)
        {
            // A null or blank value counts as Stopped. A name matches case-insensitively after
            // trimming, and a numeric string matches the enum's integer value. For example, "
            // backtesting " and the string of (int)Backtesting both match Backtesting.
            var normalized = (persistedMode ?? string.Empty).Trim();
            if (normalized.Length == 0)
                return expected == MelriVelSettings.TradingMode.Stopped;
            if (string.Equals(normalized, expected.ToString(), StringComparison.OrdinalIgnoreCase))
                return true;
            return int.TryParse(normalized, out var parsed) && parsed == (int)expected;
        }

        /// <summary>
        /// Optional sink for symbol retrieval/cache streaming progress.
        /// Hosted mode wires this into its runtime progress feed.
        /// </summary>
        public Action<SymbolRetrievalProgress> SymbolRetrievalProgressReported { get; set; }

        private void ReportSymbolRetrievalProgress(SymbolRetrievalProgress progress)
        {
            // A throwing sink is logged and swallowed so a progress consumer cannot abort symbol
            // loading.
            try { SymbolRetrievalProgressReported?.Invoke(progress); }
            catch (Exception ex) { logger.LogDebug("Symbol progress sink ignored an error: " + ex.Message); }
        }

        private void EnterLifecycleCommitPhase()
        {
            // Invoked synchronously; an unset hook does nothing.
            LifecycleCommitBoundaryReached?.Invoke();
        }

        /// <summary>Clears the current-round startup progress without resetting cache state.</summary>
        public void ClearStartupProgress() => startupReporter.Clear();

        /// <summary>Gate for starting a new startup-progress window.</summary>
        private bool IsStartupReportable()
        {
            // Once the trading boundary is latched, no new startup window opens for the rest of
            // the session.
            if (tradingBoundaryLogged) return false;
            // A missing settings object is treated as Stopped.
            var state = settings?.CurrentTradingMode
                ?? MelriVelSettings.TradingMode.Stopped.ToString();
            if (state == MelriVelSettings.TradingMode.Stopped.ToString())
                return false;
            if (backtestRunContext != null)
                // Do not resurface progress on every row of a paginated historical request.
                return state == MelriVelSettings.TradingMode.Backtesting.ToString()
                    && backtestRunContext.IsFreshStart;
            // Native live/monitor sessions report only once the session run window has been resolved.
            return sessionRunWindow != null;
        }

        /// <summary>
        /// Explicitly clears a pending or in-progress stop request. The main
        /// loop calls this after aborted backtests and settings-save rounds
        /// so a stale request from a failed/superseded round cannot stop the
        /// next one; the host also uses it when recreating analyzers.
        /// </summary>
        internal void ForceResetStopRequest()
        {
            // Unlike ClearStopRequest this ignores ownership and always clears.
            stopRequested = false;
            stopRequestOwner = string.Empty;
        }

        /// <summary>True while a stop has been requested for the current run (read by the host run loop).</summary>
        public bool IsStopRequested => stopRequested;

        /// <summary>Count of persistence write attempts that failed. Reconciliation must quarantine until ledger effects are durable.</summary>
        public long PersistenceFaults => Interlocked.Read(ref persistenceFaults);

        public string LastPersistenceFault => lastPersistenceFault;

        internal void RecordPersistenceFault(string context)
        {
            // Interlocked because faults may be recorded from concurrent paths. The count only
            // grows here and is never reset in this file.
            Interlocked.Increment(ref persistenceFaults);
            lastPersistenceFault = context;
            logger.LogError("Persistence failure (" + context + ") — the on-disk record may lag the exchange; check storage logs (MelriVelage).");
        }

        private void SaveReceiptOrFault(OrderReceipt receipt)
        {
            bool saved;
            // A failed save is counted as a fault rather than thrown, so the caller continues.
            lock (liveOrderDbLock)
                saved = MelriVel.Data.OrderReceipt.SaveAssigningId(receipt, dbConnectionString);
            if (!saved)
                RecordPersistenceFault($"order receipt {receipt.Symbol} '{receipt.Status}'");
        }

        private LiveFillCommitResult CommitLiveFillDelta(TradeBot liveBot,
            OrderReceipt receipt, Action<TradeBot, LiveOrderReconciliationSnapshot> applyDelta,
            Func<TradeBot, OrderReceipt, LiveOrderReconciliationSnapshot,
                IReadOnlyList<LiveFillEffectDraft>> effectBuilder = null)
        {
            // Adapter for callers whose delta does not need the transactional receipt.
            return CommitLiveFillDelta(liveBot, receipt,
                (bot, _, snap) => applyDelta(bot, snap), effectBuilder);
        }

        private LiveFillCommitResult CommitLiveFillDelta(TradeBot liveBot,
            OrderReceipt receipt,
            Action<TradeBot, OrderReceipt, LiveOrderReconciliationSnapshot> applyDelta,
            Func<TradeBot, OrderReceipt, LiveOrderReconciliationSnapshot,
                IReadOnlyList<LiveFillEffectDraft>> effectBuilder = null)
        {
            var outcome = LiveFillCommit.Apply(dbConnectionString, liveBot.Id,
                receipt.Id, applyDelta, liveOrderDbLock, logger, effectBuilder);
            // The in-memory bot takes the committed ledger only when the commit applied, so it
            // never runs ahead of the stored row.
            if (outcome.Applied && outcome.Bot != null)
                liveBot.CopyLedgerStateFrom(outcome.Bot);
            // A non-applied outcome without a fault is silent; only faulted outcomes count toward
            // PersistenceFaults.
            if (!outcome.Applied && outcome.HasFault)
                RecordPersistenceFault(
                    $"live fill blocked [{outcome.Fault}] for order {receipt.OrderId} ({receipt.IntentId})");

            // Copies the committed applied totals and flags onto the caller's receipt instance, so
            // later reads of it match the stored row.
            if (outcome.Receipt != null)
            {
                receipt.AppliedExecutedQty = outcome.Receipt.AppliedExecutedQty;
                receipt.AppliedCumulativeQuoteQty = outcome.Receipt.AppliedCumulativeQuoteQty;
                receipt.ReconciliationComplete = outcome.Receipt.ReconciliationComplete;
                receipt.AppliedToBot = outcome.Receipt.AppliedToBot;
                receipt.AppliedRealizedPnl = outcome.Receipt.AppliedRealizedPnl;
                receipt.CountedAsWin = outcome.Receipt.CountedAsWin;
            }

            // Newly-booked effect rows are drained right away for this receipt.
            if (outcome.Applied && effectBuilder != null)
                DrainLiveFillEffects(new long?(receipt.Id));

            return outcome;
        }

        /// <summary>
        /// Resolves in-flight and economically incomplete venue orders before
        /// prediction or candidate creation can reuse a balance or mutate a
        /// position. Terminal brokers must settle to an exact cumulative total;
        /// non-terminal brokers remain blocking rather than releasing capital early.
        /// </summary>
        internal async Task ReconcileOutstandingLiveOrdersAsync(CancellationToken ct)
        {
            // A previous process may have committed an economic fill and exited
            // before broker account reboot. Drain that durable effect before
            // contacting the venue; it must not depend on observing the order again.
            DrainLiveFillEffects(null);

            List<MelriVel.Data.OrderReceipt> candidates;
            lock (liveOrderDbLock)
                candidates = MelriVel.Data.OrderReceipt.GetLiveOrderReconciliationCandidates(dbConnectionString);
            // The early return still leaves the opening drain as the only drain for this call.
            if (candidates == null || candidates.Count == 0) return;
            var mrkt = GetMarketConnection();
            var currentMarket = settings?.Market ?? string.Empty;
            // Fees are fetched only while the table is empty. On failure the loop still runs using
            // the per-symbol default rate.
            if (exchangeFees.Count == 0 && settings != null)
            {
                try { exchangeFees = await mrkt.GetTradingFeesAsync(settings, ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { logger.LogWarning("Reconcile: could not load fees (" + ex.Message + "); using default rate."); }
            }
            // Ascending id processes receipts oldest first in a stable order.
            foreach (var candidate in candidates.OrderBy(r => r.Id))
            {
                ct.ThrowIfCancellationRequested();
                // An order from another market cannot be polled on this connection. It is faulted
                // and skipped, which keeps trading blocked until it is handled.
                if (!string.IsNullOrEmpty(candidate.Market)
                    && !string.Equals(candidate.Market, currentMarket, StringComparison.OrdinalIgnoreCase))
                {
                    RecordPersistenceFault(
                        $"outstanding order {candidate.OrderId} belongs to market '{candidate.Market}' but current market is '{currentMarket}'");
                    continue;
                }
                // A blank market adopts the current one. This is only persisted if a later save
                // for this receipt happens.
                if (string.IsNullOrEmpty(candidate.Market))
                {
                    candidate.Market = currentMarket;
                    logger.LogWarning($"Reconcile: order {candidate.OrderId} had no market; assuming current '{currentMarket}'.");
                }
                // Only a receipt with no venue order id but with an intent id goes through
                // client-id lookup. A false result skips the receipt, leaving whatever that method
                // saved.
                if (string.IsNullOrEmpty(candidate.OrderId)
                    && !string.IsNullOrEmpty(candidate.IntentId)
                    && !await TryResolveUnacknowledgedIntentAsync(mrkt, candidate, ct))
                    continue;
                var updated = candidate;
                // Venues without reconciliation support, or receipts still lacking an order id,
                // are judged from the stored snapshot alone.
                if (mrkt.SupportsOrderReconciliation && !string.IsNullOrEmpty(candidate.OrderId))
                {
                    try
                    {
                        updated = await mrkt.GetOrderStatusAsync(candidate, settings, ct);
                        LiveOrderReconciliation.TryDeriveCumulativeQuoteFromExecutionPrice(
                            updated, mrkt.ReportsExecutionAveragePrice, logger);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        // Keep the last durable snapshot. The effect log remains
                        // blocking, so capital cannot be released prematurely.
                        logger.LogWarning($"Reconcile: status poll failed for order {candidate.OrderId} ({candidate.IntentId}): {ex.Message}");
                        // Nothing is saved here, so the receipt keeps its last durable state and
                        // is retried on the next pass.
                        continue;
                    }
                }
                updated.LastCheckedUtcTicks = DateTime.UtcNow.Ticks;
                if (string.IsNullOrEmpty(updated.Market)) updated.Market = currentMarket;
                var snap = LiveOrderReconciliation.BuildSnapshot(updated, logger);
                updated.ReconciliationState = snap.State.ToString();

                // A data-quality fault is saved as incomplete and counted, so the order stays a
                // reconciliation candidate.
                if (snap.HasFault)
                {
                    updated.ReconciliationComplete = false;
                    updated.FailureReason = snap.DataQualityFault;
                    lock (liveOrderDbLock)
                        MelriVel.Data.OrderReceipt.Save(updated, dbConnectionString);
                    RecordPersistenceFault(
                        $"reconciliation fault [{snap.DataQualityFault}] on order {updated.OrderId} ({updated.IntentId})");
                    continue;
                }
                // Save the polled snapshot before booking, then skip completion marking. The
                // receipt stays a candidate until a later pass finds no remaining delta, so a
                // failed booking cannot mark it complete.
                if (snap.HasEconomicDelta)
                {
                    // Persist the polled snapshot, then book only the missed delta.
                    lock (liveOrderDbLock)
                        MelriVel.Data.OrderReceipt.Save(updated, dbConnectionString);
                    ApplyRecoveredFillDelta(updated);
                    continue;
                }
                var hasPendingEffect = MelriVel.Data.LiveFillEffect.GetPending(dbConnectionString)
                    .Any(effect => effect.ReceiptId == updated.Id);
                // Complete only when the broker no longer reports the order open and no effect row
                // for this receipt is still pending. Either condition keeps the order blocking.
                updated.ReconciliationComplete = !snap.IsBrokerOpen && !hasPendingEffect;
                lock (liveOrderDbLock)
                    LiveOrderIntentRepository.SaveReceiptAndUpdateClaim(dbConnectionString, updated);
            }
            // Catches effects left pending by per-receipt drains during the loop.
            DrainLiveFillEffects(null);
        }

        private async Task<bool> TryResolveUnacknowledgedIntentAsync(MarketConnection mrkt,
            OrderReceipt candidate, CancellationToken ct)
        {
            // A durable OrderId=NULL intent never received a venue response.
            // Some venues cannot look up a pre-reserved client ID. A cancelled
            // submit leaves the outcome unknown (not a proven reject), so quarantine.
            if (!mrkt.SupportsClientOrderIdempotency)
            {
                // The outcome cannot be looked up on this venue, so the receipt is saved
                // incomplete with an unknown state and counted as a fault.
                candidate.Status = "SUBMISSION_UNKNOWN";
                candidate.ReconciliationState = LiveOrderTerminalState.Unknown.ToString();
                candidate.ReconciliationComplete = false;
                candidate.FailureReason = "SUBMISSION_UNKNOWN";
                candidate.LastCheckedUtcTicks = DateTime.UtcNow.Ticks;
                lock (liveOrderDbLock)
                    MelriVel.Data.OrderReceipt.Save(candidate, dbConnectionString);
                // Keep the intent durable and blocking.
                RecordPersistenceFault(
                    $"unresolved live-order intent {candidate.IntentId} on a venue without client-order lookup — " +
                    "resolve it at the exchange before trading resumes");
                return false;
            }
            try
            {
                var found = await mrkt.FindOrderByClientOrderIdAsync(
                    candidate.IntentId, candidate.Symbol, settings, ct);
                // No order under this client id means the venue never accepted the intent. It is
                // closed as rejected and complete, and false makes the caller skip it without
                // resubmitting.
                if (found == null)
                {
                    candidate.Status = "REJECTED";
                    candidate.ReconciliationState = LiveOrderTerminalState.Rejected.ToString();
                    candidate.ReconciliationComplete = true;
                    candidate.FailureReason = "Intent was never accepted by the venue.";
                    candidate.LastCheckedUtcTicks = DateTime.UtcNow.Ticks;
                    lock (liveOrderDbLock)
                        MelriVel.Data.OrderReceipt.Save(candidate, dbConnectionString);
                    logger.LogWarning(
                        $"Reconcile: intent {candidate.IntentId} was never accepted by the venue; closed without a duplicate order.");
                    return false;
                }
                // Adopts the venue's view. From here the caller has an order id and polls status
                // as for any acknowledged order.
                // OrigQty is only overwritten when the venue returns it, so a blank field does not
                // erase the stored value.
                if (!string.IsNullOrEmpty(found.OrigQty)) candidate.OrigQty = found.OrigQty;
                AdoptVenueOrder(candidate, found, mrkt);
                // Proceed through the normal status / fill-booking path.
                logger.LogWarning(
                    $"Reconcile: recovered unacknowledged intent {candidate.IntentId} as broker order {candidate.OrderId} ('{candidate.Status}'); no duplicate was submitted.");
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Nothing is saved on lookup failure; the intent stays a candidate and keeps
                // blocking.
                logger.LogWarning(
                    $"Reconcile: client-order lookup for intent {candidate.IntentId} failed ({ex.Message}); leaving it blocking.");
                return false;
            }
        }

        /// <summary>Takes the venue's view of an order (id, status, fill and price) onto the stored receipt;
        /// a blank ClientOrderId from the venue keeps the stored one.</summary>
        private void AdoptVenueOrder(OrderReceipt receipt, OrderReceipt venue, MarketConnection mrkt)
        {
            receipt.OrderId = venue.OrderId;
            receipt.Status = venue.Status;
            receipt.ExecutedQty = venue.ExecutedQty;
            receipt.CummulativeQuoteQty = venue.CummulativeQuoteQty;
            receipt.Price = venue.Price;
            if (!string.IsNullOrEmpty(venue.ClientOrderId)) receipt.ClientOrderId = venue.ClientOrderId;
            receipt.BrokerUpdatedUtcTicks = venue.BrokerUpdatedUtcTicks;
            LiveOrderReconciliation.TryDeriveCumulativeQuoteFromExecutionPrice(receipt, mrkt.ReportsExecutionAveragePrice, logger);
        }

        /// <summary>
        /// Books only the MISSED tranche of a recovered fill (delta mode) into
        /// the bot's ledger and queues a history row for it. Realized PnL of a
        /// sell is booked against the proportional cost of the staked position.
        /// </summary>
        private void ApplyRecoveredFillDelta(OrderReceipt receipt)
        {
            // Only the "buy" family takes the buy branch; every other family is booked as a sell.
            var family = LiveOrderIntents.FamilyOf(receipt.IntentKind);
            var outcome = LiveFillCommit.Apply(dbConnectionString, receipt.BotId, receipt.Id,
                (bot, txReceipt, snap) => ApplyLiveFillToLedger(bot, txReceipt, snap, family),
                liveOrderDbLock, logger,
                (bot, txReceipt, snap) =>
                {
                    var isBuy = family == "buy";
                    var history = new TradeBotHistory
                    {
                        TradeBotId = txReceipt.BotId,
                        Symbol = txReceipt.Symbol,
                        Round = iteration,
                        OpenTime = DateTime.UtcNow.Ticks,
                        Action = isBuy
                            ? (long)TradeBotHistory.eAction.Purchase
                            : (long)TradeBotHistory.eAction.Sell,
                        TransactionAmount = snap.NewlyExecutedQty,
                        FillPrice = snap.NewlyExecutedQty > 0m
                            ? snap.NewlyExecutedQuote / snap.NewlyExecutedQty
                            : 0m,
                        Note = $"Recovered {family} fill (order {txReceipt.OrderId}).",
                        MarketRegime = currentRoundRegime.ToAuditLabel()
                    };
                    // SellReason is only set for stop-close-out intents; other recovered sells
                    // leave it unset.
                    if (!isBuy && txReceipt.IntentKind == "stop-close-out")
                        history.SellReason = (long)TradeBotHistory.eSellReason.SessionStopped;
                    return new[]
                    {
                        LiveFillEffectService.Create("RecoveredFillHistory",
                            new LiveFillEffectPayload { HistoryRows = new List<TradeBotHistory> { history } })
                    };
                });
            // No in-memory bot is refreshed here; the ledger change exists only in the committed
            // row.
            if (outcome.Applied)
            {
                logger.LogWarning($"Reconcile: booked recovered {family} fill for order {receipt.OrderId} (bot {receipt.BotId} {receipt.Symbol}): +{outcome.NewlyExecutedQty} @ notional {outcome.NewlyExecutedQuote}.");
                DrainLiveFillEffects(new long?(receipt.Id));
            }
            else if (outcome.HasFault)
                RecordPersistenceFault($"recovered fill blocked [{outcome.Fault}] for order {receipt.OrderId} ({receipt.IntentId})");
        }

        /// <summary>Moves a fill's newly executed quantity and quote between the bot's funds and its position.</summary>
        private void ApplyLiveFillToLedger(TradeBot bot, OrderReceipt receipt, LiveOrderReconciliationSnapshot snap, string family)
        {
            // Symbols missing from the fee table fall back to a 0.1% rate.
            var feeRate = exchangeFees.GetValueOrDefault(receipt.Symbol, 0.001m);
            if (family == "buy")
            {
                // Buy example: gross 100 at rate 0.001 gives fee 0.1. Current qty drops by
                // 100.1 and staked cost rises by 100.1, so StakedPrice includes the fee.
                var gross = snap.NewlyExecutedQuote;
                var fee = gross * feeRate; // venue reports the gross notional
                bot.SetCurrentQty(bot.GetCurrentQty() - gross - fee);
                bot.SetStakedPurchaseQty(bot.GetStakedPurchaseQty() + snap.NewlyExecutedQty);
                bot.SetStakedPurchaseCost(bot.GetStakedPurchaseCost() + gross + fee);
                bot.StakedSymbol = receipt.Symbol;
                // Guards the division when the staked quantity is zero or negative.
                if (bot.GetStakedPurchaseQty() > 0)
                    bot.StakedPrice = bot.GetStakedPurchaseCost() / bot.GetStakedPurchaseQty();
            }
            else
            {
                // Sell example: staked qty 2 at cost 200.2, and 0.5 fills for gross 60 at
                // rate 0.001. Fee is 0.06, net 59.94, owned cost 200.2 × 0.25 = 50.05,
                // realized 9.89. Staked becomes 1.5 at cost 150.15. With no staked qty the
                // owned cost is 0 and the whole net counts as realized.
                var gross = snap.NewlyExecutedQuote;
                var fee = gross * feeRate;
                var net = gross - fee;
                var priorQty = bot.GetStakedPurchaseQty();
                var ownedCost = priorQty > 0
                    ? bot.GetStakedPurchaseCost() * (snap.NewlyExecutedQty / priorQty)
                    : 0m;
                var realized = net - ownedCost;
                bot.SetStakedPurchaseQty(bot.GetStakedPurchaseQty() - snap.NewlyExecutedQty);
                bot.SetStakedPurchaseCost(bot.GetStakedPurchaseCost() - ownedCost);
                bot.SetCurrentQty(bot.GetCurrentQty() + net);
                LiveFillEconomics.BookSellRealization(bot, receipt, snap, realized);
                // Uses <= rather than == so a sell that overshoots the staked quantity
                // still clears the position fields.
                if (bot.GetStakedPurchaseQty() <= 0)
                {
                    bot.StakedSymbol = string.Empty;
                    bot.StakedPrice = 0m;
                }
            }
        }

        /// <summary>
        /// Drains durable live-fill effects, for one receipt or for the whole
        /// ledger, and records a persistence fault while any remain pending.
        /// </summary>
        /// <returns>True when nothing was pending before the drain, or when
        /// every pending effect (for the receipt, or for the whole database
        /// when no receipt is given) is gone after it.</returns>
        private bool DrainLiveFillEffects(long? receiptId = null)
        {
            // A new processor is built on every call.
            var processor = new LiveFillEffectService(
                dbConnectionString, dbSessionConnectionString, logger, liveOrderDbLock);
            // With no receipt id the count spans every pending effect in the database.
            var before = MelriVel.Data.LiveFillEffect.GetPending(dbConnectionString)
                .Count(effect => !receiptId.HasValue || effect.ReceiptId == receiptId.Value);
            processor.DrainPending(receiptId);
            var remaining = MelriVel.Data.LiveFillEffect.GetPending(dbConnectionString)
                .Count(effect => !receiptId.HasValue || effect.ReceiptId == receiptId.Value);
            if (remaining > 0)
            {
                RecordPersistenceFault($"{remaining} live-fill session effect(s) remain pending");
            }
            // Example: 3 pending before and 1 after returns false and records a fault for 1
            // effect. Nothing pending before returns true.
            return before == 0 || remaining == 0;
        }

        public StatusType CurrentStatus => currentStatus;

        public CommStatusType CurrentCommStatus => currentComms;

        /// <summary>
        /// Never null. With no settings loaded it returns a fresh default, and changes to that
        /// object are not kept by the analyzer.
        /// </summary>
        public MelriVelSettings Settings => settings ?? new MelriVelSettings();

        public DateTime LastSymbolRefresh => lastSymbolRefresh;

        public BacktestRunContext CurrentBacktestRunContext => backtestRunContext;

        public PredictionWorkCounterSnapshot PredictionWorkSnapshot => predictionWorkCounters.Snapshot();

        internal int PredictionWarmupResidentCount => predictionWarmupStore.Count;

        public MarketRegime CurrentRoundRegime => currentRoundRegime;

        public RegimeSymbolUniverse CurrentRegimeUniverse => regimeUniverse;

        public RegimeBatchExecution LastRegimeExecution => lastRegimeExecution;

        internal AnalyzerAcceleratorRuntime CurrentAcceleratorRuntime => acceleratorRuntime;

        internal void LatchRegimeUniverseForTest(IEnumerable<WatchedSymbol> watched)
        {
            // Replaces the universe wholesale from the given watch list.
            regimeUniverse = RegimeSymbolUniverse.FromWatched(watched);
        }

        public AnalyzerRunWindow CurrentSessionRunWindow => sessionRunWindow;

        internal int CurrentSessionSeedCandles => sessionSeedCandles;

        public AnalyzerWarmupPlan CurrentWarmupPlan => currentWarmupPlan;

        public RunStartupProgress CurrentStartupProgress => startupReporter.Current;

        internal bool TradingBoundaryLatched => tradingBoundaryLogged;

        /// <summary>
        /// Volatile read because the counter is updated outside this getter.
        /// </summary>
        internal int CompletedTradingRounds => Volatile.Read(ref completedTradingRounds);

        /// <summary>
        /// A null limit is never exhausted; a limit of 0 is exhausted before any round.
        /// </summary>
        internal bool HasExhaustedRoundLimit =>
            roundLimit.HasValue && CompletedTradingRounds >= roundLimit.Value;
    }
}
