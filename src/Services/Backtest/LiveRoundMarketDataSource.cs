/*
 * Builds the candle history for a paper round by reusing stored candles where they already reach
 * the present, and reading the rest from the venue. When the seed path applies, the per-symbol
 * flow is: read stored candles and score their coverage, fetch the venue's in-progress bucket for
 * the usable symbols, score coverage again, then merge stored with current candles. Every symbol
 * that drops out at any step is fetched in full from the venue instead. Both sources are finally
 * interleaved back into the caller's symbol order and one summary event is logged.
 */
using MelriVel.Data;
using Microsoft.Extensions.Logging;

namespace MelriVel.Services.Backtest;

/// <summary>
/// Keeps paper rounds tied to current market behaviour while avoiding repeated venue history reads for
/// symbols already covered by the candle store. Current candles are always read from the venue,
/// because the analyser stores closed candles; fallback for the full WatchList preserves the prior behaviour
/// when the store or read path is unavailable.
/// </summary>
public sealed class LiveRoundMarketDataSource(MarketConnection market) : IRoundMarketDataSource
{
    private readonly MarketConnection market = market ?? throw new ArgumentNullException(nameof(market));
    /// <summary>
    /// Left null by the single-argument constructor, which together with a zero seed count sends
    /// every call straight to the venue.
    /// </summary>
    private readonly string connectionString = null!;
    private readonly int expectedSeedCandles;
    private readonly DateTime warmupFetchStartUtc;
    private readonly string runId = null!;
    private readonly AnalyzerRunMode mode;
    private readonly ILogger logger = null!;

    public LiveRoundMarketDataSource(
        MarketConnection market, string connectionString, int expectedSeedCandles,
        DateTime warmupFetchStartUtc, string runId, AnalyzerRunMode mode, ILogger logger)
        : this(market)
    {
        this.connectionString = string.IsNullOrWhiteSpace(connectionString)
            ? throw new ArgumentException("A candle-store connection is required.", nameof(connectionString))
            : connectionString;
        // Negative seed counts clamp to zero, which later disables the store path rather than
        // throwing.
        this.expectedSeedCandles = Math.Max(0, expectedSeedCandles);
        // Normalised to UTC once so tick comparisons in EvaluateSymbolSeedCoverage line up with
        // stored openTime values.
        this.warmupFetchStartUtc = DateTime.SpecifyKind(
            warmupFetchStartUtc.ToUniversalTime(), DateTimeKind.Utc);
        this.runId = runId ?? string.Empty;
        this.mode = mode;
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<List<SymbolHistory>> GetRoundDataAsync(
        int intervalMinutes, List<WatchedSymbol> symbols, bool bMaxPeriod)
    {
        if (symbols == null || symbols.Count == 0)
            return new List<SymbolHistory>();

        // Any non-seed use remains venue-backed.
        if (!bMaxPeriod || expectedSeedCandles <= 0 || string.IsNullOrWhiteSpace(connectionString))
            return await market.GetLatestMarketDataAtFrequency(intervalMinutes, symbols, bMaxPeriod);

        var storedBySymbol = new Dictionary<string, List<SymbolHistory>>(StringComparer.OrdinalIgnoreCase);
        var coverageBySymbol = new Dictionary<string, SeedCoverage>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Indexer assignment lets a symbol listed twice overwrite its own entry instead of
            // throwing on a duplicate key.
            foreach (var symbol in symbols)
            {
                storedBySymbol[symbol.Symbol] =
                    SymbolHistory.FindLatestByCode(symbol.Symbol, expectedSeedCandles, connectionString);
                // Scores the list just stored for this symbol, so a thin, gapped or stale seed is
                // rejected before any venue call is made.
                coverageBySymbol[symbol.Symbol] = EvaluateSymbolSeedCoverage(
                    storedBySymbol, symbol, expectedSeedCandles, warmupFetchStartUtc, intervalMinutes,
                    DateTime.UtcNow, market.IsSessionBased);
            }
        }
        catch (Exception ex)
        {
            // Database discovery is an optimization, never a promise of trading liveness. Any seed
            // ambiguity retains the previous exact-history behaviour for the complete general round.
            logger?.LogWarning(ex,
                "Round-one candle seed could not be read; using the venue fallback for all {SymbolCount} symbol(s).",
                symbols.Count);
            // One failed read discards every stored list, not just the symbol that failed, so the
            // round never mixes partially read seeds.
            storedBySymbol.Clear();
            // Distinct is needed because ToDictionary throws on duplicate keys, and the comparer
            // matches the case-insensitive lookups below.
            coverageBySymbol = symbols
                .Select(symbol => symbol.Symbol)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    symbol => symbol,
                    _ => new SeedCoverage(false, "seed-read-failed", 0, null, null),
                    StringComparer.OrdinalIgnoreCase);
        }

        // Safe to index directly because both the try and catch paths leave an entry for every
        // requested symbol.
        var storeSymbols = symbols.Where(symbol => coverageBySymbol[symbol.Symbol].IsUsable).ToList();
        var current = new List<SymbolHistory>();
        if (storeSymbols.Count > 0)
        {
            try
            {
                current = await market.GetInProgressMarketDataAtFrequency(intervalMinutes, storeSymbols);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex,
                    "Round-one current bucket could not be read; using the venue fallback for {SymbolCount} symbol(s).",
                    storeSymbols.Count);
                // The record's with-expression keeps the stored counts and times for logging while
                // marking the symbol unusable with a new reason.
                foreach (var symbol in storeSymbols)
                    coverageBySymbol[symbol.Symbol] = coverageBySymbol[symbol.Symbol] with
                    {
                        IsUsable = false, Decision = "current-read-failed"
                    };
                storeSymbols.Clear();
            }
        }

        // A bucket is entitled to use the candle store only if that same symbol's current bucket was
        // read successfully above. Older stored rows cannot compensate for a missing/stale current one.
        foreach (var symbol in storeSymbols.ToList())
        {
            // Coverage is recomputed with a fresh clock reading, so a bucket boundary crossed
            // during the venue read can now mark a symbol stale.
            var coverage = EvaluateSymbolSeedCoverage(
                storedBySymbol, symbol, expectedSeedCandles, warmupFetchStartUtc, intervalMinutes,
                DateTime.UtcNow, market.IsSessionBased);
            coverageBySymbol[symbol.Symbol] = coverage;
            // Iterating a ToList copy is what allows removing from storeSymbols inside the loop.
            if (!coverage.IsUsable) storeSymbols.Remove(symbol);
        }

        var storeSymbolNames = storeSymbols
            .Select(symbol => symbol.Symbol)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var fallbackSymbols = symbols
            .Where(symbol => !storeSymbolNames.Contains(symbol.Symbol))
            .ToList();

        // Fallback symbols are always read with the max-period flag set, matching the seed request
        // that brought the call here.
        List<SymbolHistory> fallback = fallbackSymbols.Count == 0
            ? new List<SymbolHistory>()
            : await market.GetLatestMarketDataAtFrequency(intervalMinutes, fallbackSymbols, true);

        // Only rows for symbols that were actually requested from the venue are kept from the fallback.
        var fallbackNames = fallbackSymbols
            .Select(symbol => symbol.Symbol)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        fallback = fallback.Where(candle => fallbackNames.Contains(candle.Symbol)).ToList();

        // Only the symbols that survived every check are merged; storedBySymbol may still hold
        // lists for rejected ones, and those are ignored.
        var combined = MergeStoredWithCurrent(storedBySymbol, current, storeSymbols);
        LogDecision(coverageBySymbol, storeSymbols, fallbackSymbols);

        // existing general/watch-list scans assume the broad round payload follows callerRequested order.
        return MergeSourcesInSymbolOrder(combined, fallback, symbols);
    }

    /// <summary>
    /// Returns the first failing reason in order: not configured, missing, thin, gapped, stale,
    /// else covered. Ticks are 100 ns, so 600,000,000 ticks is one minute; with a 5-minute interval
    /// the expected gap is 3,000,000,000 ticks.
    /// </summary>
    internal static SeedCoverage EvaluateSymbolSeedCoverage(
        IReadOnlyDictionary<string, List<SymbolHistory>> storedBySymbol,
        WatchedSymbol watched, int expectedSeedCandles, DateTime warmupFetchStartUtc,
        int intervalMinutes, DateTime nowUtc, bool allowSessionGaps = false)
    {
        if (expectedSeedCandles <= 0 || watched == null)
            return new SeedCoverage(false, "seed-not-configured", 0, null, null);

        var warmupFetchStartTicks = DateTime
            .SpecifyKind(warmupFetchStartUtc.ToUniversalTime(), DateTimeKind.Utc).Ticks;
        // The interval is floored at one minute so a zero or negative value cannot produce a zero
        // expected gap.
        var currentBucketTicks = MarketConnection.FloorToFrequency(
            DateTime.SpecifyKind(nowUtc.ToUniversalTime(), DateTimeKind.Utc),
            Math.Max(1, intervalMinutes)).Ticks;
        var expectedGapTicks = (long)Math.Max(1, intervalMinutes) * 600_000_000L;

        if (!storedBySymbol.TryGetValue(watched.Symbol, out var stored) || stored == null || stored.Count == 0)
            return BuildCoverage(false, "seed-missing-symbol", 0, null, null);

        // Sorting by openTime makes the first and last rows the earliest and latest whatever order
        // the store returned.
        var ordered = stored.OrderBy(c => c.openTime).ToList();
        long earliest = ordered[0].openTime;
        long latest = ordered[^1].openTime;

        // Only a lower bound is checked; more candles than expected are accepted.
        if (ordered.Count < expectedSeedCandles)
            return BuildCoverage(false, "seed-thin", ordered.Count, earliest, latest);

        // A gap shorter than one interval always fails, covering duplicates and misaligned rows.
        // Without session gaps it must equal the interval exactly; with them any longer gap
        // passes.
        for (var index = 1; index < ordered.Count; index++)
        {
            var gap = ordered[index].openTime - ordered[index - 1].openTime;
            // Sessions skip weekends and public holidays, so any longer gap is
            // trading closure rather than missing live history when sessions are enabled.
            if (gap < expectedGapTicks
                || (!allowSessionGaps && gap != expectedGapTicks))
            {
                // A gap is reported as advanced when the stored history begins after the warmup
                // start, and as internal when it reaches back to or before it.
                var advanced = earliest > warmupFetchStartTicks;
                return BuildCoverage(
                    false,
                    advanced ? "seed-advanced-gap" : "seed-internal-gap",
                    ordered.Count, earliest, latest);
            }
        }

        // The last stored candle must be the bucket right before the current one. If
        // FloorToFrequency returns 10:05 for a 5-minute interval, a latest candle at 10:00 passes
        // and 09:55 is stale.
        var requiredEndTicks = currentBucketTicks - expectedGapTicks;
        if (latest < requiredEndTicks)
            return BuildCoverage(false, "seed-stale", ordered.Count, earliest, latest);

        return BuildCoverage(true, "seed-covered", ordered.Count, earliest, latest);
    }

    internal static List<SymbolHistory> MergeStoredWithCurrent(
        IReadOnlyDictionary<string, List<SymbolHistory>> storedBySymbol,
        IReadOnlyList<SymbolHistory> current,
        IReadOnlyList<WatchedSymbol> symbols)
    {
        var combined = new List<SymbolHistory>();
        foreach (var watched in symbols)
        {
            // Keyed by openTime so duplicate timestamps collapse and Values come back in ascending
            // time order.
            var byOpenTime = new SortedDictionary<long, SymbolHistory>();
            if (storedBySymbol.TryGetValue(watched.Symbol, out var stored))
                foreach (var candle in stored)
                    byOpenTime[candle.openTime] = candle;

            // The venue's current-bucket value wins a duplicate timestamp, matching the prior latest read.
            foreach (var candle in current.Where(c =>
                string.Equals(c.Symbol, watched.Symbol, StringComparison.OrdinalIgnoreCase)))
                byOpenTime[candle.openTime] = candle;

            // Output is grouped per symbol in the given symbol order, each group sorted by time.
            combined.AddRange(byOpenTime.Values);
        }

        return combined;
    }

    private static List<SymbolHistory> MergeSourcesInSymbolOrder(
        IReadOnlyList<SymbolHistory> fromStore,
        IReadOnlyList<SymbolHistory> fromFallback,
        IReadOnlyList<WatchedSymbol> symbols)
    {
        // Within a symbol, rows sharing an openTime keep the last one, and fallback rows come
        // after store rows in the concatenation.
        var bySymbol = fromStore
            .Concat(fromFallback)
            .GroupBy(candle => candle.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group
                    .GroupBy(candle => candle.openTime)
                    .Select(timeGroup => timeGroup.Last())
                    .OrderBy(candle => candle.openTime)
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);

        var ordered = new List<SymbolHistory>();
        // A symbol with no rows in either source is simply absent, and a symbol listed twice has
        // its candles added twice.
        foreach (var symbol in symbols)
            if (bySymbol.TryGetValue(symbol.Symbol, out var candles))
                ordered.AddRange(candles);

        return ordered;
    }

    private static SeedCoverage BuildCoverage(
        bool usable, string decision, int minimum, long? earliest, long? latest) =>
        new(usable, decision, minimum == int.MaxValue ? 0 : minimum,
            earliest == null ? (DateTime?)null : AnalyzerRunSymbolEligibility.AsUtc(earliest.Value),
            latest == null ? (DateTime?)null : AnalyzerRunSymbolEligibility.AsUtc(latest.Value));

    private void LogDecision(
        IReadOnlyDictionary<string, SeedCoverage> coverageBySymbol,
        IReadOnlyList<WatchedSymbol> storeSymbols,
        IReadOnlyList<WatchedSymbol> fallbackSymbols)
    {
        var all = coverageBySymbol.Values.ToList();
        var usable = storeSymbols.Select(symbol => coverageBySymbol[symbol.Symbol]).ToList();
        // Summary figures come from the store-backed symbols when any exist, otherwise from every
        // evaluated symbol.
        var representative = usable.Count > 0 ? usable : all;
        // All store-backed yields seed-covered, a mix yields seed-partial, and all fallback yields
        // the single shared reason when every symbol failed the same way, otherwise seed-fallback.
        var decision = fallbackSymbols.Count == 0
            ? "seed-covered"
            : storeSymbols.Count == 0
                ? all.Select(item => item.Decision).Distinct(StringComparer.Ordinal).Count() == 1
                    ? all[0].Decision : "seed-fallback"
                : "seed-partial";
        // Each fallback symbol is reported as symbol:reason, for example a symbol with too few
        // stored rows appears with seed-thin.
        var fallbackReasons = fallbackSymbols
            .Select(symbol => symbol.Symbol + ":" + coverageBySymbol[symbol.Symbol].Decision)
            .ToList();

        logger?.LogInformation(
            WarmupTelemetry.RoundOneHistory(new RoundOneHistoryEvent(
                runId, mode, storeSymbols.Count > 0, decision, expectedSeedCandles,
                representative.Count == 0 ? 0 : representative.Min(item => item.MinimumStoredCandles),
                representative.Count == 0 ? null : representative.Min(item => item.EarliestStoredUtc),
                representative.Count == 0 ? null : representative.Min(item => item.LatestStoredUtc),
                storeSymbols.Count, fallbackSymbols.Count, fallbackReasons)));
    }

    /// <summary>
    /// Holds one symbol's verdict plus the stored count and time range it was based on, which are
    /// kept even when the verdict is unusable so the log can show them.
    /// </summary>
    internal sealed record SeedCoverage(
        bool IsUsable,
        string Decision,
        int MinimumStoredCandles,
        DateTime? EarliestStoredUtc,
        DateTime? LatestStoredUtc);
}
