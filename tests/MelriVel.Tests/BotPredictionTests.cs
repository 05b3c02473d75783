using ILGPU.Runtime;
using MelriVel.Bots;
using MelriVel.Data;
using MelriVel.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.ML;

namespace MelriVel.Tests;

public class BotPredictionTests
{
    /// <summary>Hourly candles from a seeded random walk with the given drift per bar; times in DateTime ticks.</summary>
    internal static List<SymbolHistory> Walk(string symbol, int count, double drift, int seed, double noise = 0.01)
    {
        // Fixed seed, so every run builds the same walk and the assertions on it repeat exactly.
        var rnd = new Random(seed);
        var start = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        double price = 100;
        var rows = new List<SymbolHistory>();
        for (int i = 0; i < count; i++)
        {
            double open = price;
            // Each bar scales the price by 1 + drift plus noise spread evenly over ±noise/2. With
            // noise 0 and drift 0.002 the closes run 100, 100.2, 100.4004 and keep rising.
            price *= 1 + drift + (rnd.NextDouble() - 0.5) * noise;
            // High and low sit up to 0.2% outside the open and close, so they always bracket the
            // bar's body.
            double high = Math.Max(open, price) * (1 + rnd.NextDouble() * 0.002), low = Math.Min(open, price) * (1 - rnd.NextDouble() * 0.002);
            decimal vol = 1000 + rnd.Next(500);
            // Each bar closes one tick before the next bar opens, so hourly bars never overlap.
            rows.Add(new SymbolHistory
            {
                Id = i + 1, Symbol = symbol, openPrice = (decimal)open, lastPrice = (decimal)price, highPrice = (decimal)high, lowPrice = (decimal)low,
                volume = vol, quoteVolume = vol * (decimal)price, openTime = start.AddHours(i).Ticks, closeTime = start.AddHours(i + 1).Ticks - 1
            });
        }
        return rows;
    }

    static TradeBot Bot(long minDecisionRounds) => new TradeBot { Id = 7, Name = "bot", MinDecisionRounds = minDecisionRounds, FrequencyRounds = 10 };

    /// <summary>
    /// The factor is 1000 split by integer division, so 13 ids each get "76" and the shares need
    /// not add up to 1000.
    /// </summary>
    static List<TradeBotIndicator> Indicators(params long[] ids) => ids.Select(id => new TradeBotIndicator { BotId = 7, IndicatorId = id, IndicatorFactor = (1000 / ids.Length).ToString() }).ToList();

    [Fact]
    public async Task BotPredictsWithGpuMlAndSsaIndicatorsOnTheCpuAccelerator()
    {
        // An empty accelerator name is expected to land on the CPU, as the next assertion
        // requires, so the test runs on machines without a GPU.
        using var runtime = AnalyzerAcceleratorRuntime.Create("");
        Assert.Equal(AcceleratorType.CPU, runtime.DeviceType);
        var candles = Walk("AAA", 240, 0.001, 1);
        var lookup = new SymbolHistoryCache(s => Task.FromResult(candles));
        // GPU-buffer ids, SDCA, SSA forecast/spike/change-point and SR-CNN; FastTree (16) and LightGBM (35) run too but are not asserted.
        long[] asserted = { 3, 5, 6, 9, 11, 24, 36, 17, 18, 29, 31 };
        var bot = new TradeBotBase(Bot(10));

        var ext = await bot.PerformPredictionsExtended(new MLContext(1), runtime.Accelerator, [new WatchedSymbol { Symbol = "AAA" }],
            Indicators([.. asserted, 16, 35]), 1, lookup, "", () => false, NullLogger.Instance);

        var one = Assert.Single(ext);
        var produced = one.Indicators.Select(i => i.IndicatorId).ToList();
        Assert.All(asserted, id => Assert.Contains(id, produced));
        // Every per-indicator result must report the last close as its current price, to within
        // 0.001.
        Assert.All(one.PerIndicator, p => Assert.True(p.Prediction > 0 && Math.Abs(p.Current - candles[^1].lastPrice) < 0.001m));
        Assert.Equal(7, one.Combined!.BotId);
    }

    [Fact]
    public async Task AnAlwaysRisingSeriesReadsOverboughtOnTheRsi()
    {
        using var runtime = AnalyzerAcceleratorRuntime.Create("");
        // With zero noise every bar gains, so the RSI sees no losses.
        var candles = Walk("UP", 240, 0.002, 4, noise: 0);
        var lookup = new SymbolHistoryCache(s => Task.FromResult(candles));
        var bot = new TradeBotBase(Bot(14));

        var ext = await bot.PerformPredictionsExtended(new MLContext(1), runtime.Accelerator, [new WatchedSymbol { Symbol = "UP" }],
            Indicators(7), 1, lookup, "", () => false, NullLogger.Instance);

        // RSI with gains and no losses is at its top: the price index calls it a sell.
        Assert.Equal((int)BotTickerPredictionSignal.Sell, Assert.Single(Assert.Single(ext).PerIndicator).Signal);
    }

    [Fact]
    public async Task NextMoveBuysTheRisingSymbolOnceEnoughPredictionsAreSettled()
    {
        using var db = new TestDatabase();
        var conn = db.Connection("session");
        BotTickerPrediction.Init(conn);
        using var runtime = AnalyzerAcceleratorRuntime.Create("CPUAccelerator");
        var series = new Dictionary<string, List<SymbolHistory>> { ["UP"] = Walk("UP", 200, 0.01, 2), ["DOWN"] = Walk("DOWN", 200, -0.01, 3) };
        var watch = series.Keys.Select(s => new WatchedSymbol { Symbol = s }).ToList();
        var bot = new TradeBotBase(Bot(3));
        var store = new BotTickerPredictionService();
        var ml = new MLContext(1);
        TradeBotHistory? move = null;

        // Round n sees only the first n candles. Predictions saved in rounds 190–192 are settled
        // by round 193, which reaches MinDecisionRounds of 3.
        for (int n = 190; n < 195; n++)
        {
            var lookup = new SymbolHistoryCache(s => Task.FromResult(series[s].Take(n).ToList()));
            // Settling comes before the decision, so the prediction saved in the previous round
            // already counts.
            foreach (var s in series.Keys) store.FixPastPredictionActuals(s, series[s][n - 1].lastPrice, conn);
            move = await bot.DetermineNextMove(watch, null, store, lookup, "", conn, NullLogger.Instance);
            if (n < 193) Assert.Equal(0, move.Action); // fewer than 3 settled predictions: idle
            var predictions = await bot.PerformPredictions(ml, runtime.Accelerator, watch, Indicators(9, 11, 13), n, lookup, "", () => false, NullLogger.Instance);
            // One prediction for each watched symbol.
            Assert.Equal(2, predictions.Count);
            store.SaveAll(predictions, conn);
        }

        // This is the decision from round 194, the first one after enough predictions have
        // settled.
        Assert.Equal(1, move!.Action);
        Assert.Equal("UP", move.Symbol);
    }
}
