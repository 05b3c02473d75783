using System.Collections.Concurrent;
using MelriVel.Data;

namespace MelriVel.Services;

/// <summary>A ladder level to lay: buy levels carry quote funds, sell levels base quantity.</summary>
public sealed record LadderLevelSpec(string Side, decimal LevelPrice, decimal Quantity);

/// <summary>A pending level the candle crossed.</summary>
public sealed record LadderLevelFill(TradeBotLadderLevel Level);

public static class LadderEngine
{
    /// <summary>Buy levels step down from the entry price, the budget split evenly.</summary>
    public static List<LadderLevelSpec> LayBuyLevels(decimal entryPrice, long steps, long stepBps, decimal totalBudget) =>
        Lay(TradeBotLadderLevel.SIDE_BUY, entryPrice, steps, -stepBps, totalBudget);

    /// <summary>Sell levels step up from the average price, the quantity split evenly.</summary>
    public static List<LadderLevelSpec> LaySellLevels(decimal averagePrice, long steps, long stepBps, decimal quantity) =>
        Lay(TradeBotLadderLevel.SIDE_SELL, averagePrice, steps, stepBps, quantity);

    private static List<LadderLevelSpec> Lay(string side, decimal price, long steps, long stepBps, decimal amount)
    {
        if (price <= 0m || steps <= 0 || stepBps == 0 || amount <= 0m) return new List<LadderLevelSpec>();
        return Enumerable.Range(1, (int)Math.Min(steps, 100))
            .Select(i => new LadderLevelSpec(side, price * (1m + i * stepBps / 10000m), amount / steps))
            .Where(s => s.LevelPrice > 0m)
            .ToList();
    }

    /// <summary>Buy levels fill when the low reaches them, sell levels when the high does.</summary>
    public static List<LadderLevelFill> CheckFills(SymbolHistory candle, List<TradeBotLadderLevel> pending) =>
        pending.Where(l => l.Side == TradeBotLadderLevel.SIDE_BUY ? candle.lowPrice <= l.LevelPrice : candle.highPrice >= l.LevelPrice)
            .Select(l => new LadderLevelFill(l))
            .ToList();
}

public static class GridStrategy
{
    public const long MinGridLines = 4;
    public const long MaxGridLines = 100;

    public static long ClampGridLines(long lines) => Math.Clamp(lines, MinGridLines, MaxGridLines);

    /// <summary>Null when the manual range and budget make a grid; otherwise the reason they do not.</summary>
    public static string? ValidateGridConfig(decimal low, decimal high, long lines, decimal budget)
    {
        if (low <= 0m || high <= 0m) return "Grid range prices must both be greater than zero.";
        if (high <= low) return "Grid upper price must be above the lower price.";
        if (lines < MinGridLines || lines > MaxGridLines) return $"Grid lines must be between {MinGridLines} and {MaxGridLines}.";
        return budget <= 0m ? "Grid budget must be greater than zero." : null;
    }

    /// <summary>Line prices from low to high, evenly spaced.</summary>
    public static List<decimal> Lines(decimal low, decimal high, long lines)
    {
        var n = ClampGridLines(lines);
        return Enumerable.Range(0, (int)n).Select(i => low + (high - low) * i / (n - 1)).ToList();
    }
}

public static class RebalanceStrategy
{
    /// <summary>Free funds plus staked holdings at current prices.</summary>
    public static decimal ComputePortfolioValue(List<TradeBot> bots, Func<string, decimal> price) =>
        bots.Sum(b => b.GetCurrentQty() + ComputeDeployedValue(b, price));

    public static decimal ComputeDeployedValue(TradeBot bot, Func<string, decimal> price) =>
        string.IsNullOrEmpty(bot.StakedSymbol) ? 0m : bot.GetStakedPurchaseQty() * price(bot.StakedSymbol);

    /// <summary>Compares the deployed value with the target share of the investable portfolio; a deviation
    /// above the threshold gives the side and quote value that restore the target.</summary>
    public static (bool NeedsRebalance, string Side, decimal TradeQuoteValue) EvaluateDeviation(
        decimal portfolioValue, decimal deployedValue, long targetWeightBps, long thresholdBps, long cashReservePercent)
    {
        if (portfolioValue <= 0m) return (false, string.Empty, 0m);
        var target = portfolioValue * (1m - cashReservePercent / 100m) * targetWeightBps / 10000m;
        var diff = target - deployedValue;
        var deviationBps = Math.Abs(diff) / portfolioValue * 10000m;
        return deviationBps <= thresholdBps ? (false, string.Empty, 0m) : (true, diff > 0m ? "Buy" : "Sell", Math.Abs(diff));
    }
}

public enum ExclusiveAssetReservationSource { PredictionBuy, LadderBuy, GridScheduledBuy }

/// <summary>A buy a bot means to make this round, in the order the round schedules it.</summary>
public sealed record RoundBuyIntent(long BotId, string Symbol, int IntentOrder, string IntentKey, ExclusiveAssetReservationSource Source);

/// <summary>An intent refused because another bot holds the symbol exclusively.</summary>
public sealed record ExclusiveAssetEntryBlock(
    RoundBuyIntent Intent, ExclusiveAssetReservationSource ReservationSource, long OwnerBotId, string ReservationKey);

public sealed class ExclusiveAssetResolution(IEnumerable<ExclusiveAssetEntryBlock> blocks)
{
    public static readonly ExclusiveAssetResolution None = new(Array.Empty<ExclusiveAssetEntryBlock>());
    private readonly List<ExclusiveAssetEntryBlock> blocks = blocks.ToList();

    public ExclusiveAssetEntryBlock? FindBlock(long botId, string intentKey) =>
        blocks.FirstOrDefault(b => b.Intent.BotId == botId && b.Intent.IntentKey == intentKey);
}

public enum PredictionScope { StakedSymbol, AllWatched }

/// <summary>What a bot predicts this round and whether it ranks entry candidates.</summary>
public sealed record PredictionRoundWorkPlan(PredictionScope Scope, bool RanksCandidates);

public static class PredictionRoundWorkPlanner
{
    /// <summary>Monitor rounds, and bots whose regime filter refuses the round's regime, only judge
    /// their holding; other rounds predict every watched symbol and rank candidates.</summary>
    public static PredictionRoundWorkPlan Plan(TradeBot bot, MarketRegime regime, bool isMonitorRound)
    {
        var regimeBlocked = bot.RegimeFilterEnabled > 0 && (bot.AllowedRegimesMask & (1L << (int)regime)) == 0;
        return isMonitorRound || regimeBlocked
            ? new PredictionRoundWorkPlan(PredictionScope.StakedSymbol, false)
            : new PredictionRoundWorkPlan(PredictionScope.AllWatched, true);
    }
}

public sealed record PredictionWorkCounterSnapshot(
    long PlannedRounds, long SymbolEvaluations, long CandidateRankingCalls, long BlockedLadderBuys, long ExecutedLadderSells)
{
    public string ToSummaryLine() =>
        $"PredictionWork PlannedRounds={PlannedRounds} SymbolEvaluations={SymbolEvaluations} " +
        $"CandidateRankingCalls={CandidateRankingCalls} BlockedLadderBuys={BlockedLadderBuys} ExecutedLadderSells={ExecutedLadderSells}";
}

/// <summary>Per-session prediction work, counted atomically.</summary>
public sealed class PredictionWorkCounters
{
    private long planned, evaluations, rankings, blockedBuys, ladderSells;

    public void RecordPredictionEvaluations(PredictionRoundWorkPlan plan, int symbolCount)
    {
        Interlocked.Increment(ref planned);
        Interlocked.Add(ref evaluations, symbolCount);
    }

    public void RecordCandidateRankingCall() => Interlocked.Increment(ref rankings);
    public void RecordBlockedLadderBuy() => Interlocked.Increment(ref blockedBuys);
    public void RecordExecutedLadderSell() => Interlocked.Increment(ref ladderSells);

    public void Reset()
    {
        Interlocked.Exchange(ref planned, 0);
        Interlocked.Exchange(ref evaluations, 0);
        Interlocked.Exchange(ref rankings, 0);
        Interlocked.Exchange(ref blockedBuys, 0);
        Interlocked.Exchange(ref ladderSells, 0);
    }

    public PredictionWorkCounterSnapshot Snapshot() => new(
        Interlocked.Read(ref planned), Interlocked.Read(ref evaluations), Interlocked.Read(ref rankings),
        Interlocked.Read(ref blockedBuys), Interlocked.Read(ref ladderSells));
}

/// <summary>Prediction inputs kept across rounds, keyed by symbol and interval.</summary>
public sealed class PredictionWarmupStore
{
    private readonly ConcurrentDictionary<string, List<SymbolHistory>> entries = new();

    public int Count => entries.Count;
    public void Clear() => entries.Clear();
}

/// <summary>Pattern-day-trade bookkeeping of a session.</summary>
public sealed class PdtGuardService
{
    public static readonly TimeSpan MarketClockRefreshInterval = TimeSpan.FromMinutes(5);
}

/// <summary>One bot of a warm-up unit, with the round sequence its prediction is stamped with.</summary>
public sealed record PredictionWarmupUnitBot(long BotId, long Sequence);

/// <summary>A past candle (by index into the symbol's history) the bots predict from during warm-up.</summary>
public sealed record PredictionWarmupUnit(string Symbol, int OriginIndex, IReadOnlyList<PredictionWarmupUnitBot> Bots);

/// <summary>The warm-up units of a run, grouped by symbol.</summary>
public sealed record PredictionWarmupRunPlan(IReadOnlyList<PredictionWarmupUnit> Units)
{
    public bool IsEmpty => Units.Count == 0;
    public int SymbolCount => Units.Select(u => u.Symbol).Distinct(StringComparer.OrdinalIgnoreCase).Count();
}

/// <summary>A bot's engine, indicators and history depth for warm-up predictions.</summary>
public sealed record PredictionWarmupBotContext(MelriVel.Bots.TradeBotBase Bot, string BotName, List<TradeBotIndicator> Indicators, int HistoryCandles);
