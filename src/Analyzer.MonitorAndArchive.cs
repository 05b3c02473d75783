/*
 * Runs monitor-only rounds that re-check held positions for exits, and archives a finished session
 * into a new timestamped SQLite file with one summary row per bot. RunMonitorRoundAsync passes
 * through a series of gates (cancellation, held bots, valid symbols, market hours) before calling
 * RunPredictionsForRound in exit-only mode. It then turns the shared currentRoundOutcome field,
 * which that call may change, into a MonitorRoundExecution. ArchiveSession reads the session
 * tables, derives drawdown, final funds and backtest metrics for each bot, writes everything into
 * the archive file, and only then clears the session database. CaptureSellOutcomeAsync turns a
 * live sell task into a value that holds either the result or the exception.
 */
using System.Globalization;
using MelriVel.Data;
using MelriVel.Services;
using MelriVel.Services.Backtest;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MelriVel
{
    public partial class Analyzer
    {
        /// <summary>
        /// Returns a result code, the counts of bots, symbols and due holdings, and a short reason
        /// tag. The gates run in a fixed order and each one returns early, so a counter stays 0
        /// when its gate was never reached. For example, when the market is closed the bot and
        /// symbol counts are filled in but due holdings stays 0.
        /// </summary>
        private async Task<MonitorRoundExecution> RunMonitorRoundAsync(
            IEnumerable<TradeBot> tradeBots,
            CancellationToken token)
        {
            // Checked before any selection work so that a stop request costs nothing.
            if (token.IsCancellationRequested || stopRequested)
                return new MonitorRoundExecution(MonitorRoundResult.Cancelled, 0, 0, 0, "cancelled-before-start");

            // Which bots count as holders depends on the current trading mode; a null settings
            // object passes a null mode through.
            var monitorBots = SelectMonitorBots(settings?.CurrentTradingMode, tradeBots);

            if (monitorBots.Count == 0)
                return new MonitorRoundExecution(MonitorRoundResult.NoEligibleHoldings, 0, 0, 0, "no-active-holdings");

            // A bot can be selected and still yield no symbol here, which is reported separately
            // as "no-valid-held-symbols".
            var monitorSymbols = BuildMonitorSymbols(monitorBots, settings?.Market);

            if (monitorSymbols.Count == 0)
                return new MonitorRoundExecution(MonitorRoundResult.NoEligibleHoldings, monitorBots.Count, 0, 0,
                    "no-valid-held-symbols");

            // Sets the shared status field as a side effect, so the UI or caller sees MarketClosed
            // even though no round ran.
            if (await IsMarketClosedNowAsync(GetMarketConnection()))
            {
                currentStatus = StatusType.MarketClosed;
                return new MonitorRoundExecution(MonitorRoundResult.MarketClosed, monitorBots.Count,
                    monitorSymbols.Count, 0, "market-closed");
            }

            logger.LogInformation(
                $"MonitorRoundStarted: mode={settings?.CurrentTradingMode} round={iteration} " +
                $"bots={monitorBots.Count} symbols={monitorSymbols.Count}.");

            // Snapshot of each bot's staked quantity before the round, handed to
            // CountDueMonitorHoldings so it can compare with the state after the round.
            // ToDictionary throws if two bots share an Id.
            var startingStakeByBotId = monitorBots.ToDictionary(bot => bot.Id, bot => bot.GetStakedPurchaseQty());
            // Reset before the round because RunPredictionsForRound may overwrite it with Skipped
            // or Failed, and the checks below read it afterwards.
            currentRoundOutcome = AnalyzerRoundOutcome.Completed;
            // The atomic counter plus the current UTC ticks make a tag that differs for each
            // attempt, for example "monitor:3:<ticks>".
            var monitorAttemptCounter = Interlocked.Increment(ref monitorRoundAttemptSequence);
            currentMonitorAttemptDiscriminator = string.Create(CultureInfo.InvariantCulture,
                $"monitor:{monitorAttemptCounter}:{DateTime.UtcNow.Ticks}");
            try
            {
                await RunPredictionsForRound(monitorBots, monitorSymbols, false, AnalyzerRoundKind.MonitorExitOnly);
            }
            finally
            {
                // Cleared in finally so that a throwing round cannot leave a stale monitor tag
                // behind for work that runs later.
                currentMonitorAttemptDiscriminator = string.Empty;
            }

            // A cancellation during the round takes precedence over whatever outcome the round
            // recorded.
            if (token.IsCancellationRequested || stopRequested)
                return new MonitorRoundExecution(MonitorRoundResult.Cancelled, monitorBots.Count, monitorSymbols.Count,
                    CountDueMonitorHoldings(monitorBots, startingStakeByBotId), "cancelled-during-round");

            if (currentRoundOutcome == AnalyzerRoundOutcome.Skipped)
                return new MonitorRoundExecution(MonitorRoundResult.Skipped, monitorBots.Count, monitorSymbols.Count,
                    CountDueMonitorHoldings(monitorBots, startingStakeByBotId), "analysis-skipped");

            if (currentRoundOutcome == AnalyzerRoundOutcome.Failed)
                return new MonitorRoundExecution(MonitorRoundResult.Failed, monitorBots.Count, monitorSymbols.Count,
                    CountDueMonitorHoldings(monitorBots, startingStakeByBotId), "analysis-failed");

            // Counts only completed monitor rounds; ArchiveSession copies this same field into
            // each bot's MonitorRounds.
            var monitorCount = Interlocked.Increment(ref monitorRoundCount);
            return new MonitorRoundExecution(MonitorRoundResult.Completed, monitorBots.Count, monitorSymbols.Count,
                CountDueMonitorHoldings(monitorBots, startingStakeByBotId), $"completed-{monitorCount}");
        }

        /// <summary>
        /// Copies the current session into "&lt;archive path&gt;/Session_yyyyMMdd-HHmm.lit", then
        /// clears the session database and the buy-and-hold benchmark state. If any step throws
        /// before the end, the clearing is not reached and the session data stays in place.
        /// </summary>
        public async Task ArchiveSession(List<TradeBot> tradeBots)
        {
            var archivePath = GetArchivePath();

            // Only the "Data Source=" parts of the connection string whose file exists start an
            // archive; if there are none, the method does nothing at all.
            var dbConnections = dbSessionConnectionString.Split(";");

            foreach (var dbConnection in dbConnections.Where(p =>
                         !string.IsNullOrEmpty(p) && p.StartsWith("Data Source=")))
                if (File.Exists(dbConnection.Substring("Data Source=".Length).Replace(";", "")))
                {
                    // The name has minute resolution, so two archives made in the same minute get
                    // the same file name.
                    var sessionFile = $"Session_{DateTime.Now.ToString("yyyyMMdd-HHmm")}";

                    // Rows with a negative round are dropped from both the copied history and the
                    // per-bot statistics.
                    var tradeBotHistories = TradeBotHistory.GetAll(dbSessionConnectionString)
                        .Where(h => h.Round >= 0L)
                        .ToList();

                    var tickers = BotTickerPrediction.GetAll(dbSessionConnectionString);
                    var buyHoldBenchmarkPoints = SessionBuyHoldBenchmarkPoint.GetAll(dbSessionConnectionString);

                    // Clears SQLite's connection pool for the session connection string, so pooled
                    // handles to the session file are released before the later clear.
                    using (var poolConnection = new SqliteConnection(dbSessionConnectionString))
                        SqliteConnection.ClearPool(poolConnection);

                    if (!Directory.Exists(archivePath))
                        Directory.CreateDirectory(archivePath);

                    // In simulated and backtesting modes the summaries report the simulated trade
                    // counters, and IsSimulated is set to 1.
                    var useLiveTradingOutcome =
                        settings.CurrentTradingMode == MelriVelSettings.TradingMode.TradingSimulated.ToString() ||
                        settings.CurrentTradingMode == MelriVelSettings.TradingMode.Backtesting.ToString();
                    var backtestContext = backtestRunContext;
                    // Whether this is a backtest depends on the presence of a backtest context,
                    // not on the mode. Without one, the range, candle and frequency fields are
                    // empty or 0, and the window values come from sessionRunWindow when it is set.
                    var isBacktest = backtestContext != null;
                    var sourceRangeStartUtc = isBacktest
                        ? backtestContext!.SourceStartUtc.ToString("o")
                        : string.Empty;
                    var sourceRangeEndUtc = isBacktest ? backtestContext!.SourceEndUtc.ToString("o") : string.Empty;
                    var frequencyMinutes = isBacktest ? backtestContext!.IntervalMinutes : 0L;
                    var totalCandles = isBacktest ? backtestContext!.Feed.TotalCandles : 0L;
                    var scoredCandles = isBacktest ? backtestContext!.Feed.ScoredCandleCount() : 0L;
                    var windowPlan = sessionRunWindow;
                    // Parsed as isBacktest ? backtestRunId : (windowPlan?.RunId ?? ""), because ??
                    // binds tighter than the conditional operator.
                    var runId = isBacktest ? backtestRunId : windowPlan?.RunId ?? string.Empty;
                    var tradingStartUtc = isBacktest
                        ? backtestContext!.SourceStartUtc.ToString("o")
                        : windowPlan?.RequestedStartUtc.ToString("o") ?? string.Empty;
                    var warmupStartUtc = isBacktest
                        ? backtestContext!.WarmupFetchStartUtc.ToString("o")
                        : windowPlan?.WarmupFetchStartUtc.ToString("o") ?? string.Empty;
                    var requiredWarmupCandles = isBacktest
                        ? backtestContext!.RequiredWarmupCandles
                        : windowPlan?.RequiredWarmupCandles ?? 0;
                    var effectiveSymbols = isBacktest
                        ? backtestSymbolOrder
                        : windowPlan?.EffectiveSymbolOrder ?? Array.Empty<string>();
                    var effectiveSymbolCount = effectiveSymbols.Count;
                    var effectiveSymbolSummary = string.Join(",", effectiveSymbols);
                    // Outside a backtest a negative configured interval is stored as 0.
                    var sessionIntervalMinutes = isBacktest
                        ? backtestContext!.IntervalMinutes
                        : Math.Max(settings.CurrentTradingInterval, 0L);
                    var excludedSymbols = isBacktest
                        ? backtestSkippedSymbols.Select(s => $"{s.Symbol} — {s.Reason}").ToList()
                        : windowPlan?.ExcludedSymbols.Select(e => e.Describe()).ToList() ?? new List<string>();
                    var historyPlan = isBacktest
                        ? backtestContext!.HistoryWindowPlan
                        : windowPlan?.HistoryWindowPlan ?? AnalyzerHistoryWindowPlan.None;

                    List<OrderReceipt> outstandingLiveOrders;
                    // Read from the main database, not the session one, under the same lock that
                    // guards live order writes.
                    lock (liveOrderDbLock)
                        outstandingLiveOrders = OrderReceipt.GetLiveOrderReconciliationCandidates(dbConnectionString);
                    var outstandingLiveOrderCount = outstandingLiveOrders.Count;
                    var outstandingLiveOrderSummary =
                        string.Join(Environment.NewLine, outstandingLiveOrders.Select(DescribeOutstandingLiveOrder));

                    var sessionInformations = new List<SessionInformation>();
                    var indicatorsToArchive = new List<TradeBotIndicator>();

                    foreach (var tradeBot in tradeBots)
                    {
                        // Looks up the window by the bot's own id or its parent id, matching how
                        // histories are grouped below.
                        var botWindow = historyPlan.Find(tradeBot.Id, tradeBot.ParentBotId);
                        // A child bot's statistics include rows recorded under its parent id.
                        // Sorting by round is needed for the running peak below.
                        var botHistories = tradeBotHistories
                            .Where(h => h.TradeBotId == tradeBot.Id || h.TradeBotId == tradeBot.ParentBotId)
                            .OrderBy(h => h.Round)
                            .ToList();
                        // Drawdown is measured against the running peak asset value. For asset
                        // values 100, 120 and 90 the peak becomes 120 and the drawdown
                        // (120-90)/120 = 0.25. While the peak is still 0 the drawdown stays 0, so
                        // no division by zero occurs.
                        decimal peakValue = 0m;
                        decimal maxDrawdown = 0m;
                        foreach (var h in botHistories)
                        {
                            if (h.AssetValue > peakValue) peakValue = h.AssetValue;
                            decimal dd = peakValue > 0m ? (peakValue - h.AssetValue) / peakValue : 0m;
                            if (dd > maxDrawdown) maxDrawdown = dd;
                        }

                        decimal lastStaked = 0;
                        if (!string.IsNullOrEmpty(tradeBot.StakedSymbol))
                        {
                            // The open position is valued at the last cached price, or at the
                            // entry price when there is no history, times the staked quantity. For
                            // example, quantity 2 at a last price of 50 gives 100.
                            var hist = await symbolCache.LookupSymbolHistoryAsync(tradeBot.StakedSymbol, dbConnectionString);
                            lastStaked = (hist != null && hist.Count > 0
                                             ? hist.Last().lastPrice
                                             : tradeBot.StakedPrice) *
                                         tradeBot.GetStakedPurchaseQty();
                        }

                        // Final funds are the free quantity plus the value of the open position;
                        // both the gain or loss and the metrics are based on this.
                        var finalFunds = tradeBot.CurrentQty + lastStaked;
                        var totalFeesPaid = botHistories.Sum(h => h.FeePaid);
                        // Metrics exist only for backtests. Outside a backtest every metric field
                        // below falls back to 0 or empty.
                        var metrics = isBacktest
                            ? BacktestMetricsCalculator.Calculate(
                                botHistories,
                                scoredCandles,
                                frequencyMinutes,
                                tradeBot.InitialQty,
                                finalFunds,
                                totalFeesPaid,
                                backtestContext!.BenchmarkSeries)
                            : null;

                        // BotHistoryCandles falls back to the session's required warmup candles
                        // when the plan has no window for this bot.
                        var sessionInformation = new SessionInformation
                        {
                            BotId = tradeBot.Id,
                            BotName = tradeBot.Name,
                            TotalRounds = tradeBot.TotalRounds,
                            TotalSimulatedRounds = tradeBot.TotalSimulatedRounds,
                            TotalTrades = useLiveTradingOutcome
                                ? tradeBot.TotalSimulatedTrades
                                : tradeBot.TotalTrades,
                            TotalWinningTrades = useLiveTradingOutcome
                                ? tradeBot.TotalSimulatedWinningTrades
                                : tradeBot.TotalWinningTrades,
                            InitialFunds = tradeBot.InitialQty,
                            FinalFunds = finalFunds,
                            FundsGainedOrLost = finalFunds - tradeBot.InitialQty,
                            IsSimulated = useLiveTradingOutcome ? 1 : 0,
                            FinishedAt = DateTime.Now.ToString("o"),
                            StartedAt = sessionStartedAt != DateTime.MinValue ? sessionStartedAt.ToString("o") : string.Empty,
                            PeakValue = peakValue,
                            MaxDrawdown = maxDrawdown,
                            TotalFeesPaid = totalFeesPaid,
                            WinRate = metrics?.WinRate ?? 0m,
                            ProfitFactor = metrics?.ProfitFactor ?? 0m,
                            AvgTradePnl = metrics?.AvgTradePnl ?? 0m,
                            MedianTradePnl = metrics?.MedianTradePnl ?? 0m,
                            AvgHoldRounds = metrics?.AvgHoldRounds ?? 0m,
                            ExposureFraction = metrics?.ExposureFraction ?? 0m,
                            ReturnPct = metrics?.ReturnPct ?? 0m,
                            SharpeIndicative = metrics?.SharpeIndicative ?? 0m,
                            BenchmarkReturnPct = metrics?.BenchmarkReturnPct ?? 0m,
                            BenchmarkBestReturnPct = metrics?.BenchmarkBestReturnPct ?? 0m,
                            BenchmarkWorstReturnPct = metrics?.BenchmarkWorstReturnPct ?? 0m,
                            BenchmarkSymbol = metrics?.BenchmarkSymbol ?? string.Empty,
                            MonitorRounds = monitorRoundCount,
                            IsBacktest = isBacktest ? 1 : 0,
                            SourceRangeStartUtc = sourceRangeStartUtc,
                            SourceRangeEndUtc = sourceRangeEndUtc,
                            FrequencyMinutes = frequencyMinutes,
                            TotalCandles = totalCandles,
                            ScoredCandles = scoredCandles,
                            PendingBrokerOrderCountAtStop = outstandingLiveOrderCount,
                            PendingBrokerOrderSummaryAtStop = outstandingLiveOrderSummary,
                            RunId = runId,
                            TradingStartUtc = tradingStartUtc,
                            WarmupStartUtc = warmupStartUtc,
                            RequiredWarmupCandles = requiredWarmupCandles,
                            EffectiveWatchedSymbolCount = effectiveSymbolCount,
                            Market = settings.Market ?? string.Empty,
                            EffectiveWatchedSymbols = effectiveSymbolSummary,
                            SessionIntervalMinutes = sessionIntervalMinutes,
                            ExcludedSymbolCount = excludedSymbols.Count,
                            ExcludedSymbolSummary = string.Join(Environment.NewLine, excludedSymbols),
                            HistoryWindowCandles = historyPlan.RoundFetchCandles,
                            BotHistoryCandles = botWindow?.EffectiveCandles ?? requiredWarmupCandles,
                            HistoryWindowPolicy = historyPlan.BotWindows.Count > 0
                                ? "PerBotMaxResolvedAndSufficiency"
                                : string.Empty,
                            HistoryDepthReason = botWindow?.Reason ?? string.Empty
                        };
                        sessionInformations.Add(sessionInformation);
                        
                        // Archive Indicators:
                        // 1. Try to find bot-specific indicators.
                        var botIndicators = TradeBotIndicator.GetAllForBot(tradeBot.Id, dbConnectionString);
                        // 2. If no bot-specific indicators, look for parent-specific (Fallback)
                        if (botIndicators.Count == 0 && tradeBot.ParentBotId > 0)
                        {
                            // Parent indicators are copied under the child's id, so that the
                            // archive links them to the bot actually being archived.
                            botIndicators = TradeBotIndicator.GetAllForBot(tradeBot.ParentBotId, dbConnectionString)
                                .Select(i => new TradeBotIndicator
                                {
                                    BotId = tradeBot.Id, // Link to the child bot in the archive!
                                    IndicatorId = i.IndicatorId,
                                    IndicatorFactor = i.IndicatorFactor
                                }).ToList();
                        }
                        indicatorsToArchive.AddRange(botIndicators);
                    }

                    // The archive is a fresh SQLite file. Every table below is created and filled
                    // through this one connection string.
                    var destinationPath = Path.Combine(archivePath, $"{sessionFile}.lit");
                    var dbValidationConnection = $"Data Source={destinationPath}";

                    // Weights are read from the main database for each bot's own id only, with no
                    // fallback to the parent.
                    var indicators = new List<TradeBotWeight>();
                    foreach (var tradeBot in tradeBots)
                        indicators.AddRange(TradeBotWeight.GetAllForBot(tradeBot.Id, dbConnectionString));

                    // Each table's Init runs on the archive connection before any insert, so the
                    // inserts below have their tables.
                    TradeBotHistory.Init(dbValidationConnection);
                    BotTickerPrediction.Init(dbValidationConnection);
                    SessionInformation.Init(dbValidationConnection);
                    TradeBotIndicator.Init(dbValidationConnection);
                    TradeBot.Init(dbValidationConnection);
                    TradeBotWeight.Init(dbValidationConnection);
                    SessionBuyHoldBenchmarkPoint.Init(dbValidationConnection);
                    SessionBuyHoldBenchmarkMetadata.Init(dbValidationConnection);

                    TradeBotHistory.InsertBulk(tradeBotHistories, dbValidationConnection);
                    BotTickerPrediction.InsertBulk(tickers, dbValidationConnection);
                    SessionInformation.InsertBulk(sessionInformations, dbValidationConnection);
                    TradeBotIndicator.InsertBulk(indicatorsToArchive, dbValidationConnection);
                    // Ids are preserved so that TradeBotId in the archived histories, and BotId in
                    // indicators and weights, still point at these rows.
                    TradeBot.InsertBulkPreservingId(tradeBots, dbValidationConnection);
                    TradeBotWeight.InsertBulk(indicators, dbValidationConnection);
                    // An empty list of benchmark points is not inserted.
                    if (buyHoldBenchmarkPoints.Count > 0)
                        SessionBuyHoldBenchmarkPoint.InsertBulk(buyHoldBenchmarkPoints, dbValidationConnection);

                    // Metadata is written when there are points or configured symbols; the symbols
                    // are stored as one comma-joined string.
                    if (buyHoldBenchmarkPoints.Count > 0 || sessionBuyHoldBenchmarkSymbols.Count > 0)
                    {
                        SessionBuyHoldBenchmarkMetadata.Save(new SessionBuyHoldBenchmarkMetadata
                        {
                            Mode = sessionBuyHoldBenchmarkMode,
                            Capped = sessionBuyHoldBenchmarkCapped ? 1 : 0,
                            Symbols = string.Join(",", sessionBuyHoldBenchmarkSymbols)
                        }, dbValidationConnection);
                    }

                    // Recorded only after every write has succeeded. The session DB and the
                    // benchmark state are then reset so the next session starts empty.
                    lastArchivedSessionFile = sessionFile;
                    ClearSessionDB();
                    ResetSessionBuyHoldBenchmark();
                }
        }

        /// <summary>
        /// Awaits the live sell and catches any exception into the outcome instead of throwing it,
        /// so callers check whether Exception or Live is set. Cancellation exceptions are caught
        /// the same way.
        /// </summary>
        private static async Task<PredictionSellOutcome> CaptureSellOutcomeAsync(Task<LiveOrderExecutionResult> live)
        {
            try
            {
                var outcome = new PredictionSellOutcome();
                outcome.Live = await live;
                return outcome;
            }
            catch (Exception ex)
            {
                return new PredictionSellOutcome { Exception = ex };
            }
        }
    }
}
