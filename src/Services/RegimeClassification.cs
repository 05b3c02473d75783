using ILGPU.Runtime;
using MelriVel.Data;

namespace MelriVel.Services
{
    /// <summary>
    /// The roster of symbols a regime batch is shaped for; the Symbols list is kept by reference.
    /// </summary>
    public sealed class RegimeSymbolUniverse
    {
        private readonly Dictionary<string, int> index;

        private RegimeSymbolUniverse(List<string> symbols)
        {
            Symbols = symbols;
            index = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < symbols.Count; i++) index[symbols[i]] = i;
        }

        public static RegimeSymbolUniverse Empty { get; } = new RegimeSymbolUniverse(new List<string>());

        public static RegimeSymbolUniverse FromWatched(IEnumerable<WatchedSymbol> watched)
            => new RegimeSymbolUniverse(watched.Select(w => w.Symbol).Distinct(StringComparer.Ordinal).ToList());

        public IReadOnlyList<string> Symbols { get; }

        public int Count => Symbols.Count;

        public bool IsEmpty => Symbols.Count == 0;

        /// <summary>The symbol's row in the batch, or -1 when it is not on the roster.</summary>
        public int IndexOf(string symbol) => index.TryGetValue(symbol, out int i) ? i : -1;
    }

    /// <summary>The regime of each symbol of a batch, row for row with Symbols.</summary>
    public record RegimeBatchResult(IReadOnlyList<string> Symbols, MarketRegime[] Regimes)
    {
        public static RegimeBatchResult Empty { get; } = new RegimeBatchResult(Array.Empty<string>(), Array.Empty<MarketRegime>());
    }

    /// <summary>The per-symbol regimes with the regime most symbols voted for.</summary>
    public sealed record RegimeVoteOutcome(IReadOnlyList<string> Symbols, MarketRegime[] Regimes, MarketRegime Regime) : RegimeBatchResult(Symbols, Regimes);

    public static class RegimeVotePolicy
    {
        /// <summary>Majority vote; a tie for the lead, or no votes, gives Sideways.</summary>
        public static RegimeVoteOutcome Tally(IReadOnlyList<string> symbols, MarketRegime[] regimes)
        {
            var votes = regimes.GroupBy(r => r).Select(g => (Regime: g.Key, Count: g.Count())).OrderByDescending(v => v.Count).ToList();
            MarketRegime winner = votes.Count == 0 || (votes.Count > 1 && votes[0].Count == votes[1].Count) ? MarketRegime.Sideways : votes[0].Regime;
            return new RegimeVoteOutcome(symbols, regimes, winner);
        }
    }

    /// <summary>One regime evaluation: its result, the device it ran on, the band split and the timings in µs.</summary>
    public sealed record RegimeBatchExecution(RegimeBatchResult Result, string DeviceName, AcceleratorType DeviceType, int SymbolCount,
        int BandCount, int BandSize, long PackMicroseconds, long KernelMicroseconds, long TotalMicroseconds);

    /// <summary>
    /// What the regime kernel's codes mean: 0 bullish, 1 bearish, 2 chop, 3 volatile (no trend, so Sideways).
    /// </summary>
    public static class RegimeClassifierContract
    {
        public static MarketRegime ToRegime(int code) => code switch
        {
            0 => MarketRegime.Bull,
            1 => MarketRegime.Bear,
            _ => MarketRegime.Sideways
        };

        /// <summary>Parts per billion; runs inside the kernel, so plain arithmetic only.</summary>
        public static long QuantizePpb(double value) => (long)(value * 1_000_000_000d);
    }
}
