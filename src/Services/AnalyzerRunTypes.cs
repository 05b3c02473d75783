using MelriVel.Data;

namespace MelriVel.Services;

/// <summary>Which kind of run the analyzer is preparing or executing.</summary>
public enum AnalyzerRunMode { Backtest, Simulation, Live }

/// <summary>Startup stages a run reports before its first trading round.</summary>
public enum RunStartupPhase { None, PreparingBacktest, Trading }

public enum SymbolRetrievalPhase { LoadingCachedSeries, BuildingFeed }

/// <summary>Life of one lifecycle command (start or stop) run by the session coordinator.</summary>
public enum LifecycleCommandState { Pending, Running, CanceledBeforeCommit, Committing, Committed, Failed }

/// <summary>A class (not a struct) so the reporter can publish it through a volatile field.</summary>
public sealed record RunStartupProgress(
    RunStartupPhase Phase, string RunId, AnalyzerRunMode Mode, int Completed, int Total,
    string Unit, string Detail, long ElapsedMs);

public sealed record SymbolRetrievalProgress(
    SymbolRetrievalPhase Phase, int Completed, int Total, int Failed, int Skipped, string Symbol, long ElapsedMs);

/// <summary>A watched symbol left out of a run, with the reason it did not qualify.</summary>
public sealed record ExcludedRunSymbol(
    string Symbol, string ReasonCode, string Reason, int RequiredCandles, int LoadedCandles,
    DateTime? EarliestLoadedUtc, DateTime? LatestLoadedUtc)
{
    public string Describe() => $"{Symbol} — {Reason} ({LoadedCandles}/{RequiredCandles} candles)";
}

/// <summary>Clock and history bounds of a run, saved as its checkpoint.</summary>
public sealed record AnalyzerRunWindow(
    string RunId, AnalyzerRunMode Mode, int FrequencyMinutes, DateTime RequestedStartUtc, DateTime? RequestedEndUtc,
    DateTime WarmupFetchStartUtc, int RequiredWarmupCandles, DateTime? FirstTradingCandleUtc,
    IReadOnlyList<string> EffectiveSymbolOrder, IReadOnlyList<ExcludedRunSymbol> ExcludedSymbols)
{
    public AnalyzerHistoryWindowPlan HistoryWindowPlan { get; init; } = AnalyzerHistoryWindowPlan.None;
}

/// <summary>The configured window an indicator (or a bot) was raised from, for the override warning.</summary>
public sealed record WarmupConfigurationOverride(string ConfiguredField, long ConfiguredValue, long EffectiveValue, string Reason);

/// <summary>Candles one indicator needs before its first output.</summary>
public sealed record WarmupRequirement(string Name, string Kind, int Candles, WarmupConfigurationOverride? ConfigurationOverride = null)
{
    public static readonly WarmupRequirement None = new("none", "None", 0);
    public string Describe() => $"{Name} ({Kind}) needs {Candles} candle(s)";
}

public sealed record BotWarmupRequirement(
    long BotId, string BotName, long StrategyMode, int RequiredCandles, WarmupRequirement Dominant,
    IReadOnlyList<WarmupRequirement> Breakdown)
{
    public IEnumerable<WarmupRequirement> ConfigurationOverrides => Breakdown.Where(r => r.ConfigurationOverride != null);
}

/// <summary>Warm-up candles the selected bots need: the largest requirement over their indicators.</summary>
public record AnalyzerWarmupPlan(int RequiredCandles, WarmupRequirement Dominant, IReadOnlyList<BotWarmupRequirement> BotRequirements);

/// <summary>The plan as the resolver computes it at run start.</summary>
public sealed record AnalyzerWarmupRequirementResolution(
    int RequiredCandles, WarmupRequirement Dominant, IReadOnlyList<BotWarmupRequirement> BotRequirements)
    : AnalyzerWarmupPlan(RequiredCandles, Dominant, BotRequirements);

public static class AnalyzerWarmupRequirementResolver
{
    /// <summary>Throws ArgumentOutOfRangeException for an indicator with no declared requirement.
    /// A floor in <paramref name="minimumCandlesByBot"/> raises that bot's requirement.</summary>
    public static AnalyzerWarmupRequirementResolution Resolve(
        IEnumerable<TradeBot> bots, IReadOnlyDictionary<long, List<TradeBotIndicator>> indicatorsByBot,
        IReadOnlyDictionary<long, int>? minimumCandlesByBot)
    {
        var perBot = new List<BotWarmupRequirement>();
        foreach (var bot in bots)
        {
            var breakdown = (indicatorsByBot.TryGetValue(bot.Id, out var list) ? list : new List<TradeBotIndicator>())
                .Select(i =>
                {
                    // Throws first for an indicator with no declared rule, so the rule below exists.
                    var candles = IndicatorWarmupRequirements.RequiredCandlesFor((int)i.IndicatorId, bot.MinDecisionRounds, bot.FrequencyRounds);
                    var rule = IndicatorWarmupRequirements.Find((int)i.IndicatorId)!;
                    return new WarmupRequirement(rule.Name, rule.BoundKind.ToString(), candles);
                })
                .ToList();
            if (minimumCandlesByBot != null && minimumCandlesByBot.TryGetValue(bot.Id, out var floor))
                breakdown.Add(new WarmupRequirement("configured floor", "Hard", floor));
            var dominant = breakdown.OrderByDescending(r => r.Candles).FirstOrDefault() ?? WarmupRequirement.None;
            perBot.Add(new BotWarmupRequirement(bot.Id, bot.Name ?? string.Empty, bot.StrategyMode, dominant.Candles, dominant, breakdown));
        }
        var top = perBot.OrderByDescending(b => b.RequiredCandles).FirstOrDefault();
        return new AnalyzerWarmupRequirementResolution(top?.RequiredCandles ?? 0, top?.Dominant ?? WarmupRequirement.None, perBot);
    }
}

/// <summary>History depth one bot reads each round.</summary>
public sealed record BotHistoryWindow(
    long BotId, string BotName, int RequiredCandles, int? SufficientCandles, int EffectiveCandles, string Kind, string Reason);

/// <summary>Per-bot history depths of a run and the depth a round fetches (the largest of them).</summary>
public sealed record AnalyzerHistoryWindowPlan(int RoundFetchCandles, IReadOnlyList<BotHistoryWindow> BotWindows)
{
    public static readonly AnalyzerHistoryWindowPlan None = new(0, Array.Empty<BotHistoryWindow>());

    /// <summary>The bot's own window, else its parent's (rebalance clones).</summary>
    public BotHistoryWindow? Find(long botId, long parentBotId) =>
        BotWindows.FirstOrDefault(w => w.BotId == botId) ?? BotWindows.FirstOrDefault(w => parentBotId > 0 && w.BotId == parentBotId);

    public static AnalyzerHistoryWindowPlan NormalizeRestored(AnalyzerHistoryWindowPlan? plan) =>
        plan == null ? None : plan with { BotWindows = plan.BotWindows ?? Array.Empty<BotHistoryWindow>() };
}

public static class AnalyzerHistoryWindowResolver
{
    /// <summary>Each bot reads the depth its indicators need to stabilise (at least the required depth),
    /// bounded by the live window; an unbounded indicator takes the whole live window.</summary>
    public static AnalyzerHistoryWindowPlan Resolve(
        AnalyzerWarmupRequirementResolution requirement, IEnumerable<TradeBot> bots,
        IReadOnlyDictionary<long, List<TradeBotIndicator>> indicatorsByBot, int liveWindowCandles)
    {
        var windows = new List<BotHistoryWindow>();
        foreach (var bot in bots)
        {
            var required = requirement.BotRequirements.FirstOrDefault(b => b.BotId == bot.Id)?.RequiredCandles ?? 0;
            var indicators = indicatorsByBot.TryGetValue(bot.Id, out var list) ? list : new List<TradeBotIndicator>();
            var sufficient = indicators.Select(i => IndicatorWarmupRequirements.SufficientCandlesFor((int)i.IndicatorId, bot.MinDecisionRounds, bot.FrequencyRounds)).ToList();
            int? botSufficient = sufficient.Any(s => s == null) ? null : sufficient.Select(s => s!.Value).DefaultIfEmpty(required).Max();
            var target = botSufficient ?? liveWindowCandles;
            var effective = Math.Max(required, Math.Min(Math.Max(required, target), Math.Max(1, liveWindowCandles)));
            var (kind, reason) = botSufficient == null
                ? ("Window", "an indicator has no finite stabilisation depth; the live window is used")
                : effective < target ? ("Window", "stabilisation depth capped by the live window")
                : ("Sufficiency", "indicators' stabilisation depth");
            windows.Add(new BotHistoryWindow(bot.Id, bot.Name ?? string.Empty, required, botSufficient, effective, kind, reason));
        }
        return new AnalyzerHistoryWindowPlan(windows.Select(w => w.EffectiveCandles).DefaultIfEmpty(requirement.RequiredCandles).Max(), windows);
    }
}

/// <summary>Where the warm-up fetch must start so enough candles precede the trading start.</summary>
public sealed record WarmupWindowPlan(bool IsSatisfied, int RequiredCandles, int EligibleBucketsFound, DateTime WarmupFetchStartUtc)
{
    public string Describe() =>
        $"RequiredCandles={RequiredCandles} EligibleBucketsFound={EligibleBucketsFound} WarmupFetchStartUtc={WarmupFetchStartUtc:o}";
}

public static class AnalyzerWarmupWindowPlanner
{
    /// <summary>A 24/7 market: the warm-up is plain elapsed time.</summary>
    public static WarmupWindowPlan PlanContinuous(DateTime tradingStartUtc, int requiredCandles, int frequencyMinutes)
    {
        if (frequencyMinutes <= 0) throw new ArgumentOutOfRangeException(nameof(frequencyMinutes));
        var start = CandleAggregation.FloorToBucketUtc(tradingStartUtc, frequencyMinutes)
            .AddMinutes(-(double)Math.Max(0, requiredCandles) * frequencyMinutes);
        return new WarmupWindowPlan(true, requiredCandles, requiredCandles, start);
    }

    /// <summary>A session market: walks back through the sessions counting buckets that open inside one,
    /// never before <paramref name="depthBoundUtc"/>.</summary>
    public static async Task<WarmupWindowPlan> PlanSessionAwareAsync(
        DateTime tradingStartUtc, int requiredCandles, int frequencyMinutes,
        Func<DateTime, DateTime, CancellationToken, Task<List<MarketSession>>> sessions,
        DateTime depthBoundUtc, CancellationToken ct)
    {
        if (frequencyMinutes <= 0) throw new ArgumentOutOfRangeException(nameof(frequencyMinutes));
        var cursor = CandleAggregation.FloorToBucketUtc(tradingStartUtc, frequencyMinutes);
        int found = 0;
        var span = TimeSpan.FromMinutes(Math.Max(7 * 1440, (double)requiredCandles * frequencyMinutes * 2));
        while (found < requiredCandles && cursor > depthBoundUtc)
        {
            var from = cursor - span < depthBoundUtc ? depthBoundUtc : cursor - span;
            var list = await sessions(from, cursor, ct) ?? new List<MarketSession>();
            var buckets = CandleAggregation.BucketStartsUtc(from, cursor, frequencyMinutes)
                .Where(b => b < cursor && list.Any(s => s.Contains(b))).OrderByDescending(b => b);
            foreach (var bucket in buckets)
            {
                cursor = bucket;
                if (++found >= requiredCandles) break;
            }
            if (found < requiredCandles) cursor = from;
        }
        return new WarmupWindowPlan(found >= requiredCandles, requiredCandles, found, cursor);
    }
}

public sealed record WarmupPlannedEvent(
    string RunId, AnalyzerRunMode Mode, DateTime RequestedStartUtc, DateTime? RequestedEndUtc, int FrequencyMinutes,
    int RequiredWarmupCandles, WarmupRequirement Dominant, long DominantBotId, DateTime WarmupFetchStartUtc,
    int RequestedSymbolCount, int EffectiveSymbolCount, int ExcludedSymbolCount, int SessionSeedCandles,
    int QualificationWarmupCandles);

public sealed record RoundOneHistoryEvent(
    string RunId, AnalyzerRunMode Mode, bool ServedFromStore, string Decision, int ExpectedSeedCandles,
    int MinimumStoredCandles, DateTime? EarliestStoredUtc, DateTime? LatestStoredUtc, int StoreSymbolCount,
    int FallbackSymbolCount, IReadOnlyList<string>? FallbackSymbolDetails);

public sealed record TradingBoundaryEvent(
    string RunId, AnalyzerRunMode Mode, DateTime DecisionTimeUtc, DateTime? FirstTradingCandleUtc, long Iteration,
    int EffectiveSymbolCount, int TrailingCandlesBySymbolMin, string MinTrailingSymbol, bool CanTrade);

public sealed record WarmupFetchStats(
    int RequestedSymbols, int FetchIntervalMinutes, int RequestedFrequencyMinutes, bool TracksNativeCandles,
    int NativeCandlesReturned, int RequestedFrequencyCandles, int RetainedCandles, int SymbolsFailed, int SymbolsExcluded);

/// <summary>Where a live round's candles come from (live convention: times in ticks).</summary>
public interface IRoundMarketDataSource
{
    /// <summary>The candles of <paramref name="symbols"/> at the session frequency; the full window when <paramref name="bMaxPeriod"/>.</summary>
    Task<List<SymbolHistory>> GetRoundDataAsync(int intervalMinutes, List<WatchedSymbol> symbols, bool bMaxPeriod);
}

public static class AnalyzerRunSymbolEligibility
{
    /// <summary>A live candle time (ticks) as a UTC time.</summary>
    public static DateTime AsUtc(long ticks) => new(ticks, DateTimeKind.Utc);
}
