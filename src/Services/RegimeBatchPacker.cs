using System;
using System.Collections.Generic;
using System.Linq;
using MelriVel.Data;

namespace MelriVel.Services
{
    /// <summary>
    /// <para>
    /// The flat close/high/low layout the GPU regime bridge consumes.
    /// </para>
    /// </summary>
    public sealed class RegimeCandleBatch
    {
        /// <summary>
        /// Fixed per-symbol series length: the lookback the GPU kernels expect.
        /// </summary>
        public const int STRIDE = 96;

        internal RegimeCandleBatch(IReadOnlyList<string> symbols, double[] closes, double[] highs, double[] lows, int[] counts)
        {
            Symbols = symbols;
            Closes = closes;
            Highs = highs;
            Lows = lows;
            Counts = counts;
        }

        /// <summary>A batch with no symbols.</summary>
        public static RegimeCandleBatch Empty { get; } = new RegimeCandleBatch(
            Array.Empty<string>(), Array.Empty<double>(), Array.Empty<double>(),
            Array.Empty<double>(), Array.Empty<int>());

        /// <summary>
        /// The roster this batch was shaped for. Indices align row-for-row with
        /// <see cref="Closes"/>, <see cref="Highs"/>, <see cref="Lows"/> and <see cref="Counts"/>.
        /// </summary>
        public IReadOnlyList<string> Symbols { get; }

        /// <summary>
        /// Row-major, <c>[symbolIndex * STRIDE + slot]</c>, oldest → newest.
        /// </summary>
        public double[] Closes { get; }

        /// <summary>Same layout as <see cref="Closes"/>.</summary>
        public double[] Highs { get; }

        /// <summary>Same layout as <see cref="Closes"/>.</summary>
        public double[] Lows { get; }

        /// <summary>
        /// Real rows per symbol, aligned with <see cref="Symbols"/>; <c>0</c> = unfed.
        /// </summary>
        public int[] Counts { get; }

        /// <summary>
        /// Number of symbols the batch was shaped for.
        /// </summary>
        public int SymbolCount => Counts.Length;

        /// <summary>True when the batch holds no symbols.</summary>
        public bool IsEmpty => Counts.Length == 0;

        /// <summary>
        /// A zero-filled batch shaped for <paramref name="universe"/> (all counts <c>0</c> = unfed).
        /// </summary>
        internal static RegimeCandleBatch ForUniverse(RegimeSymbolUniverse universe)
        {
            if (universe.IsEmpty) return Empty;
            // Each symbol owns STRIDE contiguous slots; 3 symbols give 288 doubles per array.
            int flat = universe.Count * STRIDE;
            return new RegimeCandleBatch(
                universe.Symbols, new double[flat], new double[flat], new double[flat], new int[universe.Count]);
        }

        internal void Clear()
        {
            // Reused batches must be zeroed, because slots beyond a symbol's count are read as
            // padding and must not hold stale prices.
            Array.Clear(Closes);
            Array.Clear(Highs);
            Array.Clear(Lows);
            Array.Clear(Counts);
        }

        /// <summary>True when this batch was shaped for exactly this roster.</summary>
        internal bool Fits(RegimeSymbolUniverse universe)
            => ReferenceEquals(Symbols, universe.Symbols) && Counts.Length == universe.Count;
    }

    /// <summary>
    /// <para>
    /// Packs canonical 1-minute candles into a <see cref="RegimeCandleBatch"/>.
    /// </para>
    ///
    /// One pass over the rows, a direct symbol-index probe
    /// (<see cref="RegimeSymbolUniverse.IndexOf"/>), and symbols written at fixed slots.
    /// </summary>
    public static class RegimeBatchPacker
    {
        /// <summary>
        /// Packs a snapshot slice. <paramref name="asOfOpenTimeInclusive"/> is the guard against
        /// partial-bucket bleed: candles opening after it are ignored.
        /// </summary>
        public static RegimeCandleBatch Pack(
            RegimeSymbolUniverse universe,
            IEnumerable<SymbolHistory>? history,
            long? asOfOpenTimeInclusive = null)
        {
            if (universe == null || universe.IsEmpty) return RegimeCandleBatch.Empty;
            return PackInto(RegimeCandleBatch.ForUniverse(universe), universe, history, asOfOpenTimeInclusive);
        }

        /// <summary>
        /// <see cref="Pack"/> into caller-supplied storage. Returns <paramref name="batch"/>.
        /// The batch must already be shaped for <paramref name="universe"/>; it is cleared
        /// before packing.
        /// </summary>
        internal static RegimeCandleBatch PackInto(
            RegimeCandleBatch batch,
            RegimeSymbolUniverse universe,
            IEnumerable<SymbolHistory>? history,
            long? asOfOpenTimeInclusive = null)
        {
            // A mismatched batch throws before anything is cleared, so its contents stay intact.
            if (!batch.Fits(universe))
                throw new ArgumentException(
                    $"Batch is shaped for {batch.SymbolCount} symbol(s) but the universe has {universe.Count}.",
                    nameof(batch));
            batch.Clear();

            int width = universe.Count;
            var counts = batch.Counts;
            // Null history yields an all-zero batch with every count 0, meaning every symbol is
            // unfed.
            if (history == null) return batch;

            // Pass 1: how many retained rows per symbol, and whether any rows arrived out of
            // order. Providers deliver closed klines oldest to newest, so the exact suffix
            // selection below can use the original stream directly; the unordered path
            // sorts the rows when that invariant is absent.
            var seen = new int[width];
            var lastOpen = new long[width];
            bool ordered = true;
            // History is enumerated again in pass 2, or again by PackUnordered. It must therefore
            // be re-enumerable and yield the same rows in the same order each time.
            foreach (var c in history)
            {
                int i = ResolveIndex(universe, c, asOfOpenTimeInclusive);
                if (i < 0) continue;
                // Order is checked per symbol. Equal open times still count as ordered, so
                // duplicate candles are both kept and each takes a slot.
                if (seen[i] > 0 && c.openTime < lastOpen[i]) ordered = false;
                lastOpen[i] = c.openTime;
                seen[i]++;
            }
            // The batch is already cleared here, and PackUnordered sets the counts itself.
            if (!ordered) return PackUnordered(universe, history, asOfOpenTimeInclusive, batch);

            // Pass 2: select the newest STRIDE rows without another candle allocation. For
            // ordered input, rows before the last STRIDE are skipped and the rest are written
            // oldest-first.
            var ordinal = new int[width];
            foreach (var c in history)
            {
                int i = ResolveIndex(universe, c, asOfOpenTimeInclusive);
                if (i < 0) continue;

                int total = seen[i];
                // Example: 100 retained rows give first = 4, so rows 4 to 99 land in slots 0 to
                // 95. With 96 or fewer rows, every row is written starting at slot 0.
                int first = total > RegimeCandleBatch.STRIDE ? total - RegimeCandleBatch.STRIDE : 0;
                int index = ordinal[i]++;
                if (index >= first)
                    Write(batch, i, index - first, c);
            }

            for (int s = 0; s < width; s++)
                counts[s] = Math.Min(seen[s], RegimeCandleBatch.STRIDE);
            return batch;
        }

        // Last STRIDE candles per symbol, oldest first. REST order is not guaranteed to be
        // chronological, so retained rows are sorted before the tail is taken.
        private static RegimeCandleBatch PackUnordered(
            RegimeSymbolUniverse universe,
            IEnumerable<SymbolHistory> history,
            long? asOfOpenTimeInclusive,
            RegimeCandleBatch batch)
        {
            var grouped = new List<SymbolHistory>?[universe.Count];
            foreach (var c in history)
            {
                int i = ResolveIndex(universe, c, asOfOpenTimeInclusive);
                if (i < 0) continue;
                (grouped[i] ??= new()).Add(c);
            }
            for (int s = 0; s < universe.Count; s++)
            {
                var symbolRows = grouped[s];
                if (symbolRows == null || symbolRows.Count == 0) continue;
                // OrderBy is a stable sort, so candles with equal open times keep their arrival
                // order.
                var rows = symbolRows.OrderBy(row => row.openTime).ToList();
                int first = Math.Max(0, rows.Count - RegimeCandleBatch.STRIDE);
                int written = rows.Count - first;
                for (int j = 0; j < written; j++)
                    Write(batch, s, j, rows[first + j]);
                batch.Counts[s] = written;
            }
            return batch;
        }

        /// <summary>
        /// The caller guarantees slot is in [0, STRIDE), which keeps each symbol's rows from
        /// spilling into the next symbol's block.
        /// </summary>
        private static void Write(RegimeCandleBatch batch, int symbolIndex, int slot, SymbolHistory candle)
        {
            int dst = symbolIndex * RegimeCandleBatch.STRIDE + slot;
            // The close is the canonical last price; a bucket settles on its open when
            // it has no last price.
            decimal close = candle.lastPrice > 0 ? candle.lastPrice : candle.openPrice;
            // The decimal-to-double cast can round away low-order digits of very precise prices.
            batch.Closes[dst] = (double)close;
            batch.Highs[dst] = (double)candle.highPrice;
            batch.Lows[dst] = (double)candle.lowPrice;
        }

        // Future-guard AND roster probe in one funnel. No LINQ, no delegates, nothing
        // allocated: this runs once per row per tick.
        private static int ResolveIndex(RegimeSymbolUniverse universe, SymbolHistory candle, long? asOfOpenTimeInclusive)
        {
            if (candle == null) return -1;
            // The cutoff is inclusive: a candle opening exactly at the cutoff is kept.
            if (asOfOpenTimeInclusive.HasValue && candle.openTime > asOfOpenTimeInclusive.Value) return -1;
            // Any negative index makes the callers skip the row, so symbols not on the roster are
            // dropped.
            return universe.IndexOf(candle.Symbol);
        }
    }
}
