/*
 * Backtests and live rounds take their settings and candles from here. RetrieveSymbolHistoryAsync
 * serves candles from the run's own table while backtestRunContext is set, and from the stored
 * SymbolHistory otherwise. FetchBacktestHistoriesForWatchedSymbols fills that run table before a
 * replay starts. SaveBacktestCheckpoint writes the feed cursor and session lists that a restart
 * reads back. A candle-frequency change clears the stored candles and caches. The accelerator
 * runtime is built lazily under a lock, shared by later callers and disposed when the session
 * stops while no round is running.
 */
using System.Collections.Concurrent;
using MelriVel.Data;
using MelriVel.Services;
using MelriVel.Services.Backtest;
using Microsoft.Extensions.Logging;

namespace MelriVel
{
    /// <summary>Settings and history loading, backtest planning and checkpoints.</summary>
    public partial class Analyzer
    {
        /// <summary>Reloads the settings row; a missing row keeps the settings in memory.</summary>
        protected Task GetSettings()
        {
            // When MelriVelSettings.Get returns null, the ?? keeps the instance already held.
            settings = MelriVelSettings.Get(dbConnectionString) ?? settings;
            return Task.CompletedTask;
        }

        /// <summary>
        /// A symbol's candles for the current round: during a backtest the replay window up to the
        /// round being replayed (BacktestRunCandle), otherwise the stored SymbolHistory.
        /// </summary>
        protected Task<List<SymbolHistory>> RetrieveSymbolHistoryAsync(string symbol)
        {
            // The field is read once into a local. Both the null test and the call then use the
            // same context even if a run ends meanwhile.
            var run = backtestRunContext;
            // A CurrentOpenTime of 0 or less means no round has been replayed yet. In that case
            // long.MaxValue is passed as the cut-off for the replay window.
            return Task.FromResult(run != null
                ? BacktestRunCandle.FindSymbolWindow(symbol, run.CurrentOpenTime > 0 ? run.CurrentOpenTime : long.MaxValue, run.WindowCandles, dbSessionConnectionString)
                : SymbolHistory.FindLatestByCode(symbol, MarketConnection.LIVE_WINDOW_CANDLES, dbConnectionString));
        }

        /// <summary>The watched symbols a run uses: trimmed, without blanks or repeats.</summary>
        protected Task<List<WatchedSymbol>> ResolveWatchedSymbolsAsync(List<WatchedSymbol> watched, string market, CancellationToken ct, string caller)
        {
            // Cancellation is checked only once, before the filtering.
            ct.ThrowIfCancellationRequested();
            // A null list counts as empty. Symbols are grouped case-insensitively after trimming,
            // and the first entry of each group is kept with its Symbol replaced by the trimmed
            // key. " btc" and "BTC" give one entry named "btc", and the caller's object is changed
            // in place.
            var resolved = (watched ?? new List<WatchedSymbol>())
                .Where(w => !string.IsNullOrWhiteSpace(w.Symbol))
                .GroupBy(w => w.Symbol.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => { var w = g.First(); w.Symbol = g.Key; return w; })
                .ToList();
            logger.LogInformation("{Caller}: {Count} watched symbol(s) on market '{Market}'.", caller, resolved.Count, market);
            return Task.FromResult(resolved);
        }

        protected static string ResolveBacktestInterval(int minutes) => MarketConnection.FormatIntervalToken(minutes);

        protected static int ResolveBacktestFetchIntervalMinutes(int frequencyMinutes, IReadOnlyList<int> supportedIntervals) =>
            CandleAggregation.ResolveFetchIntervalMinutes(frequencyMinutes, supportedIntervals);

        /// <summary>The earliest time the venue can serve at the run's fetch interval (or the backtest day cap).</summary>
        protected static DateTime ResolveWarmupDepthBound(MarketConnection market, int frequencyMinutes)
        {
            // The bound is the venue's candle cap times the fetch interval, counted back from now.
            // A cap of 1000 candles at a 5-minute fetch goes 5000 minutes back. With no cap it is
            // twice MaxBacktestDays back.
            var max = market.GetMaxHistoryCandles();
            var fetch = ResolveBacktestFetchIntervalMinutes(frequencyMinutes, market.GetSupportedCandleIntervalsMinutes());
            return max.HasValue
                ? DateTime.UtcNow.AddMinutes(-(double)max.Value * fetch)
                : DateTime.UtcNow.AddDays(-2.0 * BacktestGranularity.MaxBacktestDays);
        }

        /// <summary>
        /// This picks the bot needing the most warm-up candles. The sort is stable, so on a tie the
        /// earlier bot in the list wins. With no bots it returns 0.
        /// </summary>
        protected static long ResolveDominantWarmupBotId(AnalyzerWarmupRequirementResolution resolution) =>
            resolution.BotRequirements.OrderByDescending(b => b.RequiredCandles).FirstOrDefault()?.BotId ?? 0L;

        /// <summary>The running backtest, or null outside one.</summary>
        protected BacktestRunContext GetActiveBacktestRunContext() => backtestRunContext;

        /// <summary>
        /// Clears the stored candles when the run frequency differs from the last session's, so
        /// candles of two frequencies are never mixed. False when the purge failed.
        /// </summary>
        protected bool PurgeSymbolHistoryOnFrequencyChange(int frequencyMinutes)
        {
            // The previous interval is read fresh from the database, with the in-memory settings
            // as fallback. A 0 means no earlier session, and like an unchanged frequency it purges
            // nothing and returns true.
            var previous = (MelriVelSettings.Get(dbConnectionString) ?? settings)?.CurrentTradingInterval ?? 0L;
            if (previous == 0L || previous == frequencyMinutes) return true;
            try
            {
                // The stored candles, the candle cache and the in-memory caches are cleared in
                // that order. If any step throws, the later ones are skipped and false is
                // returned.
                SymbolHistory.DeleteAll(dbConnectionString);
                HistoricalCandleCache.PurgeAll(dbConnectionString);
                ClearCaches();
                logger.LogInformation("Session frequency changed from {Previous} to {Next} minute(s); stored candles cleared.", previous, frequencyMinutes);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not clear candles of the previous frequency: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Downloads every watched symbol's candles from the warm-up start to the end at the venue's
        /// fetch interval (aggregated to the run frequency) into the run's candle table. A symbol
        /// that cannot be fetched, has no candle in the window or too few warm-up candles is
        /// skipped; a candle without prices fails the whole start (DataIntegrityException).
        /// </summary>
        private async Task<List<BacktestSkippedSymbol>> FetchBacktestHistoriesForWatchedSymbols(
            List<WatchedSymbol> watched, DateTime warmupFetchStartUtc, DateTime startUtc, DateTime endUtc, string interval,
            int requiredCandles, int desiredCandles, int frequencyMinutes, CancellationToken ct)
        {
            var market = GetMarketConnection();
            // The venue may not serve the run frequency directly. When fetchMinutes differs from
            // it, the fetched rows are aggregated up to the run frequency further down.
            int fetchMinutes = ResolveBacktestFetchIntervalMinutes(frequencyMinutes, market.GetSupportedCandleIntervalsMinutes());
            string fetchToken = ResolveBacktestInterval(fetchMinutes);
            // SpecifyKind marks the times as UTC first. Without it, a DateTimeOffset built from an
            // Unspecified DateTime would take the local offset and move the millisecond bounds.
            long startMs = new DateTimeOffset(DateTime.SpecifyKind(startUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
            long endMs = new DateTimeOffset(DateTime.SpecifyKind(endUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
            // A ConcurrentBag is used because the per-symbol lambdas add skips from several
            // threads at once.
            var skipped = new ConcurrentBag<BacktestSkippedSymbol>();
            // At most MAX_PARALLEL_BACKTEST_HISTORY_FETCHES symbols are fetched at once.
            // Cancelling ct stops the whole loop.
            await Parallel.ForEachAsync(watched,
                new ParallelOptions { MaxDegreeOfParallelism = MAX_PARALLEL_BACKTEST_HISTORY_FETCHES, CancellationToken = ct },
                async (w, token) =>
                {
                    List<SymbolHistory> rows;
                    try
                    {
                        // A null result becomes an empty list. That symbol then has no candle in
                        // the window and is skipped below.
                        rows = await market.GetHistoricalMarketData(w.Symbol, warmupFetchStartUtc, endUtc, fetchToken, token) ?? new List<SymbolHistory>();
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        skipped.Add(new BacktestSkippedSymbol(w.Symbol, $"{interval} history could not be fetched: {ex.Message}"));
                        return;
                    }
                    if (fetchMinutes != frequencyMinutes)
                        rows = CandleAggregation.ToFrequency(rows, w.Symbol, frequencyMinutes, fetchMinutes);
                    // Candles after the end are dropped. Those before startMs stay as warm-up.
                    rows = rows.Where(r => r.openTime <= endMs).ToList();
                    // The exception leaves Parallel.ForEachAsync, so one bad candle fails the
                    // whole fetch and not just this symbol.
                    if (rows.Any(r => r.openPrice <= 0m || r.highPrice <= 0m || r.lowPrice <= 0m || r.lastPrice <= 0m))
                        throw new DataIntegrityException($"{w.Symbol} history has candles without prices.", "FAILED_DATA_VALIDATION");
                    // Example with 300 rows, 250 of them before the start, 200 required and 220
                    // desired: the first 30 rows are skipped, and 220 warm-up plus 50 window
                    // candles are inserted.
                    int warmup = rows.Count(r => r.openTime < startMs);
                    // When every row is warm-up, the window holds no candle and the symbol is
                    // skipped.
                    if (rows.Count == warmup)
                        skipped.Add(new BacktestSkippedSymbol(w.Symbol, "no candle inside the selected window"));
                    else if (warmup < requiredCandles)
                        skipped.Add(new BacktestSkippedSymbol(w.Symbol, $"only {warmup} of {requiredCandles} required warm-up candle(s) before the start"));
                    else
                    {
                        // Each row is stamped with the watched symbol before the bulk insert.
                        rows.ForEach(r => r.Symbol = w.Symbol);
                        BacktestRunCandle.InsertBulk(rows.Skip(Math.Max(0, warmup - desiredCandles)), dbSessionConnectionString);
                    }
                });
            // Sorting by symbol makes the result independent of thread scheduling.
            return skipped.OrderBy(s => s.Symbol).ToList();
        }

        /// <summary>Saves the run's replay position so a restart can resume it.</summary>
        protected void SaveBacktestCheckpoint(BacktestRunContext run)
        {
            // Times are written in the round-trip "o" format and lists as comma-joined text. Grid
            // ranges are written as "botId:lower:upper" joined by ';', and flags as 1 or 0. A
            // restart has to parse this same layout back.
            BacktestRunCheckpoint.Save(new BacktestRunCheckpoint
            {
                RunId = backtestRunId,
                ResolvedInterval = run.ResolvedInterval,
                SourceStartUtc = run.SourceStartUtc.ToString("o"),
                SourceEndUtc = run.SourceEndUtc.ToString("o"),
                WarmupFetchStartUtc = run.WarmupFetchStartUtc.ToString("o"),
                CursorIndex = run.Feed.CursorIndex,
                Iteration = iteration,
                WarmUpLookback = run.WarmUpLookback,
                WindowCandles = run.WindowCandles,
                IntervalMinutes = run.IntervalMinutes,
                RequiredWarmupCandles = run.RequiredWarmupCandles,
                TradingStartIndex = run.Feed.TradingStartIndex,
                SymbolOrderCsv = string.Join(",", backtestSymbolOrder),
                BenchmarkCandidatesCsv = string.Join(",", sessionBuyHoldBenchmarkCandidates),
                BenchmarkSymbolsCsv = string.Join(",", sessionBuyHoldBenchmarkSymbols),
                BenchmarkMode = sessionBuyHoldBenchmarkMode,
                GridRangesCsv = string.Join(";", gridResolvedRangeByBotId.Select(g => $"{g.Key}:{g.Value.Lower}:{g.Value.Upper}")),
                FeeBps = run.FeeBps,
                SlippageBps = run.SlippageBps,
                SessionStartedAtUtc = sessionStartedAt.ToUniversalTime().ToString("o"),
                BenchmarkCapped = sessionBuyHoldBenchmarkCapped ? 1 : 0,
                BenchmarkFinalized = sessionBuyHoldBenchmarkFinalized ? 1 : 0,
                SkippedSymbolsCsv = string.Join(",", backtestSkippedSymbols.Select(s => s.Symbol)),
                HistoryWindowPlanJson = System.Text.Json.JsonSerializer.Serialize(run.HistoryWindowPlan)
            }, dbSessionConnectionString);
        }

        private void LogWarmupRequirement(AnalyzerRunMode mode, int frequencyMinutes, AnalyzerWarmupRequirementResolution resolution, int seedCandles)
        {
            // The overall resolution is logged first, then one line per bot. A warning is added
            // for each bot whose configuration was overridden.
            logger.LogInformation(WarmupTelemetry.Resolved(mode, frequencyMinutes, resolution, seedCandles));
            foreach (var bot in resolution.BotRequirements)
            {
                logger.LogInformation(WarmupTelemetry.BotRequirement(mode, bot));
                if (bot.ConfigurationOverrides.Any())
                    logger.LogWarning(WarmupTelemetry.ConfigurationOverrideWarning(mode, bot));
            }
        }

        private void LogHistoryWindowPlan(AnalyzerRunMode mode, AnalyzerHistoryWindowPlan plan)
        {
            foreach (var window in plan.BotWindows)
                logger.LogInformation(WarmupTelemetry.BotHistoryWindow(mode, window));
        }

        private void LogWarmupWindow(AnalyzerRunMode mode, WarmupWindowPlan window) =>
            logger.LogInformation(WarmupTelemetry.WindowPlanned(mode, window));

        /// <summary>
        /// Only EnsureAcceleratorRuntime takes this lock.
        /// </summary>
        private readonly object acceleratorRuntimeLock = new();

        /// <summary>The accelerator the bots' indicators run on, made on first use (once, whoever asks first).</summary>
        protected AnalyzerAcceleratorRuntime EnsureAcceleratorRuntime()
        {
            // Under the lock, callers asking at the same moment all get the same runtime and only
            // one Create runs.
            lock (acceleratorRuntimeLock)
            {
                // A runtime that was disposed is replaced by a new one.
                if (acceleratorRuntime == null || acceleratorRuntime.IsDisposed)
                    acceleratorRuntime = AnalyzerAcceleratorRuntime.Create(settings?.PreferredMathProcessor ?? string.Empty, logger);
                // Interlocked.Exchange returns the old flag. Only the first caller after creation
                // or a release writes the log line.
                if (Interlocked.Exchange(ref acceleratorRuntimeLogged, 1) == 0)
                    logger.LogInformation("Analyzer accelerator: {Device}", acceleratorRuntime.Describe());
                return acceleratorRuntime;
            }
        }

        private void ReleaseAcceleratorRuntime()
        {
            // After disposal the field is nulled and the flag reset, so the next
            // EnsureAcceleratorRuntime builds a new runtime and logs it again.
            AnalyzerAcceleratorRuntime.SafeDispose(acceleratorRuntime, logger);
            acceleratorRuntime = null!;
            Interlocked.Exchange(ref acceleratorRuntimeLogged, 0);
        }

        /// <summary>Releases the accelerator unless a round is still running on it.</summary>
        private void ReleaseAcceleratorRuntimeAfterStopIfQuiescent()
        {
            // AnalyizingConditions marks a round in progress. While it holds, the runtime is kept
            // for that round.
            if (currentStatus != StatusType.AnalyizingConditions) ReleaseAcceleratorRuntime();
        }

        /// <summary>
        /// An order without an OrderId is shown as "(unacknowledged)".
        /// </summary>
        private static string DescribeOutstandingLiveOrder(OrderReceipt receipt) =>
            $"{receipt.OrderSide} {receipt.Symbol} order {(string.IsNullOrEmpty(receipt.OrderId) ? "(unacknowledged)" : receipt.OrderId)} " +
            $"intent {receipt.IntentId} bot {receipt.BotId}: {receipt.Status} {receipt.ExecutedQty}/{receipt.OrigQty}";
    }
}
