using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelriVel.Data;

namespace MelriVel.Services
{
    /// <summary>
    /// Canonical request ladder: 1–60 minutes in 1-minute steps, then 75–1440 minutes in 15-minute steps.
    /// </summary>
    public static class CandleFrequencyLadder
    {
        public const int MIN_FREQUENCY_MINUTES = 1;
        public const int MAX_FREQUENCY_MINUTES = 1440;
        public const int FINE_BAND_MAX_MINUTES = 60;
        public const int COARSE_BAND_START_MINUTES = 75;
        public const int COARSE_BAND_STEP_MINUTES = 15;

        /// <summary>
        /// The ladder is built before the index, because field initialisers run in textual order
        /// and BuildIndex reads it.
        /// </summary>
        private static readonly int[] all = BuildLadder();
        private static readonly Dictionary<int, int> indexByMinutes = BuildIndex(all);

        public static IReadOnlyList<int> All => all;

        private static int[] BuildLadder()
        {
            // The capacity is 60 fine steps plus 92 coarse steps, giving 152 entries.
            var list = new List<int>(1 + 59 + (MAX_FREQUENCY_MINUTES - COARSE_BAND_START_MINUTES) / COARSE_BAND_STEP_MINUTES + 1);
            for (int i = MIN_FREQUENCY_MINUTES; i <= FINE_BAND_MAX_MINUTES; i++) list.Add(i);
            for (int i = COARSE_BAND_START_MINUTES; i <= MAX_FREQUENCY_MINUTES; i += COARSE_BAND_STEP_MINUTES) list.Add(i);
            return list.ToArray();
        }

        private static Dictionary<int, int> BuildIndex(int[] ladder)
        {
            var map = new Dictionary<int, int>(ladder.Length);
            for (int i = 0; i < ladder.Length; i++) map[ladder[i]] = i;
            return map;
        }

        public static bool IsSupported(int minutes) => indexByMinutes.ContainsKey(minutes);

        public static int IndexOf(int minutes) => indexByMinutes.TryGetValue(minutes, out var i) ? i : -1;

        /// <summary>
        /// Out-of-range indexes clamp to the ends instead of throwing. For example, -3 gives 1 and
        /// 500 gives 1440.
        /// </summary>
        public static int At(int index)
        {
            if (index < 0) return all[0];
            if (index >= all.Length) return all[all.Length - 1];
            return all[index];
        }

        /// <summary>
        /// Snap an arbitrary minute count to the nearest canonical frequency. Values below the ladder floor (1) clamp to 1;
        /// values above the ceiling (1440) clamp to 1440. Tie-break prefers the lower neighbor.
        /// </summary>
        public static int Snap(int minutes)
        {
            if (minutes <= MIN_FREQUENCY_MINUTES) return MIN_FREQUENCY_MINUTES;
            if (minutes >= MAX_FREQUENCY_MINUTES) return MAX_FREQUENCY_MINUTES;
            if (indexByMinutes.ContainsKey(minutes)) return minutes;

            // Only the strict < keeps the first, lower neighbour on ties. For example, 67 is 7
            // from 60 and 8 from 75, so it snaps to 60.
            int best = all[0];
            int bestDist = int.MaxValue;
            for (int i = 0; i < all.Length; i++)
            {
                int dist = Math.Abs(all[i] - minutes);
                if (dist < bestDist) { bestDist = dist; best = all[i]; }
            }
            return best;
        }

        /// <summary>Human-readable dashboard label for a canonical minute count.</summary>
        public static string Label(int minutes)
        {
            // Zero and negative values get an empty label.
            if (minutes <= 0) return string.Empty;
            if (minutes == MIN_FREQUENCY_MINUTES) return "1 min";
            if (minutes < 60) return $"{minutes} mins";
            if (minutes == 60) return "1 hour";
            if (minutes == MAX_FREQUENCY_MINUTES) return "1 day";
            // For example, 120 gives "2 hours", 90 gives "1h 30m", and 1440 has already returned
            // "1 day".
            if (minutes % 60 == 0) return string.Format(CultureInfo.InvariantCulture, "{0} hours", minutes / 60);
            return string.Format(CultureInfo.InvariantCulture, "{0}h {1}m", minutes / 60, minutes % 60);
        }

        public static string SupportedRangeDescription =>
            $"{MIN_FREQUENCY_MINUTES}-{FINE_BAND_MAX_MINUTES} minutes in 1-minute steps, " +
            $"then {COARSE_BAND_START_MINUTES}-{MAX_FREQUENCY_MINUTES} minutes in {COARSE_BAND_STEP_MINUTES}-minute steps";
    }

    /// <summary>
    /// Bar resolution semantics for the research dashboard.
    ///
    /// The vendor is queried only at an interval it supports. When the user requests a value that cannot be
    /// served directly, we fetch a finer supported interval and derive the user's view:
    ///   - Aggregate when the user's request is a larger multiple of a supported interval.
    ///   - Otherwise fall back to the largest supported interval below the request.
    /// Carry-forward entries fill request-cadence gaps; those candles are not persisted to the database but
    /// are returned to the caller so the UI can draw the full requested step-continuous horizon.
    /// </summary>
    public static class CandleAggregation
    {
        /// <summary>Pick the fetch interval for a user request given the supported interval set.</summary>
        public static int ResolveFetchIntervalMinutes(int requestedMinutes, IReadOnlyList<int> supportedIntervals)
        {
            if (requestedMinutes <= 0)
                throw new ArgumentOutOfRangeException(nameof(requestedMinutes),
                    requestedMinutes, "Requested interval (minutes) must be greater than zero.");

            // Non-positive and duplicate supported values are dropped. A null list behaves like an
            // empty one.
            var supported = (supportedIntervals ?? Array.Empty<int>()).Where(i => i > 0).Distinct().OrderBy(i => i).ToList();

            // With nothing supported, the request passes through unchanged.
            if (supported.Count == 0 || supported.Contains(requestedMinutes)) return requestedMinutes;

            // Picks the largest exact divisor, so whole fetched bars tile each requested bar. For
            // example, a request of 45 against {1, 5, 15, 60} fetches 15.
            var largerMultiple = supported
                .Where(s => s < requestedMinutes && requestedMinutes % s == 0)
                .OrderByDescending(s => s)
                .Select(s => (int?)s)
                .FirstOrDefault();
            if (largerMultiple.HasValue) return largerMultiple.Value;

            // With no divisor available, bars will not align to requested buckets.
            var largestBelow = supported
                .Where(s => s < requestedMinutes)
                .OrderByDescending(s => s)
                .Select(s => (int?)s)
                .FirstOrDefault();
            if (largestBelow.HasValue) return largestBelow.Value;

            // This is reached only when every supported interval exceeds the request, so the
            // smallest one is used.
            return supported[0];
        }

        /// <summary>
        /// Fetch-and-extrapolate path. Given persisted history sorted ascending by UTC open time at
        /// <paramref name="fetchMinutes"/> cadence, produce a response vector at <paramref name="requestedMinutes"/>
        /// cadence from the first bucket to the last:
        ///
        ///   - Real bars are aggregated to the requested cadence, or passed through when both cadences match.
        ///   - Every requested-cadence step that falls in a gap gets a carry-forward row: the last known close
        ///     is carried across OHLC with zero volume/count. When sessions are given, only steps inside a
        ///     session are filled.
        ///
        /// Carried rows are ephemeral: callers must not persist them back to the database.
        /// </summary>
        public static List<SymbolHistory> Extrapolate(List<SymbolHistory> sorted, string symbol, int requestedMinutes, int fetchMinutes)
        {
            return Extrapolate(sorted, symbol, requestedMinutes, fetchMinutes, null);
        }

        public static List<SymbolHistory> Extrapolate(List<SymbolHistory> sorted, string symbol, int requestedMinutes, int fetchMinutes, List<MarketSession> sessions)
        {
            if (sorted == null || sorted.Count == 0) return new List<SymbolHistory>();

            // Times are epoch milliseconds. The long cast stops the minute product from
            // overflowing int.
            long requestedMs = (long)requestedMinutes * 60_000L;

            // Start with real aggregated bars (non-carry).
            var aggregated = fetchMinutes == requestedMinutes
                ? sorted
                : Aggregate(sorted, symbol, requestedMs);

            var output = new List<SymbolHistory>(aggregated.Count);
            for (int i = 0; i < aggregated.Count; i++)
            {
                // Filling happens only between real bars. No rows are added before the first bar
                // or after the last one.
                if (i > 0)
                {
                    long prevOpen = aggregated[i - 1].openTime;
                    long currOpen = aggregated[i].openTime;
                    // Steps from the previous bucket start. If a bar is off-grid, the filled steps
                    // follow the previous bar and not the epoch grid.
                    long cursor = prevOpen + requestedMs;
                    while (cursor < currOpen)
                    {
                        if (sessions == null || IsWithinAnySession(cursor, sessions))
                            output.Add(CarryForward(aggregated[i - 1], cursor, requestedMs));
                        cursor += requestedMs;
                    }
                }
                output.Add(aggregated[i]);
            }
            return output;
        }

        public static List<SymbolHistory> ToFrequency(
            List<SymbolHistory> candles,
            string symbol,
            int requestedMinutes,
            int fetchMinutes)
        {
            if (candles == null || candles.Count == 0) return new List<SymbolHistory>();
            if (requestedMinutes <= 0)
                throw new ArgumentOutOfRangeException(nameof(requestedMinutes),
                    requestedMinutes, "Requested interval (minutes) must be greater than zero.");

            // Sorts a copy, so the caller's list order is left untouched.
            var ordered = candles.OrderBy(c => c.openTime).ToList();
            // Matching cadences skip aggregation, but the result is still returned sorted.
            if (fetchMinutes == requestedMinutes) return ordered;
            return Aggregate(
                ordered,
                symbol,
                (long)requestedMinutes * 60_000L);
        }

        /// <summary>
        /// Snap a UTC instant to the start of its requested-frequency bucket (epoch-aligned, UTC-only).
        /// </summary>
        public static DateTime FloorToBucketUtc(DateTime timestampUtc, int frequencyMinutes)
        {
            if (frequencyMinutes < 1) frequencyMinutes = 1;
            // Local and Unspecified kinds are converted from local time before flooring.
            var utc = timestampUtc.Kind == DateTimeKind.Utc ? timestampUtc : timestampUtc.ToUniversalTime();
            long bucketTicks = (long)frequencyMinutes * TimeSpan.TicksPerMinute;
            long utcTicks = utc.Ticks - DateTime.UnixEpoch.Ticks;
            long flooredTicks = utcTicks - (utcTicks % bucketTicks);
            // The % operator truncates toward zero. For example, -90 s with a 60 s bucket gives
            // -60, so one step more yields -120.
            if (utcTicks < 0 && utcTicks % bucketTicks != 0)
                flooredTicks -= bucketTicks; // floor toward negative infinity, not toward zero
            return new DateTime(flooredTicks + DateTime.UnixEpoch.Ticks, DateTimeKind.Utc);
        }

        /// <summary>
        /// Lazy sequence of bucket-start instants in [startUtc, endUtc), stepped by the requested frequency,
        /// aligned at the epoch.
        /// </summary>
        public static IEnumerable<DateTime> BucketStartsUtc(DateTime startUtc, DateTime endUtc, int frequencyMinutes)
        {
            if (frequencyMinutes < 1) frequencyMinutes = 1;
            if (endUtc <= startUtc) yield break;
            var step = TimeSpan.FromMinutes(frequencyMinutes);
            var cursor = FloorToBucketUtc(startUtc, frequencyMinutes);
            // Skips the bucket that holds startUtc when it begins before startUtc, so the range
            // stays inclusive at the start.
            if (cursor < startUtc) cursor += step;
            while (cursor < endUtc)
            {
                yield return cursor;
                // Stops before DateTime addition would throw past MaxValue.
                if (cursor > DateTime.MaxValue - step) yield break;
                cursor += step;
            }
        }

        internal static bool IsWithinAnySession(long openTimeMs, List<MarketSession> sessions)
        {
            // Sessions are checked against UTC.
            var open = DateTimeOffset.FromUnixTimeMilliseconds(openTimeMs).UtcDateTime;
            for (int i = 0; i < sessions.Count; i++)
                if (sessions[i].Contains(open)) return true;
            return false;
        }

        public static List<SymbolHistory> Aggregate(List<SymbolHistory> sorted, string symbol, long intervalMs)
        {
            var result = new List<SymbolHistory>();
            SymbolHistory current = null;
            long currentBucketStart = 0;

            foreach (var bar in sorted)
            {
                // Buckets are epoch-aligned, so integer division floors them. For example,
                // openTime 3,700,000 with a 3,600,000 interval goes in the bucket starting at
                // 3,600,000. Negative times would round toward zero.
                long bucketStart = (bar.openTime / intervalMs) * intervalMs;
                // This relies on ascending input. An earlier bar arriving after a later one opens
                // a second bucket with the same start.
                if (current == null || bucketStart != currentBucketStart)
                {
                    if (current != null) result.Add(current);
                    currentBucketStart = bucketStart;
                    current = new SymbolHistory
                    {
                        Symbol = symbol,
                        openTime = bucketStart,
                        // closeTime carries the bucket's real upper bound rather than the default (0).
                        closeTime = bucketStart + intervalMs,
                        openPrice = bar.openPrice,
                        highPrice = bar.highPrice,
                        lowPrice = bar.lowPrice,
                        lastPrice = bar.lastPrice,
                        prevClosePrice = bar.prevClosePrice,
                        volume = bar.volume,
                        quoteVolume = bar.quoteVolume,
                        count = bar.count
                    };
                }
                else
                {
                    current.highPrice = Math.Max(current.highPrice, bar.highPrice);
                    current.lowPrice = Math.Min(current.lowPrice, bar.lowPrice);
                    // The close always comes from the latest bar in the bucket.
                    current.lastPrice = bar.lastPrice;
                    current.volume += bar.volume;
                    current.quoteVolume += bar.quoteVolume;
                    current.count += bar.count;
                }
            }
            if (current != null) result.Add(current);
            return result;
        }

        /// <summary>
        /// Zero-volume carry-forward row for a requested-cadence step that has no underlying vendor bar.
        /// The OHLC quartet is flat at the last known close and the bucket spans
        /// exactly [openTime, openTime + requested_interval) — so chart layout, frequency labels, and
        /// bar-diff logic all treat the synthesized step identically to a real bucket while clearly
        /// marking itself as synthesized (volume, quoteVolume, count all zero).
        /// </summary>
        public static SymbolHistory CarryForward(SymbolHistory previous, long openTime, long intervalMs)
        {
            decimal close = previous.lastPrice;
            return new SymbolHistory
            {
                Symbol = previous.Symbol,
                openTime = openTime,
                closeTime = openTime + intervalMs,
                openPrice = close,
                highPrice = close,
                lowPrice = close,
                lastPrice = close,
                prevClosePrice = close,
                volume = 0m,
                quoteVolume = 0m,
                count = 0
            };
        }
    }
}
