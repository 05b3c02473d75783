/*
 * Feeds rising, falling and flat synthetic candle series through the regime evaluator. It expects
 * Bull, Bear and Sideways in symbol order, and a combined vote of Sideways.
 */
using MelriVel.Data;
using MelriVel.Services;

namespace MelriVel.Tests;

public class RegimeTests
{
    [Fact]
    public void RisingFallingAndFlatSeriesGetDifferentRegimes()
    {
        using var runtime = AnalyzerAcceleratorRuntime.Create("");
        var universe = RegimeSymbolUniverse.FromWatched(new[] { "UP", "DOWN", "FLAT" }.Select(s => new WatchedSymbol { Symbol = s }));
        var candles = BotPredictionTests.Walk("UP", 120, 0.004, 4).Concat(BotPredictionTests.Walk("DOWN", 120, -0.004, 5))
            .Concat(BotPredictionTests.Walk("FLAT", 120, 0, 6, 0.002)).ToList();

        var run = runtime.Regime.Evaluate(universe, candles);

        Assert.Equal(new[] { MarketRegime.Bull, MarketRegime.Bear, MarketRegime.Sideways }, run.Result.Regimes);
        Assert.Equal(3, run.SymbolCount);
        // Result is cast to RegimeVoteOutcome to read the single combined regime that the vote
        // produces from the three per-symbol regimes.
        Assert.Equal(MarketRegime.Sideways, ((RegimeVoteOutcome)run.Result).Regime);
    }
}
