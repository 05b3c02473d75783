/*
 * Replays a warm-up plan unit by unit and collects each bot's reconstructed predictions. For every
 * unit, RunUnit groups the participating bots by history depth, and RunUnitAtDepth builds one
 * candle window ending at the unit's origin index and uploads its series to accelerator buffers
 * shared by that group. Each bot's report is stamped with the candle after the origin as its
 * actual outcome, then appended to a per-bot list that ExecuteAsync seeds up front. The stop check
 * runs before every unit and returns the partial results. A failing unit or bot is logged and
 * skipped.
 */
using MelriVel.Data;
using ILGPU;
using ILGPU.Runtime;
using Microsoft.Extensions.Logging;
using Microsoft.ML;

namespace MelriVel.Services;

/// <summary>
/// Consumes a <see cref="PredictionWarmupRunPlan"/> in canonical order and produces the
/// reconstructed predictions per participant, without touching storage.
/// </summary>
public static class PredictionWarmupRunner
{
    public static async Task<Dictionary<long, List<BotTickerPrediction>>> ExecuteAsync(
        PredictionWarmupRunPlan plan,
        IReadOnlyDictionary<long, PredictionWarmupBotContext> botsById,
        IReadOnlyDictionary<string, SymbolHistory[]> historiesBySymbol,
        MLContext ml,
        Accelerator accelerator,
        Func<bool> seekToStop,
        ILogger logger,
        Action<string, int, int>? symbolProgress = null,
        Action<string>? detailProgress = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(botsById);
        ArgumentNullException.ThrowIfNull(historiesBySymbol);

        var generated = new Dictionary<long, List<BotTickerPrediction>>();

        // Every known bot gets a list here, even one that ends up with no predictions, so callers
        // can rely on a key per bot and RunUnitAtDepth can index the dictionary directly.
        foreach (var botId in botsById.Keys)
        {
            generated[botId] = new List<BotTickerPrediction>();
        }

        // An empty plan returns the seeded empty lists without calling any progress callback.
        if (plan.IsEmpty)
        {
            return generated;
        }

        var currentSymbol = string.Empty;
        var symbolIndex = 0;
        var prefixesOfSymbol = 0;
        var prefixOrdinal = 0;

        foreach (var unit in plan.Units)
        {
            if (seekToStop())
            {
                return generated;
            }
            // A symbol counts as finished when the next unit's symbol differs from the previous
            // one, compared case-insensitively.
            if (!string.Equals(unit.Symbol, currentSymbol, StringComparison.OrdinalIgnoreCase))
            {
                // This branch also fires for the empty-symbol guard at the start, so only report completion when a symbol was actually in progress.
                if (currentSymbol.Length > 0)
                {
                    // The pre-increment numbers completed symbols from 1, so the first finished
                    // symbol reports 1 of SymbolCount.
                    symbolProgress?.Invoke(currentSymbol, ++symbolIndex, plan.SymbolCount);
                }

                currentSymbol = unit.Symbol;
                // This scans the whole plan, so the total counts every unit of this symbol
                // wherever it sits in the plan.
                prefixesOfSymbol = CountUnitsFor(plan, unit.Symbol);
                prefixOrdinal = 0;
            }
            // This is incremented before the skip check, so skipped units still advance the count:
            // the third BTC unit of five reads "prefix 3 of 5".
            prefixOrdinal++;
            detailProgress?.Invoke($"{unit.Symbol} — prefix {prefixOrdinal} of {prefixesOfSymbol}");

            // The candle after the origin is needed as the actual outcome. With 10 candles,
            // OriginIndex 9 gives 10 >= 10 and is skipped, while 8 is kept.
            if (!historiesBySymbol.TryGetValue(unit.Symbol, out var candles) || candles == null ||
                unit.OriginIndex < 0 || unit.OriginIndex + 1 >= candles.Length)
            {
                continue;
            }

            try
            {
                // An exception here only abandons this unit and the loop moves on; per-bot
                // failures are caught inside RunUnitAtDepth instead.
                RunUnit(unit, candles, botsById, ml, accelerator, logger, generated, detailProgress, prefixOrdinal, prefixesOfSymbol);
            }
            catch (Exception ex)
            {
                logger.LogWarning($"Prediction warm-up failed for {unit.Symbol} at prefix {unit.OriginIndex}: {ex.Message}");
            }
        }

        // The last symbol never sees a change of symbol, so its completion is reported here,
        // unless a stop request returned early.
        if (currentSymbol.Length > 0)
        {
            symbolProgress?.Invoke(currentSymbol, ++symbolIndex, plan.SymbolCount);
        }
        // The method does no asynchronous work; everything above runs on the caller's thread
        // before this already-completed await.
        await Task.CompletedTask;
        return generated;
    }

    private static int CountUnitsFor(PredictionWarmupRunPlan plan, string symbol)
    {
        var count = 0;
        foreach (var u in plan.Units)
        {
            if (string.Equals(u.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// One unit's reconstruction, fan-out split by history depth.
    /// </summary>
    private static void RunUnit(
        PredictionWarmupUnit unit,
        SymbolHistory[] candles,
        IReadOnlyDictionary<long, PredictionWarmupBotContext> botsById,
        MLContext ml,
        Accelerator accelerator,
        ILogger logger,
        Dictionary<long, List<BotTickerPrediction>> generated,
        Action<string>? detailProgress,
        int unitOrdinal,
        int unitsForSymbol)
    {
        // Safe to index because ExecuteAsync only calls this when OriginIndex + 1 is inside the
        // array.
        var actual = candles[unit.OriginIndex + 1];

        // Bots missing from botsById are dropped. Depth is clamped to at least 1, so a zero or
        // negative HistoryCandles still gets a one-candle window. Bots with the same depth share
        // one window and one set of buffers.
        var groupsByDepth = unit.Bots
            .Where(participant => botsById.ContainsKey(participant.BotId))
            .GroupBy(participant => Math.Max(1, botsById[participant.BotId].HistoryCandles));

        foreach (var group in groupsByDepth)
        {
            RunUnitAtDepth(unit, candles, actual, group.Key, group, botsById, ml, accelerator, logger, generated, detailProgress, unitOrdinal, unitsForSymbol);
        }
    }

    private static void RunUnitAtDepth(
        PredictionWarmupUnit unit,
        SymbolHistory[] candles,
        SymbolHistory actual,
        int historyCandles,
        IEnumerable<PredictionWarmupUnitBot> participants,
        IReadOnlyDictionary<long, PredictionWarmupBotContext> botsById,
        MLContext ml,
        Accelerator accelerator,
        ILogger logger,
        Dictionary<long, List<BotTickerPrediction>> generated,
        Action<string>? detailProgress,
        int unitOrdinal,
        int unitsForSymbol)
    {
        // With OriginIndex 20 and depth 10 the window is candles 11..20. With OriginIndex 5 it
        // starts at 0 and holds only 6 candles, fewer than requested.
        var startIndex = Math.Max(0, unit.OriginIndex - historyCandles + 1);
        var window = new List<SymbolHistory>(unit.OriginIndex - startIndex + 1);
        for (var i = startIndex; i <= unit.OriginIndex; i++)
        {
            window.Add(SymbolHistory.Duplicate(candles[i]));
        }

        // Each series is uploaded once per depth group and disposed when this method returns,
        // after every participant has used it. Prices become float, while the open and close times
        // stay long.
        using var closePrices = accelerator.Allocate1D(window.Select(s => (float)s.lastPrice).ToArray());
        using var highPrices = accelerator.Allocate1D(window.Select(s => (float)s.highPrice).ToArray());
        using var lowPrices = accelerator.Allocate1D(window.Select(s => (float)s.lowPrice).ToArray());
        using var quoteVolumes = accelerator.Allocate1D(window.Select(s => (float)s.quoteVolume).ToArray());
        using MemoryBuffer1D<long, Stride1D.Dense> openTime = accelerator.Allocate1D(window.Select(s => s.openTime).ToArray());
        using MemoryBuffer1D<long, Stride1D.Dense> closeTime = accelerator.Allocate1D(window.Select(s => s.closeTime).ToArray());
        using var volumes = accelerator.Allocate1D(window.Select(s => (float)s.volume).ToArray());
        using var openPrices = accelerator.Allocate1D(window.Select(s => (float)s.openPrice).ToArray());
        // The width is taken after the float conversion, as high minus low.
        using var rangeWidths = accelerator.Allocate1D(window.Select(s => (float)s.highPrice - (float)s.lowPrice).ToArray());

        foreach (var participant in participants)
        {
            if (!botsById.TryGetValue(participant.BotId, out var bot))
            {
                continue;
            }

            detailProgress?.Invoke($"{unit.Symbol} — prefix {unitOrdinal} of {unitsForSymbol} — {bot.BotName}");

            try
            {
                // The bot receives both the candle list and the device buffers for the same
                // window.
                var predictionReport = bot.Bot.GetPrediction
                (
                    ml,
                    accelerator,
                    unit.Symbol,
                    bot.Indicators,
                    participant.Sequence,
                    bot.Bot.EnsureCalculusService(),
                    window,
                    closePrices, highPrices, lowPrices, quoteVolumes, openTime, closeTime, volumes, openPrices, rangeWidths
                );

                if (predictionReport == null)
                {
                    // At debug level because a pre-fill legitimately produces one per indicator until its history window fills.
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug($"{bot.BotName} produced no warm-up prediction for {unit.Symbol} at prefix {unit.OriginIndex} — all indicators skipped.");
                    }
                    continue;
                }

                // Stamping with the next candle's open time and last price pairs each prediction
                // with the outcome it should have foreseen.
                predictionReport.BotId = participant.BotId;
                predictionReport.OpenTimeTicks = actual.openTime;
                predictionReport.Actual = actual.lastPrice;
                generated[participant.BotId].Add(predictionReport);
            }
            catch (Exception ex)
            {
                // Only this bot's result is lost; the other participants in the group still run.
                logger.LogWarning($"{bot.BotName} warm-up prediction failed for {unit.Symbol} at prefix {unit.OriginIndex}: {ex.Message}");
            }
        }
    }
}
