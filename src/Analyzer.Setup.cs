using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Linq;
using MelriVel.ViewModels;
using MelriVel.Data;
using MelriVel.Services;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using MelriVel.Bots;
using MelriVel.Services.Backtest;

namespace MelriVel
{
    /// <summary>
    /// The analyzer is considered the main thread of this entire application. It gets settings, performs api
    /// calls to the market exchange, and processes trade bots so that they can create trades.
    /// </summary>
    public partial class Analyzer
    {
        // DB lock so that two processes don't write to the DB at the same moment. Without this we'll get deadlock.
        internal readonly object liveOrderDbLock = new object();

        // Serialises concurrent first-session backtest downloads so the per-symbol
        // HistoricalCandleCache miss becomes one paid request per symbol instead of one per
        // (symbol × requesting bot). Re-check inside the gate avoids re-fetching once a
        // sibling bot has finished populating the cache.
        private readonly SemaphoreSlim pdtCacheGate = new SemaphoreSlim(1, 1);

        // Exchange Fees
        protected Dictionary<string, decimal> exchangeFees = new Dictionary<string, decimal>();

        // Session archival
        protected string lastArchivedSessionFile = string.Empty;

        // A user-initiated stop can happen during a blocking startup
        // download. Keep the request owner when allocating the run id so the wind-down
        // faults become a stop terminal, not an unexplained restart loop.
        private volatile string stopRequestOwner = string.Empty;
        // Caps the symbol-level stop wind-down so one wedged download cannot block the
        // next monitor tick. Kept mutable because unit tests use the real orchestration path.
        protected TimeSpan stopSessionWindDownTimeout = TimeSpan.FromSeconds(60);

        // Surfaces persistence faults through the session result consumed by the
        // backtest UI. This is intentionally separate from CurrentStatus, which remains a broad
        // process status and carries no financial/run semantics.
        private volatile string lastPersistenceFault = string.Empty;

        private readonly Dictionary<string, long> rebalanceTargetWeightBpsBySymbol =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<long, long> rebalanceLastTradeRoundByBotId =
            new ConcurrentDictionary<long, long>();
        private readonly ConcurrentDictionary<long, (decimal Lower, decimal Upper)> gridResolvedRangeByBotId =
            new ConcurrentDictionary<long, (decimal Lower, decimal Upper)>();
        private readonly ConcurrentDictionary<long, (long RoundId, decimal Equity)> lastEquitySnapshotByBotId =
            new ConcurrentDictionary<long, (long RoundId, decimal Equity)>();

        protected string currentMonitorAttemptDiscriminator = string.Empty;

        // Symbols actually BUY/HOLD traded this monitor round
        // (updated in MakeTradeDecision); input to the benchmark capture.
        // Plus the continuous benchmark's session basket (the candidates, in
        // startup order, and the fill-tradable subset) plan/contract
        // session_buy_hold_mark — cleared at round start like the traded set.
        // Queried benchmark universe, persisted into session metadata for post-session capture.
        private System.Collections.Generic.List<string> sessionBuyHoldBenchmarkCandidates = new System.Collections.Generic.List<string>();
        // FILL-TRADABLE union the orchestrator sets in MakeTradeDecision.
        private System.Collections.Generic.List<string> sessionBuyHoldBenchmarkSymbols = new System.Collections.Generic.List<string>();
        private string sessionBuyHoldBenchmarkMode = string.Empty;
        private long sessionBuyHoldBenchmarkCaptureEveryRounds = 1;

        // The orchestrator publishes the single frozen classification its
        // entry/exit gates used that round; consumers read it instead of re-classifying.
        protected MarketRegime currentRoundRegime = MarketRegime.Sideways;

        /// <summary>Regime-aware symbol universe (moving-window quote-volume ranking). Loaded at session start,
        /// refreshed on a timer, and consulted per round by BotManager.EffectiveSymbols. Empty (the default for
        /// tests and when the ranking feed is unavailable) means "no restriction — the legacy candidate list".</summary>
        protected volatile RegimeSymbolUniverse regimeUniverse = RegimeSymbolUniverse.Empty;

        // Bounded per-session prediction work counters. They are atomic
        // because reliability mirrors are now warmed and persisted across a bounded parallel
        // batch; the previous 24-slot/key-count cap and convert-all enumeration no longer apply.
        protected readonly PredictionWorkCounters predictionWorkCounters = new PredictionWorkCounters();
        // Cross-round cache of GetPrediction's inputs — the memoized full set,
        // demand, and prediction-store BOUNDARY within a {symbols, interval, kind} fingerprint
        // (PredictionWarmupStore.TryAcquire). A warmup_not_needed terminal restores the persisted
        // load package as local state, lets the tick short-circuit before any
        // archive/network/prediction recomputation, and refetches only the incremental tail
        // since the stored captured end. Executing work attaches through a bounded wait.
        protected readonly PredictionWarmupStore predictionWarmupStore = new PredictionWarmupStore();

        // Bots are usually assigned one symbol, so the serialized one-symbol slice
        // is the expected shape rather than the previous pathological "defensive" case. Keep the
        // fallback factually labelled only until its one-time diagnostic has been emitted.
        private readonly ConcurrentDictionary<long, byte> historyWindowFallbackLogged =
            new ConcurrentDictionary<long, byte>();

        // Session startup progress: backend-owned milestones fetched by GetCurrentBotStatistics().
        protected readonly RunStartupReporter startupReporter = new RunStartupReporter();

        // Symbols whose fetch came back empty (delisted / new / low-liquidity), persisted across simulations
        // so the warm-up log names each unavailable symbol exactly once per process lifetime. Case-insensitive
        // matching keeps the dedupe robust against mixed-case ticker conventions across exchanges.
        private ConcurrentDictionary<string, byte> missingHistorySymbols =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        // The runtime bot's ladder level store.
        protected ILadderLevelStore activeLadderStore = SqliteLadderLevelStore.Instance;
        private List<string> backtestSymbolOrder = new List<string>();

        private List<BacktestSkippedSymbol> backtestSkippedSymbols = new List<BacktestSkippedSymbol>();

        private string backtestRunId = string.Empty;

        // Per-session Alpaca market-clock cache.
        // Refreshed lazily at most once per
        // PdtGuardService.MarketClockRefreshInterval (5 min by default).
        private DateTime marketClockFetchedAtUtc = DateTime.MinValue;
        private DateTime lastLoggedNextOpenUtc = DateTime.MinValue;

        // Per-session PDT trailing-window count.
        // Refreshed every monitor round when the engine
        // is on Alpaca and the market is open.
        private readonly PdtGuardService pdtGuard = new PdtGuardService();
        private DateTime pdtSessionsFetchedAtUtc = DateTime.MinValue;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionString">Primary database connection string</param>
        /// <param name="sessionConnectionString">Connection string used when running a trading session</param>
        /// <param name="themeOptionsList">Available theme options which are loaded at startup</param>
        /// <param name="marketOptionsList">Available market options which are loaded at startup</param>
        public Analyzer(string connectionString, string sessionConnectionString, List<MelriVelOptionsViewModel> themeOptionsList, List<MelriVelOptionsViewModel> marketOptionsList, List<MelriVelOptionsViewModel> mathCoprocessorOptionsList, ILogger logger, MelriVelSettings set = null, int? roundLimit = null)
        {
            this.stopRequested = false;
            this.loadingBacktestHistory = false;
            // lastRun starts two days in the past so nothing time-gated on it waits at start-up.
            this.lastRun = DateTime.Now.AddDays(-2);
            this.logger = logger;
            this.currentStatus = StatusType.StartingUp;
            this.currentComms = CommStatusType.NoIO;
            this.settings = set;
            // The server time offset starts at one hour until something else sets it.
            this.serverTimeOffset = new TimeSpan(1, 0, 0);
            this.marketOptions = marketOptionsList;
            this.mathCoprocessorOptions = mathCoprocessorOptionsList;
            this.themeOptions = themeOptionsList;
            this.iteration = 0;
            this.sessionStartedAt = DateTime.MinValue;
            this.monitorRoundCount = 0;
            this.monitorRoundAttemptSequence = 0;
            this.currentMonitorAttemptDiscriminator = string.Empty;
            // The refresh clock is set five years back so the first symbol refresh is always due
            // at once.
            this.lastSymbolRefresh = DateTime.Now.AddYears(-5);
            this.proceeds = 0;
            this.symbolCache = new SymbolHistoryCache(RetrieveSymbolHistoryAsync);
            this.scenarioCache = new Dictionary<string, List<SymbolHistory>>();

            this.backtestRunContext = null;

            dbConnectionString = connectionString;
            dbSessionConnectionString = sessionConnectionString;
            // A round limit of zero or less is stored as null, meaning no limit.
            this.roundLimit = roundLimit.HasValue && roundLimit.Value > 0 ? roundLimit : null;
            this.startupReporter.PhaseChanged = snapshot =>
                this.logger.LogInformation(WarmupTelemetry.StartupPhase(snapshot));
            // Both databases are initialised and any pending market purge is drained before the
            // constructor returns.
            InitializeDB();
        }

        /// <summary>
        /// Initialize the trading database
        /// </summary>
        protected void InitializeDB()
        {
            // TradeBot
            TradeBot.Init(this.dbConnectionString);
            TradeBotIndicator.Init(this.dbConnectionString);
            TickerSymbol.Init(this.dbConnectionString);
            // Persisted-watchlist cache.
            // Separate from TickerSymbol so the
            // archived .lit DB still carries the
            // current-watchlist top-N rows unchanged.
            WatchedSymbol.Init(this.dbConnectionString);
            OrderReceipt.Init(this.dbConnectionString);
            LiveOrderIntentClaim.Init(this.dbConnectionString);
            LiveFillEffect.Init(this.dbConnectionString);
            MarketPurgeWork.Init(this.dbConnectionString);
            SymbolHistory.Init(this.dbConnectionString);
            HistoricalCandleCache.Init(this.dbConnectionString);
            // Brings up the per-session bot weight ledger so
            // round-deltas from the SignalR rebalance handler have somewhere to land.
            TradeBotWeight.Init(this.dbConnectionString);
            OptimizationRun.Init(this.dbConnectionString);
            OptimizationResult.Init(this.dbConnectionString);

            // Session DB
            InitializeSessionDB();
            // A purge that does not finish does not stop construction; it is only logged. The same
            // drain runs again at the start of every settings update.
            if (!DrainPendingMarketPurge())
            {
                this.logger.LogError("Analyzer startup is blocked by incomplete market purge work.");
            }
        }

        protected void InitializeSessionDB()
        {
            // Session results
            TradeBotHistory.Init(this.dbSessionConnectionString);
            BotTickerPrediction.Init(this.dbSessionConnectionString);
            SessionInformation.Init(this.dbSessionConnectionString);
            TradeBotLadderLevel.Init(this.dbSessionConnectionString);
            LiveFillEffectApplication.Init(this.dbSessionConnectionString);
            SimulatedTradesLog.Init(this.dbSessionConnectionString);
            SessionBuyHoldBenchmarkPoint.Init(this.dbSessionConnectionString);
            SessionBuyHoldBenchmarkMetadata.Init(this.dbSessionConnectionString);
            // Per-run price-candle series captured at
            // backtest-write time so session stays replayable after the
            // downloaded base archive is purged.
            BacktestRunCandle.Init(this.dbSessionConnectionString);
            // Durable per-(sim, symbol) historical-detail
            // payload — makes every resumed-backtest checkpoint restorable.
            BacktestRunCheckpoint.Init(this.dbSessionConnectionString);
            AnalyzerRunCheckpoint.Init(this.dbSessionConnectionString);
        }

        protected void ClearSessionDB()
        {
            TradeBotHistory.Clear(this.dbSessionConnectionString);
            BotTickerPrediction.Clear(this.dbSessionConnectionString);
            SessionInformation.Clear(this.dbSessionConnectionString);
            TradeBotLadderLevel.Clear(this.dbSessionConnectionString);
            SessionBuyHoldBenchmarkPoint.Clear(this.dbSessionConnectionString);
            SessionBuyHoldBenchmarkMetadata.Clear(this.dbSessionConnectionString);
            BacktestRunCandle.Clear(this.dbSessionConnectionString);
            BacktestRunCheckpoint.Clear(this.dbSessionConnectionString);
            AnalyzerRunCheckpoint.Clear(this.dbSessionConnectionString);
        }

        /// <summary>
        /// Resolves the archive directory from the session connection string.
        /// </summary>
        public string GetArchivePath()
        {
            // Only the first non-empty "Data Source=" segment is used; the archive folder is its
            // sibling. For example "Data Source=/data/session.db;Mode=ReadWrite" gives
            // "/data/archive/". With no Data Source segment the result is null, and callers treat
            // that as "no archive".
            foreach (var part in dbSessionConnectionString.Split(";").Where(p => !string.IsNullOrEmpty(p) && p.StartsWith("Data Source=")))
            {
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(part.Substring("Data Source=".Length).Replace(";", "")), "archive/");
            }
            return null;
        }

        /// <summary>
        /// Factory method for the correct market exchange. This is the decision tree for this application.
        /// </summary>
        public virtual MarketConnection GetMarketConnection()
        {
            // The market name is matched case-insensitively. A null settings object, a null market
            // or an unrecognised name all fall through to the Binance connection.
            return this.settings?.Market?.ToLowerInvariant() switch
            {
                "bitfinex"     => new MarketConnectionBitfinex(this.logger),
                "kucoin"       => new MarketConnectionKuCoin(this.logger),
                "kraken"       => new MarketConnectionKraken(this.logger),
                "gateio"       => new MarketConnectionGateIo(this.logger),
                "okex"         => new MarketConnectionOKEx(this.logger),
                "mexc"         => new MarketConnectionMEXC(this.logger),
                "bitstamp"     => new MarketConnectionBitstamp(this.logger),
                "gemini"       => new MarketConnectionGemini(this.logger),
                "bybit"        => new MarketConnectionBybit(this.logger),
                "huobi"        => new MarketConnectionHuobi(this.logger),
                "coinbase"     => new MarketConnectionCoinbase(this.logger),
                "cryptocom"    => new MarketConnectionCryptoCom(this.logger),
                "alpaca"       => new MarketConnectionAlpaca(this.logger, false, this.settings),
                "alpaca-paper" => new MarketConnectionAlpaca(this.logger, true, this.settings),
                "etrade"       => new MarketConnectionETrade(this.logger, this.settings, this.dbConnectionString),
                _              => new MarketConnectionBinance(this.logger),
            };
        }

        public SessionDataViewModel GetSessionData(string fileName)
        {
            // The name must be "Session_" plus 8 digits, a dash and 4 digits. It therefore cannot
            // hold path separators or "..", so the combined path stays inside the archive
            // directory. Any other name returns null before the disk is touched.
            if (!System.Text.RegularExpressions.Regex.IsMatch(fileName, @"^Session_\d{8}-\d{4}$"))
            {
                return null;
            }
            var archivePath = GetArchivePath();
            if (archivePath == null)
            {
                return null;
            }
            var filePath = System.IO.Path.Combine(archivePath, fileName + ".lit");
            if (!System.IO.File.Exists(filePath)) return null;
            var connStr = "Data Source=" + filePath;
            try
            {
                var predictions = BotTickerPrediction.GetAll(connStr);
                // This computes the best predicted gain per symbol as (Actual - Current) /
                // Current. For example Current 100 and Actual 103 give 0.03. Rows with Current <=
                // 0 are left out so the division never sees zero or a negative base.
                var maxGainBySymbol = predictions
                    .Where(p => p.Current > 0)
                    .GroupBy(p => p.Symbol)
                    .ToDictionary(g => g.Key, g => g.Max(p => (p.Actual - p.Current) / p.Current));
                // A symbol is kept whole or dropped whole. If any of its predictions beat 2%
                // (0.02), all of that symbol's rows are returned, not only the rows above the
                // threshold.
                var highGainPredictions = predictions
                    .Where(p => maxGainBySymbol.ContainsKey(p.Symbol) && maxGainBySymbol[p.Symbol] > 0.02m)
                    .ToList();
                // The same Init calls used for live databases are run against the archive so the
                // GetAll reads below find these tables in this file.
                TradeBot.Init(connStr);
                TradeBotWeight.Init(connStr);
                SessionInformation.Init(connStr);
                SessionBuyHoldBenchmarkPoint.Init(connStr);
                SessionBuyHoldBenchmarkMetadata.Init(connStr);
                var archivedIndicators = TradeBotIndicator.GetAll(connStr);
                // A null bot list is treated as empty so the view model always gets a list.
                var bots = TradeBot.GetAll(connStr) ?? new List<TradeBot>();
                // Build using the shared From() factory so the archived bots map the same
                // fields as the live ones.
                var botViewModels = bots
                    .Select(b => MelriVelBotViewModel.From(
                        b,
                        archivedIndicators.Where(i => i.BotId == b.Id).ToList()))
                    .ToList();
                var buyHoldBenchmarkPoints = SessionBuyHoldBenchmarkPoint.GetAll(connStr) ?? new List<SessionBuyHoldBenchmarkPoint>();
                var buyHoldBenchmarkMetadata = SessionBuyHoldBenchmarkMetadata.GetAll(connStr).FirstOrDefault();
                // Stored metadata wins. Without it, the symbol order is rebuilt from the benchmark
                // points as they first appear.
                var buyHoldBenchmarkSymbols = buyHoldBenchmarkMetadata != null && !string.IsNullOrWhiteSpace(buyHoldBenchmarkMetadata.Symbols)
                    ? SplitSymbolCsv(buyHoldBenchmarkMetadata.Symbols)
                    : DistinctSymbolsInOrder(buyHoldBenchmarkPoints.Select(p => p.Symbol));
                // A blank stored mode falls back to inferring the mode from the archived bots.
                var buyHoldBenchmarkMode = buyHoldBenchmarkMetadata != null && !string.IsNullOrWhiteSpace(buyHoldBenchmarkMetadata.Mode)
                    ? buyHoldBenchmarkMetadata.Mode
                    : InferBuyHoldBenchmarkMode(bots);
                // Missing metadata or a null Capped gives false; only a positive value counts as
                // capped.
                var buyHoldBenchmarkCapped = buyHoldBenchmarkMetadata?.Capped > 0;

                var sessionInfo = SessionInformation.GetAll(connStr);
                var sessionInformation = sessionInfo.FirstOrDefault();
                return new SessionDataViewModel
                {
                    fileName = fileName,
                    sessionInfo = sessionInfo,
                    predictions = highGainPredictions,
                    tradeBotHistory = TradeBotHistory.GetAll(connStr),
                    indicators = archivedIndicators,
                    // Provenance / configuration present in this archive — shown as a
                    // "Session details" panel so past runs stay interpretable. Intentionally NOT
                    // the root row's credentials, which are never served.
                    market = sessionInformation?.Market ?? string.Empty,
                    effectiveWatchedSymbols = SplitSymbolCsv(sessionInformation?.EffectiveWatchedSymbols ?? string.Empty),
                    sessionIntervalMinutes = sessionInformation == null
                        ? 0
                        : (int)Math.Min(Math.Max(sessionInformation.SessionIntervalMinutes, 0L), int.MaxValue),
                    bots = botViewModels,
                    weights = TradeBotWeight.GetAll(connStr),
                    buyHoldBenchmarkPoints = buyHoldBenchmarkPoints,
                    buyHoldBenchmarkSymbols = buyHoldBenchmarkSymbols,
                    buyHoldBenchmarkMode = buyHoldBenchmarkMode,
                    buyHoldBenchmarkCapped = buyHoldBenchmarkCapped
                };
            }
            catch (Exception ex)
            {
                // Any read failure on the archive is logged and turned into null, so a damaged
                // file looks the same to callers as a missing one.
                this.logger.LogError(ex, "GetSessionData error for " + fileName + ": " + ex.Message);
                return null;
            }
        }

        public bool DeleteSession(string fileName)
        {
            // This uses the same name pattern as GetSessionData, so only files named like session
            // archives inside the archive directory can be deleted. A name that does not match
            // returns false.
            if (!System.Text.RegularExpressions.Regex.IsMatch(fileName, @"^Session_\d{8}-\d{4}$"))
            {
                return false;
            }
            var archivePath = GetArchivePath();
            if (archivePath == null)
            {
                return false;
            }
            var filePath = System.IO.Path.Combine(archivePath, fileName + ".lit");
            if (!System.IO.File.Exists(filePath))
            {
                return false;
            }
            using (var conn = new SqliteConnection("Data Source=" + filePath))
            {
                // Pooled SQLite connections can keep the archive file open, so the pool for this
                // exact connection string is cleared before deleting. On platforms that lock open
                // files, the delete would otherwise throw while the file is still in use.
                SqliteConnection.ClearPool(conn);
            }
            System.IO.File.Delete(filePath);
            return true;
        }

        public List<MelriVelOptionsViewModel> GetMarketOptions()
        {
            return this.marketOptions ?? new List<MelriVelOptionsViewModel>();
        }

        public List<MelriVelOptionsViewModel> GetMathCoprocessorOptions()
        {
            return this.mathCoprocessorOptions ?? new List<MelriVelOptionsViewModel>();
        }

        public List<MelriVelOptionsViewModel> GetThemeOptions()
        {
            return this.themeOptions ?? new List<MelriVelOptionsViewModel>();
        }

        public void ClearCaches()
        {
            // New cache objects are assigned instead of clearing the existing ones, so anything
            // still holding the old instances keeps a consistent view.
            scenarioCache = new Dictionary<string, List<SymbolHistory>>();
            // Start over with a fresh SymbolHistoryCache.
            symbolCache = new SymbolHistoryCache(RetrieveSymbolHistoryAsync);
        }

        public void OnMarketChanged()
        {
            // Fresh Install / market switch must purge EVERY on-disk archive:
            // SymbolHistory (per-symbol candle payloads), HistoricalCandleCache
            // (cold-start mirror of the candle history), TickerSymbol
            // (current-watchlist snapshot), and prediction warm-up blobs.
            SymbolHistory.DeleteAll(this.dbConnectionString);
            HistoricalCandleCache.PurgeAll(this.dbConnectionString);
            TickerSymbol.ReplaceAll(new List<TickerSymbol>(), this.dbConnectionString);
            // The prediction warm-up store is cleared here too, so stored prediction inputs cannot
            // be reused across markets.
            this.predictionWarmupStore.Clear();
            ClearCaches();
            // Pushing the refresh clock five years back makes the next round reload the symbol
            // list for the new market.
            lastSymbolRefresh = DateTime.Now.AddYears(-5);
            iteration = 0;
        }

        private bool DrainPendingMarketPurge()
        {
            var purge = new Services.MarketPurgeService(this.dbConnectionString, this.logger);
            // The steps are numbered 0 to 6 and each one reports success as a bool. The service
            // can therefore resume from the first step that has not finished when a purge was
            // interrupted.
            return purge.Drain(new List<Services.MarketPurgeStep>
            {
                new(0, "SymbolHistory",
                    () => SymbolHistory.DeleteAll(this.dbConnectionString)),
                new(1, "HistoricalCandleCache",
                    () => { HistoricalCandleCache.PurgeAll(this.dbConnectionString); return true; }),
                new(2, "TickerSymbol",
                    () => TickerSymbol.ReplaceAll(new List<TickerSymbol>(), this.dbConnectionString)),
                new(3, "AnalyzerCaches", () => { ClearCaches(); return true; }),
                new(4, "SymbolRefreshClock", () =>
                {
                    this.lastSymbolRefresh = DateTime.Now.AddYears(-5);
                    return true;
                }),
                new(5, "Iteration", () => { this.iteration = 0; return true; }),
                new(6, "StorageCaches", () =>
                {
                    // Cached storage values are reset last, after the on-disk data and in-memory
                    // state are cleared.
                    Services.MelriVelage.ResetCache();
                    return true;
                })
            });
        }

        /// <summary>
        /// Applies a validated settings request. Returns both a code and a displayable message
        /// so the dedicated API can use the code while the legacy MVC endpoint keeps its text body.
        /// </summary>
        internal async Task<(string ErrorCode, string ErrorMessage)> ApplySettingsUpdateAsync(
            MelriVelSettingsViewModel request,
            bool isAuthenticated,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // An unfinished purge from an earlier market change must complete before any new
            // setting is applied. Otherwise two market switches could interleave their cleanup.
            if (!DrainPendingMarketPurge())
            {
                return (SETTINGS_PURGE_INCOMPLETE_CODE,
                    "A previous market change is still clearing cached data. Retry after the purge completes.");
            }
            // Read the row before mutating its cached viewmodel. A MainController singleton is
            // shared across HTTP requests; mutating before we knew whether the request was valid could
            // leak credentials from one user's settings submission into the next settings load.
            var previous = MelriVelSettings.Get(this.dbConnectionString) ?? new MelriVelSettings();
            var previousMarket = previous.Market ?? string.Empty;

            // Auth gate: if credentials exist, require authentication
            if ((!string.IsNullOrWhiteSpace(previous.UserPassword) || !string.IsNullOrWhiteSpace(previous.UserPasswordSalt))
                && !isAuthenticated)
            {
                return (SETTINGS_AUTH_REQUIRED_CODE, "Sign in to change settings.");
            }

            // An empty market in the request means "no change". The comparison ignores case, so
            // "Kraken" against "kraken" is not a change.
            var marketChanged = !string.IsNullOrEmpty(request.market)
                && !string.Equals(previous.Market, request.market, StringComparison.OrdinalIgnoreCase);

            // Free Fall 1: while a trading session is running (or a backtest is mid-flight), refuse
            // a market change. Switching markets while a live backtest or session streams tick data
            // would orphan running bots under a market context they were not opened against.
            if (marketChanged)
            {
                var currentMode = previous.CurrentTradingMode ?? string.Empty;
                // A change is refused while a backtest context exists or the stored mode is any
                // trading or backtesting mode.
                if (backtestRunContext != null
                    || currentMode == MelriVelSettings.TradingMode.Trading.ToString()
                    || currentMode == MelriVelSettings.TradingMode.TradingSimulated.ToString()
                    || currentMode == MelriVelSettings.TradingMode.Backtesting.ToString())
                {
                    return (LIFECYCLE_SESSION_ACTIVE_CODE,
                        "Stop the running session or backtest before changing market settings.");
                }
                // Also refuse if any OrderReceipt is in a non-terminal state. Market
                // switch wipes weights/settings the reconcile worker uses to map symbol-to-bot;
                // a PENDING_SUBMIT or SUBMITTED receipt's bot would no longer be found and the
                // receipt would leak as orphaned in the legacy market. SUBMITTED_UNKNOWN is the
                // sharpest variant: the restart-recovery path now wakes it, and switching
                // markets while it is in flight makes the receipt unrecoverable.
                List<OrderReceipt> liveReceipts;
                // Receipts are read under the same lock the live-order writers use, so the count
                // reflects a consistent state.
                lock (this.liveOrderDbLock)
                {
                    liveReceipts = OrderReceipt.GetLiveOrderReconciliationCandidates(this.dbConnectionString);
                }
                // Any live reconciliation candidate blocks the market switch, however few there
                // are.
                if (liveReceipts.Count > 0)
                {
                    return ("LIVE_ORDERS_PENDING",
                        $"Cannot change market while {liveReceipts.Count} live order(s) are still reconciling. Wait for them to settle first.");
                }
            }

            // This is the last cancellation point before the request starts to be resolved and
            // applied.
            ct.ThrowIfCancellationRequested();

            // Resolve secret fields against the explicit operation. Empty is only a display placeholder.
            var (marketWalletOp, marketWalletErr) = ResolveSecretOp(request.marketWalletOp, request.marketWallet, "marketWallet");
            var (marketAPISecOp, marketAPISecErr) = ResolveSecretOp(request.marketAPISecOp, request.marketAPISec, "marketAPISec");
            var (dataAPIOp, dataAPIErr) = ResolveSecretOp(request.dataAPIOp, request.dataAPI, "dataAPI");
            var (dataAPISecOp, dataAPISecErr) = ResolveSecretOp(request.dataAPISecOp, request.dataAPISec, "dataAPISec");
            // The first failing field, in the order shown, is the one reported. No field is
            // changed when any field fails.
            var valErr = marketWalletErr ?? marketAPISecErr ?? dataAPIErr ?? dataAPISecErr;
            if (valErr != null)
            {
                return (SETTINGS_INVALID_REQUEST_CODE, valErr);
            }

            // When the operator is leaving the market they're on AND the credentials stay
            // unchanged, refuse unless the clearing of those credentials was confirmed.
            // 'preserve' on either credential field counts as unchanged too.
            if (marketChanged
                && marketWalletOp == "preserve"
                && marketAPISecOp == "preserve"
                && (!string.IsNullOrEmpty(previous.MarketWallet) || !string.IsNullOrEmpty(previous.MarketAPISec))
                && !request.confirmClearCredentials)
            {
                return (SETTINGS_CONFIRM_CREDENTIAL_CLEAR_CODE,
                    $"Switching to {request.market} discards the credentials saved for {previous.Market}. Confirm to continue.");
            }

            // Switching markets invalidates the marketWallet/marketAPISec
            // values stored under the previous exchange, so unless new ones are supplied those two
            // fields are blanked. DataAPI/DataAPISec are NOT affected.
            if (!string.IsNullOrEmpty(request.market))
            {
                previous.Market = request.market;
                // Explicit per-field operations. 'preserve' keeps the stored value,
                // 'clear' blanks it, 'replace' overwrites with the supplied value. Back-compat:
                // empty op + non-empty value is treated as 'replace'.
                if (marketWalletOp == "replace")
                {
                    previous.MarketWallet = request.marketWallet;
                    // MarketAPI always mirrors MarketWallet, so they are written and cleared
                    // together.
                    previous.MarketAPI = request.marketWallet;
                }
                else if (marketWalletOp == "clear" || marketChanged)
                {
                    previous.MarketWallet = string.Empty;
                    previous.MarketAPI = string.Empty;
                }
                if (marketAPISecOp == "replace")
                {
                    // The key is normalised for Coinbase using the market being switched to. The
                    // branch without a market below uses the stored market instead.
                    previous.MarketAPISec = string.Equals(request.market, "coinbase", StringComparison.OrdinalIgnoreCase)
                        ? Services.MarketConnectionCoinbase.NormalizeCoinbasePrivateKeyPem(request.marketAPISec)
                        : request.marketAPISec;
                }
                else if (marketAPISecOp == "clear" || marketChanged)
                {
                    previous.MarketAPISec = string.Empty;
                }
            }
            else
            {
                // No market in this request — apply the explicit operations directly.
                if (marketWalletOp == "replace")
                {
                    previous.MarketWallet = request.marketWallet;
                    previous.MarketAPI = request.marketWallet;
                }
                else if (marketWalletOp == "clear")
                {
                    previous.MarketWallet = string.Empty;
                    previous.MarketAPI = string.Empty;
                }
                if (marketAPISecOp == "replace")
                {
                    previous.MarketAPISec = string.Equals(previous.Market, "coinbase", StringComparison.OrdinalIgnoreCase)
                        ? Services.MarketConnectionCoinbase.NormalizeCoinbasePrivateKeyPem(request.marketAPISec)
                        : request.marketAPISec;
                }
                else if (marketAPISecOp == "clear")
                {
                    previous.MarketAPISec = string.Empty;
                }
            }

            // Data Provider credentials operate independently — DataAPI/DataAPISec are the same key
            // across all markets, so the market-change branch above doesn't blank them.
            if (dataAPIOp == "replace")
            {
                previous.DataAPI = request.dataAPI;
            }
            else if (dataAPIOp == "clear")
            {
                previous.DataAPI = string.Empty;
            }
            if (dataAPISecOp == "replace")
            {
                previous.DataAPISec = request.dataAPISec;
            }
            else if (dataAPISecOp == "clear")
            {
                previous.DataAPISec = string.Empty;
            }

            // Only display-choice preferences (Math Processor / Skin) flow through this request now.
            if (!string.IsNullOrEmpty(request.preferredMathProcessor))
            {
                previous.PreferredMathProcessor = request.preferredMathProcessor;
            }
            if (!string.IsNullOrEmpty(request.preferredTheme))
            {
                previous.PreferredTheme = request.preferredTheme;
            }

            // The hook runs and is awaited only for a market change, before anything is committed.
            if (marketChanged && this.SettingsBeforeCommitAsync != null)
            {
                await this.SettingsBeforeCommitAsync();
            }

            try
            {
                if (marketChanged)
                {
                    // A market change commits the settings together with the pending purge work,
                    // so an interrupted purge can be found and finished later. A plain save only
                    // reports failure through its return value.
                    new MarketPurgeService(this.dbConnectionString, this.logger).CommitSettingsAndWork(
                        previous, previousMarket, previous.Market);
                }
                else if (!MelriVelSettings.Save(previous, this.dbConnectionString))
                {
                    return (SETTINGS_SAVE_FAILED_CODE, "Could not persist the updated settings. Please retry.");
                }
            }
            catch (Exception saveEx)
            {
                this.logger.LogError(saveEx, "Settings save failed: {Message}", saveEx.Message);
                return (SETTINGS_SAVE_FAILED_CODE, "Could not persist the updated settings. Please retry.");
            }

            if (marketChanged)
            {
                // Run the committed market work immediately. If this attempt is interrupted,
                // the retained row lets the next settings request or the next session drain finish.
                if (!DrainPendingMarketPurge())
                {
                    // The settings are reloaded even on this partial failure so the in-memory copy
                    // matches what was saved.
                    await GetSettings();
                    return (SETTINGS_PURGE_INCOMPLETE_CODE,
                        "Settings were saved, but clearing the previous market's cached data did not finish. Retry this settings request.");
                }
            }
            else if (!string.IsNullOrEmpty(request.preferredMathProcessor) || !string.IsNullOrEmpty(request.preferredTheme))
            {
                // When the market is unchanged, the storage cache is reset only for theme or math
                // processor changes; the market-change path already resets it through purge step
                // 6.
                Services.MelriVelage.ResetCache();
            }

            await GetSettings();
            return (null, null);
        }

        /// <summary>
        /// preserve=keep, clear=clear, replace=new value. Without an operation a
        /// non-empty value means replace and an empty one means preserve.
        /// </summary>
        private static (string resolvedOp, string validationError) ResolveSecretOp(string requestedOp, string value, string fieldName)
        {
            // The operation is trimmed and lower-cased, so " Replace " is read as "replace". A
            // null operation is treated as empty.
            var op = (requestedOp ?? string.Empty).Trim().ToLowerInvariant();
            if (op.Length == 0)
            {
                // Back-compat: older callers that don't yet send the *Op fall through to the
                // legacy 'empty-is-preserve' behavior so we don't break already-deployed clients.
                return (string.IsNullOrEmpty(value) ? "preserve" : "replace", null);
            }
            switch (op)
            {
                case "preserve":
                case "clear":
                    return (op, null);
                case "replace":
                    if (string.IsNullOrEmpty(value))
                    {
                        // On an error the result is "preserve" together with a message. The caller
                        // returns on the message, so nothing is written for that field.
                        return ("preserve", $"'{fieldName}' was marked for replacement but no value was supplied.");
                    }
                    return ("replace", null);
                default:
                    // An unknown operation is rejected rather than guessed at. The message echoes
                    // the operation as it was sent, not the normalised one.
                    return ("preserve", $"'{fieldName}' has an unknown operation '{requestedOp}'. Use preserve, replace, or clear.");
            }
        }
    }
}
