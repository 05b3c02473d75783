using MelriVel.Data;
using MelriVel.Services;

namespace MelriVel.Tests;

public class CandleAggregationTests
{
    private static SymbolHistory Bar(long minute, decimal open, decimal high, decimal low, decimal close) => new()
    {
        Symbol = "BTCUSDT", openTime = minute * 60_000L, openPrice = open, highPrice = high, lowPrice = low, lastPrice = close, volume = 1m,
    };

    [Fact]
    public void FetchIntervalTilesTheRequestAndBarsAggregateAndCarryForward()
    {
        Assert.True(CandleFrequencyLadder.IsSupported(60));
        // 45 minutes is expected to be fetched as 15-minute bars, the largest listed divisor. When
        // no listed interval divides 30, 60 is expected.
        Assert.Equal(15, CandleAggregation.ResolveFetchIntervalMinutes(45, new[] { 1, 5, 15, 60 }));
        Assert.Equal(60, CandleAggregation.ResolveFetchIntervalMinutes(30, new[] { 60, 240 }));

        // Three 15-minute bars in the first hour, none in the second, one in the third.
        var bars = new List<SymbolHistory>
        {
            Bar(0, 10, 12, 9, 11), Bar(15, 11, 15, 10, 14), Bar(30, 14, 14, 8, 9), Bar(120, 20, 21, 19, 20),
        };
        var hourly = CandleAggregation.Extrapolate(bars, "BTCUSDT", 60, 15);

        // Buckets are keyed by minute of open: 0–45 fall in hour 0, and minute 120 opens hour 120
        // alone.
        Assert.Equal(new long[] { 0, 60, 120 }, hourly.Select(b => b.openTime / 60_000L));
        // Open comes from the first bar and close from the last. The high of 15 is the maximum,
        // the low of 8 is the minimum, and volume 3 is the sum.
        Assert.Equal((10m, 15m, 8m, 9m, 3m), (hourly[0].openPrice, hourly[0].highPrice, hourly[0].lowPrice, hourly[0].lastPrice, hourly[0].volume));
        // The empty hour carries the last close with no volume.
        Assert.Equal((9m, 9m, 0m), (hourly[1].openPrice, hourly[1].lastPrice, hourly[1].volume));
    }
}
