using MelriVel.Data;
using MelriVel.Services;
using MelriVel.Services.Backtest;
using Microsoft.Extensions.Logging;

namespace MelriVel
{
    /// <summary>
    /// The round loop: it sleeps until woken or until the next round is due, then runs one round of
    /// the saved mode. A backtest replays its feed round after round and, when the feed is complete,
    /// ends its session; TradingSimulated and Trading run a round on the market's latest candles
    /// once per session interval.
    /// </summary>
    public partial class Analyzer
    {
        // Rounds between two backtest checkpoints (and flushes of the queued history rows).
        private const int BACKTEST_CHECKPOINT_EVERY_ROUNDS = 50;
        private static readonly TimeSpan LOOP_RETRY_DELAY = TimeSpan.FromSeconds(5);

        private IRoundMarketDataSource liveRoundData;

        /// <summary>
        /// Runs rounds until <paramref name="ct"/> is cancelled. <paramref name="endSession"/> ends a
        /// backtest whose feed is complete (by default <see cref="StopSession"/> without selling).
        /// </summary>
        public async Task RunRoundLoopAsync(WaitHandle wake, CancellationToken ct, Func<CancellationToken, Task<bool>>? endSession = null)
        {
            endSession ??= token => StopSession(false, token);
            if (currentStatus == StatusType.StartingUp) currentStatus = StatusType.Idle;
            while (!ct.IsCancellationRequested)
            {
                TimeSpan wait;
                try
                {
                    wait = await RunDueRoundAsync(endSession, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Analyzer loop: round {Round} failed: {Message}", iteration, ex.Message);
                    if (currentStatus == StatusType.AnalyizingConditions || currentStatus == StatusType.GettingSymbols) currentStatus = StatusType.Idle;
                    wait = LOOP_RETRY_DELAY;
                }
                if (wait > TimeSpan.Zero)
                    WaitHandle.WaitAny(new[] { wake, ct.WaitHandle }, wait == Timeout.InfiniteTimeSpan ? Timeout.InfiniteTimeSpan : wait);
            }
        }

        /// <summary>Runs the round that is due, if any, and answers how long to sleep before the next one.</summary>
        private async Task<TimeSpan> RunDueRoundAsync(Func<CancellationToken, Task<bool>> endSession, CancellationToken ct)
        {
            var run = backtestRunContext;
            if (run != null)
            {
                if (stopRequested) return LOOP_RETRY_DELAY;
                if (run.Feed.IsComplete)
                {
                    logger.LogInformation("Backtest {RunId} replayed {Rounds} round(s); ending the session.", backtestRunId, iteration);
                    return await endSession(ct) ? Timeout.InfiniteTimeSpan : LOOP_RETRY_DELAY;
                }
                await RunBacktestRoundAsync(run);
                return TimeSpan.Zero;
            }
            var mode = settings?.CurrentTradingMode ?? string.Empty;
            if (!IsTradingMode(mode, MelriVelSettings.TradingMode.TradingSimulated) && !IsTradingMode(mode, MelriVelSettings.TradingMode.Trading))
            {
                liveRoundData = null!;
                if (currentStatus != StatusType.AnalyizingConditions) currentStatus = StatusType.Idle;
                return Timeout.InfiniteTimeSpan;
            }
            var interval = TimeSpan.FromMinutes(Math.Max(1L, settings!.CurrentTradingInterval));
            var due = lastRun + interval - DateTime.Now;
            if (due > TimeSpan.Zero) return due;
            if (HasExhaustedRoundLimit)
            {
                if (Interlocked.Exchange(ref roundLimitLogWritten, 1) == 0)
                    logger.LogInformation("Analyzer loop: the round limit of {Limit} trading round(s) is reached.", roundLimit);
                return Timeout.InfiniteTimeSpan;
            }
            if (stopRequested) return LOOP_RETRY_DELAY;
            lastRun = DateTime.Now;
            var result = await RunTradingRoundAsync(IsTradingMode(mode, MelriVelSettings.TradingMode.Trading), (int)interval.TotalMinutes, ct);
            if (result == TradingRoundResult.Completed) Interlocked.Increment(ref completedTradingRounds);
            return interval;
        }

        /// <summary>
        /// Marks a round as running unless a stop is pending. The status is set before the stop flag
        /// is read, so StopSession (which raises the flag, then waits for the status to clear) either
        /// sees the round or the round sees the stop.
        /// </summary>
        private bool TryBeginRound()
        {
            currentStatus = StatusType.AnalyizingConditions;
            Interlocked.MemoryBarrier();
            if (!stopRequested) return true;
            currentStatus = StatusType.Idle;
            return false;
        }

        /// <summary>One replay round: the feed's next candle time, every session bot's step, a checkpoint now and then.</summary>
        private async Task RunBacktestRoundAsync(BacktestRunContext run)
        {
            if (!TryBeginRound()) return;
            try
            {
                if (!run.Feed.TryNext(out var openTime)) return;
                iteration++;
                run.CurrentOpenTime = openTime;
                symbolCache.ClearCaches();
                var firstRound = run.IsFreshStart;
                // The run's own symbols (resolved at its start): the watch list may have changed since.
                var watched = run.Feed.Symbols.Select(s => new WatchedSymbol { Symbol = s, Factor = "1" }).ToList();
                var bots = run.SessionStore.GetBots().Where(b => b.CurrentState == (long)TradeBot.eBotState.SimulateOnly
                    || b.CurrentState == (long)TradeBot.eBotState.Live).ToList();
                await RunPredictionsForRound(bots, watched, firstRound, AnalyzerRoundKind.Trading);
                if (firstRound) EnterTradingBoundary(run);
                if (iteration % BACKTEST_CHECKPOINT_EVERY_ROUNDS == 0 || run.Feed.IsComplete)
                {
                    run.SessionStore.Flush(dbSessionConnectionString, dbConnectionString);
                    SaveBacktestCheckpoint(run);
                }
            }
            finally
            {
                if (currentStatus == StatusType.AnalyizingConditions) currentStatus = StatusType.Idle;
            }
        }

        private void EnterTradingBoundary(BacktestRunContext? run)
        {
            if (run != null) run.IsFreshStart = false;
            tradingBoundaryLogged = true;
            startupReporter.CompleteStartup();
        }

        /// <summary>
        /// One round of a trading session on the market's latest candles: open live orders are
        /// reconciled first (Trading), the candles are stored as SymbolHistory, and the session's bots
        /// trade; while the market is closed only a monitor round runs.
        /// </summary>
        private async Task<TradingRoundResult> RunTradingRoundAsync(bool live, int intervalMinutes, CancellationToken ct)
        {
            var mrkt = GetMarketConnection();
            var state = live ? (long)TradeBot.eBotState.Live : (long)TradeBot.eBotState.SimulateOnly;
            var bots = TradeBot.GetAll(dbConnectionString).Where(b => b.CurrentState == state).ToList();
            if (bots.Count == 0)
            {
                currentStatus = StatusType.NoBotsError;
                return TradingRoundResult.Skipped;
            }
            var market = settings?.Market ?? string.Empty;
            var watched = await ResolveWatchedSymbolsAsync(WatchedSymbol.GetAllForMarket(market, dbConnectionString), market, ct, "TradingRound");
            if (watched.Count == 0)
            {
                currentStatus = StatusType.NoWatchedSymbolsError;
                return TradingRoundResult.Skipped;
            }
            if (!TryBeginRound()) return TradingRoundResult.Skipped;
            try
            {
                if (live)
                {
                    await ReconcileOutstandingLiveOrdersAsync(ct);
                    // The round trades the bots as reconciliation left them.
                    bots = TradeBot.GetAll(dbConnectionString).Where(b => b.CurrentState == state).ToList();
                }
                if (sessionStartedAt == DateTime.MinValue) sessionStartedAt = DateTime.Now;
                if (regimeUniverse.IsEmpty) regimeUniverse = RegimeSymbolUniverse.FromWatched(watched);
                if (await IsMarketClosedNowAsync(mrkt))
                {
                    // No trading round while the market is closed: a monitor round (exits of held positions
                    // only, on the stored candles) runs instead and reports the closed market.
                    var monitor = await RunMonitorRoundAsync(bots, ct);
                    logger.LogInformation("Monitor round {Round}: {Result} ({Reason}).", iteration, monitor.Result, monitor.Reason);
                    currentStatus = StatusType.MarketClosed;
                    return TradingRoundResult.Skipped;
                }
                liveRoundData ??= CreateLiveRoundData(mrkt, bots, intervalMinutes);
                // Held symbols that left the watch list still need their candles for exits.
                var fetch = watched.Concat(BuildMonitorSymbols(SelectMonitorBots(settings?.CurrentTradingMode, bots), market)
                    .Where(h => !watched.Any(w => string.Equals(w.Symbol, h.Symbol, StringComparison.OrdinalIgnoreCase)))).ToList();
                // The full window on the first round and after a gap; the short tail otherwise.
                var fullWindow = lastSymbolRefresh < DateTime.Now.AddMinutes(-2.0 * intervalMinutes);
                currentComms = CommStatusType.NetReading;
                var candles = await liveRoundData.GetRoundDataAsync(intervalMinutes, fetch, fullWindow);
                currentComms = CommStatusType.DiskWriting;
                SymbolHistory.SaveRoundCandles(candles, dbConnectionString);
                currentComms = CommStatusType.NoIO;
                lastSymbolRefresh = DateTime.Now;
                symbolCache.ClearCaches();
                // A restarted process goes on from the session history's last round.
                if (!tradingBoundaryLogged)
                    iteration = Math.Max(iteration, bots.SelectMany(b => TradeBotHistory.GetLatestForBot(b.Id, 1, dbSessionConnectionString)).Select(h => h.Round).DefaultIfEmpty(0L).Max());
                iteration++;
                currentRoundOutcome = AnalyzerRoundOutcome.Completed;
                await RunPredictionsForRound(bots, watched, !tradingBoundaryLogged, AnalyzerRoundKind.Trading);
                EnterTradingBoundary(null);
                return currentRoundOutcome == AnalyzerRoundOutcome.Completed ? TradingRoundResult.Completed : TradingRoundResult.Skipped;
            }
            finally
            {
                currentComms = CommStatusType.NoIO;
                if (currentStatus == StatusType.AnalyizingConditions) currentStatus = StatusType.Idle;
            }
        }

        /// <summary>The session's candle source, seeded from the stored candles the bots' warm-up needs.</summary>
        private IRoundMarketDataSource CreateLiveRoundData(MarketConnection mrkt, List<TradeBot> bots, int intervalMinutes)
        {
            int seedCandles;
            try
            {
                var plan = AnalyzerWarmupRequirementResolver.Resolve(bots,
                    bots.ToDictionary(b => b.Id, b => TradeBotIndicator.GetAllForBot(b.Id, dbConnectionString)), null);
                currentWarmupPlan = plan;
                seedCandles = plan.RequiredCandles;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                logger.LogWarning("Trading session: warm-up requirement unknown ({Message}); round one reads the venue.", ex.Message);
                seedCandles = 0;
            }
            return new LiveRoundMarketDataSource(mrkt, dbConnectionString, seedCandles,
                DateTime.UtcNow.AddMinutes(-(double)seedCandles * intervalMinutes), $"{DateTime.UtcNow.Ticks:x}", AnalyzerRunMode.Live, logger);
        }
    }
}
