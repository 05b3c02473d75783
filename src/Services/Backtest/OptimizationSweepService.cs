/*
 * Manages the optimization sweep. StartSweep does its work under the lock: it validates the
 * request, expands and collapses parameter combinations, loads each watched symbol's cached
 * candles and requires enough coverage, splits folds, writes a Running OptimizationRun row, and
 * then starts ExecuteSweep on the thread pool. ExecuteSweep backtests every combination against
 * every fold, saving a result row and run progress after each fold, and ends the run as Completed,
 * Cancelled or Failed. Cancel signals the shared token. YieldToLiveRounds pauses before each fold
 * while the caller reports a live round.
 */
using System.Diagnostics;
using System.Text.Json;
using MelriVel.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelriVel.Services.Backtest;

/// <summary>
/// Process-local owner of the (at most one) background parameter sweep: lock + Task,
/// never exposes the task. Only one sweep runs at a time so repeated starts can never
/// stack concurrent work.
/// </summary>
public sealed class OptimizationSweepService
{
    /// <summary>
    /// These codes begin the reason string, with the human message after the '|' separator.
    /// </summary>
    public const string SWEEP_BUSY_CODE = "OPTIMIZATION_SWEEP_BUSY";
    public const string SWEEP_REQUEST_INVALID_CODE = "OPTIMIZATION_REQUEST_INVALID";
    public const string SWEEP_CACHE_INCOMPLETE_CODE = "OPTIMIZATION_CACHE_INCOMPLETE";
    public const int TOP_BLUEPRINT_COUNT = 3;
    /// <summary>A symbol whose cached window holds fewer candles than this percent of the
    /// expected count is treated as missing and blocks the sweep.</summary>
    public const int MIN_CACHE_COVERAGE_PERCENT = 90;

    public static OptimizationSweepService Instance { get; } = new();

    /// <summary>
    /// Guards sweepTask, cancelSource and activeRunId, which StartSweep, Cancel and the properties
    /// all touch.
    /// </summary>
    private readonly object gate = new();
    private Task sweepTask;
    private CancellationTokenSource cancelSource;
    /// <summary>
    /// Holds the id of the most recently started run; nothing here resets it when the sweep ends.
    /// </summary>
    private long activeRunId;

    public bool IsRunning
    {
        get
        {
            lock (gate)
            {
                // Returns false before any start and after the task finishes in any state, faulted
                // or cancelled included.
                return sweepTask != null && !sweepTask.IsCompleted;
            }
        }
    }

    public long ActiveRunId
    {
        get
        {
            lock (gate)
            {
                return activeRunId;
            }
        }
    }

    /// <summary>
    /// Validates, creates the parent run and launches a background sweep. Returns the new
    /// run id, or 0 plus a reason string ("CODE|message").
    /// </summary>
    public (long runId, string reason) StartSweep(OptimizationRequestViewModel request, string dbConnectionString,
                                                  Func<bool> liveRoundInProgress = null, ILogger progressLogger = null)
    {
        lock (gate)
        {
            // Falls back to the shared logger and then to a no-op logger.
            ILogger logger = progressLogger ?? MelriVelage.Logger ?? NullLogger.Instance;

            // The check happens inside the lock, so two concurrent calls cannot both get past it
            // and start sweeps.
            if (sweepTask != null && !sweepTask.IsCompleted)
            {
                return (0, SWEEP_BUSY_CODE + "|An optimization sweep is already running. Cancel it or wait for it to finish.");
            }

            TradeBot bot = TradeBot.GetById(request.botId, dbConnectionString);

            if (bot == null)
            {
                return (0, SWEEP_REQUEST_INVALID_CODE + "|The bot to optimize was not found.");
            }

            // Both values must be positive because expectedCandles divides by the frequency.
            if (request.frequencyMinutes <= 0 || request.rangeMinutes <= 0)
            {
                return (0, SWEEP_REQUEST_INVALID_CODE + "|The sweep needs a positive candle frequency and range.");
            }

            // A null parameter list is treated as empty.
            List<OptimizationParameterRange> ranges =
                (request.parameters ?? new List<OptimizationParameterRangeViewModel>())
                   .Select(p => new OptimizationParameterRange(p.name, p.min, p.max, p.step, p.isToggle)).ToList();

            List<Dictionary<string, decimal>> combinations;

            // Validate the whole sweep plan before touching market data, so the UI gets a
            // clear reason instead of a partially loaded sweep.
            try
            {
                // If the expansion is empty, combinations[0] throws ArgumentOutOfRangeException,
                // which is an ArgumentException and so becomes an invalid-request reason.
                combinations = OptimizationPlanner.ExpandCombinations(ranges);

                // Applies the first combination to a throwaway copy, so a bad parameter name or
                // value fails here rather than in the background task.
                TradeBot probe = TradeBot.Duplicate(bot);

                foreach (KeyValuePair<string, decimal> assignment in combinations[0])
                {
                    OptimizationPlanner.ApplyParameter(probe, assignment.Key, assignment.Value);
                }

                int requestedCombinations = combinations.Count;
                // Passes the bot's AllowedRegimesMask so that equivalent regime combinations are
                // merged; the difference in count is logged below.
                combinations = OptimizationPlanner.CollapseEquivalentRegimeCombinations(combinations,
                                                                                       bot.AllowedRegimesMask);

                if (combinations.Count < requestedCombinations)
                {
                    logger.LogInformation($"Optimization plan: collapsed {requestedCombinations - combinations.Count} regime-filter " +
                                          "combination(s) that cannot change entry permission (the effective allowed mask permits every regime).");
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                return (0, SWEEP_REQUEST_INVALID_CODE + "|" + ex.Message);
            }

            // Derive the market from stored settings and walk that market's watchlist
            // ordered by symbol.
            string market = MelriVelSettings.Get(dbConnectionString)?.Market ?? "binance.us";

            List<WatchedSymbol> watchedSymbols = WatchedSymbol.GetAllForMarket(market, dbConnectionString)
                                                              .Resolve(TickerSymbol.GetAll(dbConnectionString), market)
                                                              .OrderBy(w => w.Symbol).ToList();

            if (watchedSymbols.Count == 0)
            {
                return (0, SWEEP_REQUEST_INVALID_CODE + "|The sweep needs at least one watched symbol.");
            }

            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // For example, rangeMinutes 1440 puts startTime 86,400,000 ms before now.
            long startTime = now - request.rangeMinutes * 60 * 1000;

            // Integer division: a range of 1440 at frequency 60 gives 24; a range smaller than the
            // frequency gives 0.
            long expectedCandles = request.rangeMinutes / request.frequencyMinutes;

            // Load each symbol's cached window once, up front: the parameter and fold loops
            // replay in memory and the request is already final before any worker runs.
            Dictionary<string, List<SymbolHistory>> candlesBySymbol = new();
            DateTime sweepStartUtc = DateTimeOffset.FromUnixTimeMilliseconds(startTime).UtcDateTime;
            DateTime sweepEndUtc = DateTimeOffset.FromUnixTimeMilliseconds(now).UtcDateTime;

            logger.LogInformation($"Optimization cache: loading {watchedSymbols.Count} symbols for " +
                                  $"{sweepStartUtc:u}–{sweepEndUtc:u} at {request.frequencyMinutes} minute(s).");

            using SymbolRetrievalProgressTracker cacheProgress = new(SymbolRetrievalPhase.LoadingCachedSeries,
                                                                      watchedSymbols.Count, "Optimization cache",
                                                                      logger, null, 5000);

            foreach (WatchedSymbol watched in watchedSymbols)
            {
                cacheProgress.StartSymbol(watched.Symbol);
                Stopwatch symbolLoadClock = Stopwatch.StartNew();

                List<SymbolHistory> candles = HistoricalCandleCache.FindRange(market, watched.Symbol,
                                                request.frequencyMinutes, startTime, now, dbConnectionString);

                // Used only for logging; when expectedCandles is 0 it reports 100%.
                double coverage = expectedCandles > 0 ? candles.Count * 100.0 / expectedCandles : 100.0;
                logger.LogDebug($"Optimization cache: {watched.Symbol} loaded {candles.Count} candles " +
                                $"({coverage:F1}% of ~{expectedCandles}) in {symbolLoadClock.ElapsedMilliseconds} ms.");

                // An integer form of coverage < 90%. With 24 expected, the threshold is 2160, so
                // 22 candles (2200) pass and 21 (2100) fail. With 0 expected, this check never
                // refuses.
                if (candles.Count * 100 < expectedCandles * MIN_CACHE_COVERAGE_PERCENT)
                {
                    logger.LogWarning($"Optimization cache: refusing sweep because {watched.Symbol} has " +
                                      $"{candles.Count} of ~{expectedCandles} required candles.");
                    // Returning here drops the candles already loaded and disposes the progress
                    // tracker.
                    return (0, SWEEP_CACHE_INCOMPLETE_CODE + $"|The candle cache holds {candles.Count} of ~{expectedCandles} " +
                                $"candles for {watched.Symbol}. Run a normal backtest over this range first to populate the cache.");
                }

                candlesBySymbol[watched.Symbol] = candles;
                cacheProgress.CompleteSymbol(candles.Count, true, false);
            }

            logger.LogInformation($"Optimization cache: loaded {watchedSymbols.Count} symbols and " +
                                  $"{cacheProgress.TotalItems} candles.");

            // Example: MinDecisionRounds 0 gives a warmup of 2, and 5 gives 6.
            int warmup = Math.Max(1, (int)bot.MinDecisionRounds) + 1;

            // Folds are sized from the shortest series, so every fold's candle indexes exist for
            // every symbol. Min is safe because at least one symbol was loaded.
            int shortestSeries = candlesBySymbol.Values.Min(c => c.Count);

            List<OptimizationFold> folds;

            try
            {
                // The fold split's range or state errors become invalid-request reasons.
                folds = OptimizationPlanner.SplitFolds(shortestSeries, request.foldCount, warmup);
            }
            catch (Exception ex) when (ex is ArgumentOutOfRangeException or InvalidOperationException)
            {
                return (0, SWEEP_REQUEST_INVALID_CODE + "|" + ex.Message);
            }

            // Both tables are initialized before the run row is written and before the background
            // task writes result rows.
            OptimizationRun.Init(dbConnectionString);

            OptimizationResult.Init(dbConnectionString);

            OptimizationRun run = new()
            {
                BotId = bot.Id,
                Status = "Running",
                RequestJson = JsonSerializer.Serialize(request),
                TotalCombinations = combinations.Count,
                FoldCount = folds.Count,
                StartedAtUtc = DateTime.UtcNow.ToString("o")
            };

            OptimizationRun.Save(run, dbConnectionString);

            // Reads back the newest run to learn the Id assigned on save.
            run = OptimizationRun.GetLatest(dbConnectionString);

            // Each sweep gets its own token source, and Cancel signals the current one.
            cancelSource = new();

            CancellationToken token = cancelSource.Token;

            // Set inside the lock before the task starts, so ActiveRunId never lags behind a
            // started sweep.
            activeRunId = run.Id;

            long runId = run.Id;

            // The task runs outside the lock and uses only the values captured here.
            sweepTask = Task.Run(() => ExecuteSweep(runId, bot, combinations, folds, candlesBySymbol, request,
                                                    dbConnectionString, liveRoundInProgress, token));

            // A null reason means success.
            return (runId, null);
        }
    }

    /// <summary>Requests cooperative cancellation. The loop stops before its next
    /// fold and marks the run Cancelled; already-finished work stays in the DB.</summary>
    public bool Cancel()
    {
        lock (gate)
        {
            // Returns false when nothing is running.
            if (sweepTask == null || sweepTask.IsCompleted)
            {
                return false;
            }

            // This only signals. ExecuteSweep stops at its next token check, during a
            // YieldToLiveRounds delay, or inside RunAsync, which receives the token.
            cancelSource?.Cancel();

            return true;
        }
    }

    private async Task ExecuteSweep(long runId, TradeBot baseBot, List<Dictionary<string, decimal>> combinations,
                                    List<OptimizationFold> folds,
                                    Dictionary<string, List<SymbolHistory>> candlesBySymbol,
                                    OptimizationRequestViewModel request, string dbConnectionString,
                                    Func<bool> liveRoundInProgress, CancellationToken token)
    {
        // Loaded once, then mutated and re-saved as progress advances.
        OptimizationRun run = OptimizationRun.GetById(runId, dbConnectionString);

        try
        {
            HeadlessBacktestRunner runner = new();

            // Fees and slippage default to 10 and 5 basis points when the request omits them.
            int feeBps = request.feeBps ?? 10;

            int slippage = request.slippageBps ?? 5;

            for (int comboIndex = 0; comboIndex < combinations.Count; comboIndex++)
            {
                token.ThrowIfCancellationRequested();

                // A fresh copy for each combination, so assignments from earlier combinations
                // never carry over.
                TradeBot sweptBot = TradeBot.Duplicate(baseBot);

                foreach (KeyValuePair<string, decimal> assignment in combinations[comboIndex])
                {
                    OptimizationPlanner.ApplyParameter(sweptBot, assignment.Key, assignment.Value);
                }

                // Serialized once and stored on every fold row of this combination.
                string parametersJson = JsonSerializer.Serialize(combinations[comboIndex]);

                // Evaluate every fold against the same tuned bot before moving on: a
                // combination's per-fold rows land consecutively and folds stay comparable.
                foreach (OptimizationFold fold in folds)
                {
                    token.ThrowIfCancellationRequested();

                    // Runs before each fold, so a live round delays the sweep by at most about two
                    // minutes per fold.
                    await YieldToLiveRounds(liveRoundInProgress, token);

                    // Every symbol is scoped to the fold's candle window.
                    Dictionary<string, List<SymbolHistory>> windowScoped = new();

                    foreach (KeyValuePair<string, List<SymbolHistory>> entry in candlesBySymbol)
                    {
                        // Slices by position, not by time. For a fold from 100 to 250 exclusive,
                        // each symbol gets candles 100 through 249, which is 150 items.
                        windowScoped[entry.Key] = entry.Value.Skip(fold.StartCandle)
                                                             .Take(fold.EndCandleExclusive - fold.StartCandle).ToList();
                    }

                    HeadlessBacktestResult result = await runner.RunAsync(new HeadlessBacktestRequest(sweptBot,
                                                        windowScoped, request.frequencyMinutes, feeBps, slippage), token);

                    // Score comes from return and drawdown. Disqualified is 1 whenever IsQualified
                    // rejects the trade count, and the row is saved either way.
                    OptimizationResult.Save(new OptimizationResult
                    {
                        RunId = runId,
                        CombinationIndex = comboIndex,
                        ParametersJson = parametersJson,
                        FoldIndex = fold.Index,
                        IsValidationFold = fold.IsValidationFold ? 1 : 0,
                        ReturnPct = result.ReturnPct,
                        MaxDrawdown = result.MaxDrawdown,
                        WinRate = result.WinRate,
                        ProfitFactor = result.ProfitFactor,
                        TradeCount = result.TradeCount,
                        Score = OptimizationPlanner.Score(result.ReturnPct, result.MaxDrawdown),
                        Disqualified = OptimizationPlanner.IsQualified(result.TradeCount) ? 0 : 1
                    }, dbConnectionString);

                    // One-based index of the last finished fold, saved after each fold as a
                    // progress marker.
                    run.CurrentFold = fold.Index + 1;

                    OptimizationRun.Save(run, dbConnectionString);
                }

                run.CompletedCombinations = comboIndex + 1;

                // Reset between combinations, so 0 means no fold of the next combination has
                // finished yet.
                run.CurrentFold = 0;

                OptimizationRun.Save(run, dbConnectionString);
            }

            // Completed is reached only after every combination has gone through every fold.
            run.Status = "Completed";

            run.FinishedAtUtc = DateTime.UtcNow.ToString("o");

            OptimizationRun.Save(run, dbConnectionString);
        }
        catch (OperationCanceledException)
        {
            // Also catches the TaskCanceledException that Task.Delay throws; rows saved before
            // cancellation stay.
            run.Status = "Cancelled";

            run.FinishedAtUtc = DateTime.UtcNow.ToString("o");

            OptimizationRun.Save(run, dbConnectionString);
        }
        catch (Exception ex)
        {
            // Any other error ends the run as Failed with its message; results already saved are
            // kept.
            run.Status = "Failed";

            run.Error = ex.Message;

            run.FinishedAtUtc = DateTime.UtcNow.ToString("o");

            OptimizationRun.Save(run, dbConnectionString);
        }
    }

    /// <summary>
    /// Cooperative coordination with the single-flight live round: waits while a live
    /// round is in progress, bounded by a two-minute safety valve. Cancellation is
    /// observed promptly even while waiting.
    /// </summary>
    private static async Task YieldToLiveRounds(Func<bool> liveRoundInProgress, CancellationToken token)
    {
        // With no callback supplied, the sweep never waits.
        if (liveRoundInProgress == null)
        {
            return;
        }

        DateTime waitStart = DateTime.UtcNow;

        // Polls every 250 ms for at most two minutes, about 480 checks, and then proceeds even if
        // the live round is still running.
        while (liveRoundInProgress() && DateTime.UtcNow - waitStart < TimeSpan.FromMinutes(2))
        {
            token.ThrowIfCancellationRequested();
            // Cancelling the token ends the delay with a TaskCanceledException, which ExecuteSweep
            // treats as cancellation.
            await Task.Delay(250, token);
        }
    }
}
