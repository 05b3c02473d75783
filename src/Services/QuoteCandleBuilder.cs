/*
 * Turns a stream of live quotes into one open/high/low/close candle per symbol for the current
 * time bucket, with bucket volume taken from the change in the provider's running volume total.
 * Observe keeps, per symbol, the price range of its bucket and the last running total it saw. All
 * reads and writes of that per-symbol state happen under one lock. GetCurrentCandle returns a
 * snapshot of the state as a SymbolHistory. Buckets are aligned to multiples of the interval
 * counted from the Unix epoch, not to when the first quote arrived.
 */
using System;
using System.Collections.Generic;
using MelriVel.Data;

namespace MelriVel.Services
{
    /// <summary>
    /// Builds scan-cadence quote candles from live provider quotes.
    ///
    /// Volume is derived from the change in the provider's cumulative traded volume;
    /// the reported quote volume is the bucket volume times the bucket's close, an
    /// estimate rather than exchange quote-asset volume.
    /// </summary>
    public class QuoteCandleBuilder
    {
        public void Observe(string symbol, decimal lastTrade, decimal totalVolume, DateTime timestampUtc)
        { Observe(symbol, lastTrade, totalVolume, timestampUtc, 1); }

        public void Observe(string symbol, decimal lastTrade, decimal totalVolume, DateTime timestampUtc, int intervalMinutes)
        {
            // Quotes with an empty symbol or a price of zero or less are dropped before any state
            // is touched.
            if (string.IsNullOrEmpty(symbol) || lastTrade <= 0) return;
            if (intervalMinutes < 1) intervalMinutes = 1;
            long bucketTicks = intervalMinutes * TimeSpan.TicksPerMinute;
            long bucketStart = BucketFloorTicks(timestampUtc, intervalMinutes);

            lock (gate)
            {
                if (!states.TryGetValue(symbol, out var state))
                {
                    state = new SymbolState();
                    states[symbol] = state;
                }
                if (state.BucketMinutes != intervalMinutes)
                {
                    // Cadence changed (e.g. scan rotation hop): restart the series
                    // rather than stitching buckets of different widths together.
                    state.BucketMinutes = intervalMinutes;
                    // Zeroing the last observed bucket means the first bucket at the new width
                    // gets no carried-over volume.
                    state.BucketStartTicks = 0;
                    state.LastObservedBucketTicks = 0;
                    state.ObservationCount = 0;
                }

                // Example at 1 minute: the last quote was 10:00:40 with a running total of 500 and
                // this one is 10:01:05 at 520, so the new bucket opens with volume 20. After a
                // skipped bucket, or if the total fell, it opens with 0.
                if (state.BucketStartTicks != bucketStart)
                {
                    // Seed a contiguous-gap delta from the previous observed bucket.
                    // Restarts/missed minutes reset volume instead of replaying a count.
                    decimal seededVolume = state.LastObservedBucketTicks == bucketStart - bucketTicks &&
                                           state.LastCumulativeVolume >= 0 &&
                                           totalVolume >= state.LastCumulativeVolume
                        ? totalVolume - state.LastCumulativeVolume
                        : 0;
                    state.BucketStartTicks = bucketStart;
                    state.Open = state.High = state.Low = state.Close = lastTrade;
                    state.BucketVolume = seededVolume;
                    state.ObservationCount = 1;
                }
                else
                {
                    state.High = Math.Max(state.High, lastTrade);
                    state.Low = Math.Min(state.Low, lastTrade);
                    state.Close = lastTrade;
                    // A running total that falls adds nothing, but the lower total is still stored
                    // below and becomes the baseline for later deltas.
                    if (state.LastCumulativeVolume >= 0 && totalVolume >= state.LastCumulativeVolume)
                        state.BucketVolume += totalVolume - state.LastCumulativeVolume;
                    state.ObservationCount++;
                }

                state.LastCumulativeVolume = totalVolume;
                state.LastObservedBucketTicks = bucketStart;
            }
        }

        public SymbolHistory GetCurrentCandle(string symbol)
        {
            return GetCurrentCandle(symbol, 1);
        }

        public SymbolHistory GetCurrentCandle(string symbol, int intervalMinutes)
        {
            if (intervalMinutes < 1) intervalMinutes = 1;
            lock (gate)
            {
                // A symbol that has never been observed yields null.
                if (!states.TryGetValue(symbol, out var state) || state.ObservationCount == 0)
                    return null;

                // The larger width wins. A 5-minute series asked for at 1 minute still reports a
                // 5-minute closeTime.
                long bucketSpan = Math.Max(intervalMinutes, state.BucketMinutes) * TimeSpan.TicksPerMinute;
                return new SymbolHistory
                {
                    Symbol = symbol,
                    openTime = state.BucketStartTicks,
                    closeTime = state.BucketStartTicks + bucketSpan,
                    openPrice = state.Open,
                    highPrice = state.High,
                    lowPrice = state.Low,
                    lastPrice = state.Close,
                    volume = state.BucketVolume,
                    quoteVolume = state.BucketVolume * state.Close,
                    count = state.ObservationCount
                };
            }
        }

        internal static long MinuteFloorTicks(DateTime timestampUtc)
        { return BucketFloorTicks(timestampUtc, 1); }

        /// <summary>
        /// Example at 5 minutes: 10:07:30 floors to 10:05:00. Any Kind other than Utc is converted
        /// with ToUniversalTime first.
        /// </summary>
        internal static long BucketFloorTicks(DateTime timestampUtc, int intervalMinutes)
        {
            // Bucket on the shared wall-clock boundary (floor(unixMs / bucketMs) * bucketMs),
            // matching exchange-native kline open times instead of process start.
            if (intervalMinutes < 1) intervalMinutes = 1;
            var utc = timestampUtc.Kind == DateTimeKind.Utc
                ? timestampUtc
                : timestampUtc.ToUniversalTime();
            long bucketTicks = intervalMinutes * TimeSpan.TicksPerMinute;
            long sinceEpoch = utc.Ticks - UNIX_EPOCH_TICKS;
            // C# remainder keeps the sign of the dividend. At 60 seconds, -90 s gives -30, so
            // floored is -60, and the step below moves it to -120.
            long floored = sinceEpoch - sinceEpoch % bucketTicks;
            // Floor toward negative infinity for safety on pre-epoch inputs.
            if (sinceEpoch < 0 && sinceEpoch % bucketTicks != 0)
                floored -= bucketTicks;
            return floored + UNIX_EPOCH_TICKS;
        }

        private static readonly long UNIX_EPOCH_TICKS = DateTime.UnixEpoch.Ticks;
        /// <summary>
        /// Symbol keys ignore case, so differently cased spellings share one series.
        /// </summary>
        private readonly Dictionary<string, SymbolState> states =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly object gate = new();

        private sealed class SymbolState
        {
            public long BucketStartTicks;
            public decimal Open;
            public decimal High;
            public decimal Low;
            public decimal Close;
            public decimal BucketVolume;
            public long LastObservedBucketTicks;
            public int ObservationCount;
            /// <summary>
            /// -1 marks that no running total has been read yet, so a symbol's first bucket starts
            /// at zero volume.
            /// </summary>
            public decimal LastCumulativeVolume = -1m;
            public int BucketMinutes = 1;
        }
    }
}
