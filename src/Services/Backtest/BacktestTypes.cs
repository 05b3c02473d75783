using MelriVel.Bots;
using MelriVel.Data;
using MelriVel.Data.Interfaces;

namespace MelriVel.Services.Backtest;

/// <summary>A watched symbol whose history could not be loaded for the backtest window.</summary>
public sealed record BacktestSkippedSymbol(string Symbol, string Reason);

/// <summary>Data-point caps of a backtest: at most <see cref="MaxDataPoints"/> candles and
/// MELRIVEL_MAX_BACKTEST_DAYS days (default 1825) of range.</summary>
public static class BacktestGranularity
{
    public const int MaxDataPoints = 1_000_000;
    public const int DefaultWindowCandles = 1000;
    public const int MinWindowCandles = 50;
    public const int MaxWindowCandles = 1_000_000;

    public static int MaxBacktestDays =>
        int.TryParse(Environment.GetEnvironmentVariable("MELRIVEL_MAX_BACKTEST_DAYS"), out var d) && d > 0 ? d : 1825;

    public static long ResolvePointCount(long rangeMinutes, int frequencyMinutes)
    {
        if (frequencyMinutes <= 0) throw new ArgumentOutOfRangeException(nameof(frequencyMinutes), frequencyMinutes, "Frequency must be greater than zero.");
        return (Math.Max(0L, rangeMinutes) + frequencyMinutes - 1) / frequencyMinutes;
    }

    public static long ResolveMaxLookbackMinutes(int frequencyMinutes) =>
        Math.Min((long)MaxDataPoints * frequencyMinutes, (long)MaxBacktestDays * 1440);

    public static bool IsWithinCap(long rangeMinutes, int frequencyMinutes) =>
        ResolvePointCount(rangeMinutes, frequencyMinutes) <= MaxDataPoints && rangeMinutes <= ResolveMaxLookbackMinutes(frequencyMinutes);
}

public sealed record BacktestBuyFill(decimal Quantity, decimal CostBasis, decimal FillPrice, decimal FeePaid);

public sealed record BacktestSellFill(decimal NetProceeds, decimal FillPrice, decimal FeePaid);

/// <summary>Simulated fills: slippage moves the price against the trader, the fee is taken from the notional.</summary>
public static class BacktestExecutionCostModel
{
    public const int MaxBps = 1000;

    public static bool IsValidBps(int bps) => bps >= 0 && bps <= MaxBps;

    /// <summary>Spends <paramref name="funds"/> (quote) at <paramref name="price"/>.</summary>
    public static BacktestBuyFill ResolveBuyFill(decimal price, decimal funds, int feeBps, int slippageBps)
    {
        var fillPrice = price * (1m + slippageBps / 10000m);
        if (fillPrice <= 0m || funds <= 0m) return new BacktestBuyFill(0m, 0m, fillPrice, 0m);
        var fee = funds * feeBps / 10000m;
        return new BacktestBuyFill((funds - fee) / fillPrice, funds, fillPrice, fee);
    }

    /// <summary>Sells <paramref name="quantity"/> (base) at <paramref name="price"/>.</summary>
    public static BacktestSellFill ResolveSellFill(decimal price, decimal quantity, int feeBps, int slippageBps)
    {
        var fillPrice = price * (1m - slippageBps / 10000m);
        var gross = Math.Max(0m, quantity) * fillPrice;
        var fee = gross * feeBps / 10000m;
        return new BacktestSellFill(gross - fee, fillPrice, fee);
    }
}

/// <summary>
/// Replay of the run's candles (BacktestRunCandle, session DB): one round per distinct open time
/// (Unix ms) of the timeline, from the trading start to the end. Each round sees, per symbol, the
/// last <see cref="WindowCandles"/> candles up to the round's open time.
/// </summary>
public sealed class BacktestFeed
{
    private readonly string connection;
    public IReadOnlyList<string> Symbols { get; }
    public long[] Timeline { get; }
    public int WindowCandles { get; }
    public int TradingStartIndex { get; private set; }
    public int CursorIndex { get; private set; }

    private BacktestFeed(string connection, int windowCandles, IReadOnlyList<string> symbols, long[] timeline)
    {
        this.connection = connection;
        WindowCandles = windowCandles;
        Symbols = symbols;
        Timeline = timeline;
    }

    /// <summary>Builds the feed from the stored run candles; a resumed feed (not fresh) takes its
    /// trading start and cursor from the active BacktestRunCheckpoint.</summary>
    public static BacktestFeed FromCheckpoint(string sessionConnection, int windowCandles, string[] symbols, bool freshStart)
    {
        var feed = new BacktestFeed(sessionConnection, windowCandles, symbols, BacktestRunCandle.GetTimeline(sessionConnection, symbols));
        var checkpoint = freshStart ? null : BacktestRunCheckpoint.GetActive(sessionConnection);
        if (checkpoint != null)
        {
            feed.TradingStartIndex = (int)Math.Clamp(checkpoint.TradingStartIndex, 0, feed.Timeline.Length);
            feed.CursorIndex = (int)Math.Clamp(checkpoint.CursorIndex, feed.TradingStartIndex, feed.Timeline.Length);
        }
        return feed;
    }

    /// <summary>Marks candles before <paramref name="tradingStartMs"/> as warm-up; returns how many rounds precede it.</summary>
    public int SetTradingStart(long tradingStartMs)
    {
        var index = Array.FindIndex(Timeline, t => t >= tradingStartMs);
        TradingStartIndex = index < 0 ? Timeline.Length : index;
        CursorIndex = TradingStartIndex;
        return TradingStartIndex;
    }

    /// <summary>Rounds inside the trading window.</summary>
    public int TotalCandles => Timeline.Length - TradingStartIndex;

    /// <summary>Rounds the replay scores (the trading window).</summary>
    public int ScoredCandleCount() => TotalCandles;

    public bool IsComplete => CursorIndex >= Timeline.Length;

    public long TradingStartOpenTime => TradingStartIndex < Timeline.Length ? Timeline[TradingStartIndex] : 0L;

    /// <summary>The next round's open time (the round reads its windows up to it). False when the replay is done.</summary>
    public bool TryNext(out long openTime)
    {
        openTime = 0L;
        if (IsComplete) return false;
        openTime = Timeline[CursorIndex++];
        return true;
    }

    /// <summary>Per symbol, the first price of the trading window and the latest price up to <paramref name="asOfOpenTime"/>.</summary>
    public Dictionary<string, (decimal First, decimal Last)> PriceRange(long asOfOpenTime)
    {
        var result = new Dictionary<string, (decimal, decimal)>();
        foreach (var symbol in Symbols)
        {
            var first = BacktestRunCandle.FindFirstAtOrAfter(symbol, TradingStartOpenTime, connection);
            var last = BacktestRunCandle.FindLatestAtOrBefore(symbol, asOfOpenTime, connection);
            if (first != null && last != null && first.lastPrice > 0m) result[symbol] = (first.lastPrice, last.lastPrice);
        }
        return result;
    }
}

/// <summary>
/// Bots and history of a running backtest. New history rows are queued and written in batches of
/// the given size (and on <see cref="Flush"/>); bot saves go through to the main DB.
/// </summary>
public sealed class BacktestSessionStore
{
    private readonly int batchSize;
    private readonly string sessionConnection;
    private readonly object sync = new();
    private readonly List<TradeBotHistory> pending = new();
    private readonly Dictionary<long, TradeBot> bots = new();

    public BacktestSessionStore(int batchSize, string sessionConnection)
    {
        this.batchSize = Math.Max(1, batchSize);
        this.sessionConnection = sessionConnection;
        HistoryService = new QueuedHistory(this);
        BotService = new TrackedBots(this);
    }

    public ITradeBotHistory HistoryService { get; }
    public ITradeBot BotService { get; }

    public void TrackBots(IEnumerable<TradeBot> tracked)
    {
        lock (sync) foreach (var bot in tracked) bots[bot.Id] = bot;
    }

    public List<TradeBot> GetBots()
    {
        lock (sync) return bots.Values.OrderBy(b => b.Id).ToList();
    }

    /// <summary>Writes the queued history rows to the session DB and every tracked bot to the main DB.</summary>
    public void Flush(string sessionConnectionString, string connectionString)
    {
        List<TradeBotHistory> rows;
        List<TradeBot> all;
        lock (sync)
        {
            rows = pending.ToList();
            pending.Clear();
            all = bots.Values.ToList();
        }
        if (rows.Count > 0) TradeBotHistory.InsertBulk(rows, sessionConnectionString);
        foreach (var bot in all) TradeBot.Save(bot, connectionString);
    }

    private sealed class QueuedHistory(BacktestSessionStore store) : ITradeBotHistory
    {
        public List<TradeBotHistory> GetAllForBot(long tradeBotId, string connectionString)
        {
            var rows = TradeBotHistory.GetAllForBot(tradeBotId, connectionString);
            lock (store.sync) rows.AddRange(store.pending.Where(h => h.TradeBotId == tradeBotId));
            return rows;
        }

        public bool Save(TradeBotHistory history, string connectionString)
        {
            // Rows already stored (or saved to another DB) are written at once.
            if (history.Id != 0 || connectionString != store.sessionConnection)
                return TradeBotHistory.Save(history, connectionString);
            List<TradeBotHistory>? batch = null;
            lock (store.sync)
            {
                if (!store.pending.Contains(history)) store.pending.Add(history);
                if (store.pending.Count >= store.batchSize)
                {
                    batch = store.pending.ToList();
                    store.pending.Clear();
                }
            }
            return batch == null || TradeBotHistory.InsertBulk(batch, connectionString);
        }
    }

    private sealed class TrackedBots(BacktestSessionStore store) : ITradeBot
    {
        public bool Save(TradeBot bot, string connectionName)
        {
            lock (store.sync) if (store.bots.ContainsKey(bot.Id)) store.bots[bot.Id] = bot;
            return TradeBot.Save(bot, connectionName);
        }
    }
}

/// <summary>Scoped state of one running backtest.</summary>
public sealed class BacktestRunContext(
    BacktestFeed feed, int warmUpLookback, int windowCandles, int intervalMinutes, string resolvedInterval,
    DateTime sourceStartUtc, DateTime sourceEndUtc, TimeSpan step, BacktestSessionStore sessionStore,
    int feeBps, int slippageBps, DateTime warmupFetchStartUtc, int requiredWarmupCandles,
    AnalyzerHistoryWindowPlan historyWindowPlan, bool isFreshStart)
{
    public BacktestFeed Feed { get; } = feed;
    public int WarmUpLookback { get; } = warmUpLookback;
    public int WindowCandles { get; } = windowCandles;
    public int IntervalMinutes { get; } = intervalMinutes;
    public string ResolvedInterval { get; } = resolvedInterval;
    public DateTime SourceStartUtc { get; } = sourceStartUtc;
    public DateTime SourceEndUtc { get; } = sourceEndUtc;
    public TimeSpan Step { get; } = step;
    public BacktestSessionStore SessionStore { get; } = sessionStore;
    public int FeeBps { get; } = feeBps;
    public int SlippageBps { get; } = slippageBps;
    public DateTime WarmupFetchStartUtc { get; } = warmupFetchStartUtc;
    public int RequiredWarmupCandles { get; } = requiredWarmupCandles;
    public AnalyzerHistoryWindowPlan HistoryWindowPlan { get; } = historyWindowPlan;
    public bool IsFreshStart { get; set; } = isFreshStart;
    public ILadderLevelStore LadderStore { get; } = SqliteLadderLevelStore.Instance;

    /// <summary>Open time (Unix ms) of the round being replayed; 0 before the first round.</summary>
    public long CurrentOpenTime { get; set; }

    /// <summary>Buy-and-hold prices per symbol over the replayed part of the window.</summary>
    public Dictionary<string, (decimal First, decimal Last)> BenchmarkSeries =>
        Feed.PriceRange(CurrentOpenTime > 0 ? CurrentOpenTime : long.MaxValue);
}

public sealed record BacktestMetrics(
    decimal WinRate, decimal ProfitFactor, decimal AvgTradePnl, decimal MedianTradePnl, decimal AvgHoldRounds,
    decimal ExposureFraction, decimal ReturnPct, decimal SharpeIndicative, decimal BenchmarkReturnPct,
    decimal BenchmarkBestReturnPct, decimal BenchmarkWorstReturnPct, string BenchmarkSymbol);

/// <summary>Per-bot results of a backtest from its sell rows and the buy-and-hold benchmark.</summary>
public static class BacktestMetricsCalculator
{
    public static BacktestMetrics Calculate(
        IReadOnlyList<TradeBotHistory> history, long scoredCandles, long frequencyMinutes, decimal initialFunds,
        decimal finalFunds, decimal totalFeesPaid, IReadOnlyDictionary<string, (decimal First, decimal Last)> benchmark)
    {
        var pnls = history.Where(h => h.Action == (long)TradeBotHistory.eAction.Sell).Select(h => h.Profit).OrderBy(p => p).ToList();
        var sells = history.Where(h => h.Action == (long)TradeBotHistory.eAction.Sell).ToList();
        decimal gains = pnls.Where(p => p > 0m).Sum(), losses = -pnls.Where(p => p < 0m).Sum();
        decimal avg = pnls.Count > 0 ? pnls.Average() : 0m;
        decimal median = pnls.Count == 0 ? 0m : pnls.Count % 2 == 1 ? pnls[pnls.Count / 2] : (pnls[pnls.Count / 2 - 1] + pnls[pnls.Count / 2]) / 2m;
        double std = pnls.Count > 1 ? Math.Sqrt(pnls.Select(p => Math.Pow((double)(p - avg), 2)).Sum() / (pnls.Count - 1)) : 0d;
        var returns = benchmark.ToDictionary(b => b.Key, b => (b.Value.Last - b.Value.First) / b.Value.First * 100m);
        var best = returns.OrderByDescending(r => r.Value).FirstOrDefault();
        return new BacktestMetrics(
            pnls.Count > 0 ? (decimal)pnls.Count(p => p > 0m) / pnls.Count : 0m,
            losses > 0m ? gains / losses : gains > 0m ? gains : 0m,
            avg, median,
            sells.Count > 0 ? (decimal)sells.Average(h => h.HoldRounds) : 0m,
            scoredCandles > 0 ? Math.Min(1m, (decimal)sells.Sum(h => h.HoldRounds) / scoredCandles) : 0m,
            initialFunds > 0m ? (finalFunds - initialFunds) / initialFunds * 100m : 0m,
            std > 0d ? (decimal)((double)avg / std * Math.Sqrt(pnls.Count)) : 0m,
            returns.Count > 0 ? returns.Values.Average() : 0m,
            returns.Count > 0 ? returns.Values.Max() : 0m,
            returns.Count > 0 ? returns.Values.Min() : 0m,
            best.Key ?? string.Empty);
    }
}
