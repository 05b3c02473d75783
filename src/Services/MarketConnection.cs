using MelriVel.Data;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelriVel.Services
{
    public abstract class MarketConnection
    {
        public enum Markets
        {
            BinanceUS,
            Coinbase,
            Kraken,
            KuCoin,
            Gemini,
            Bitstamp,
            Bybit,
            Bitfinex,
            GateIo,
            OKEx,
            Huobi,
            MEXC,
            CryptoCom,
            Alpaca,  // Stock connection.
            ETrade   // Stock connection.
        }
        public enum OrderSide
        {
            Buy,
            Sell
        }

        protected Markets _market;
        protected ILogger logger;

        // Retained rolling native window for live sessions.
        public const int LIVE_WINDOW_CANDLES = 1000;
        /// <summary>
        /// This is the candle count used when bMaxPeriod is false: only a short tail to refresh
        /// recent buckets.
        /// </summary>
        public const int LIVE_TAIL_CANDLES = 4;
        /// <summary>
        /// This is the upper bound on native candles fetched per symbol. Aggregated windows shrink
        /// so that window times natives-per-bucket stays within it.
        /// </summary>
        public const int MAX_LIVE_WARMUP_NATIVE_CANDLES = 20000;
        public MarketConnection.Markets Market => _market;

        /// <summary>Initializes a new exchange connection for one market.</summary>
        /// <param name="market">Exchange this connection is bound to.</param>
        /// <param name="logger">Logger used by this connection.</param>
        public MarketConnection(Markets market, ILogger logger)
        {
            _market = market;
            this.logger = logger;
        }

        /// <summary>
        /// Returns the server's current time.
        /// </summary>
        /// <returns></returns>
        public abstract Task<long> GetMarketTime();

        /// <summary>
        /// Returns a list of all available trading symbols from the API.
        /// </summary>
        public abstract Task<List<TickerSymbol>> GetMarketTradingSymbols();

        /// <summary>Returns the available trading symbols, honouring cancellation before and after the request.</summary>
        public virtual async Task<List<TickerSymbol>> GetMarketTradingSymbols(CancellationToken ct)
        {
            // The token is checked only around the awaited call. The underlying request itself
            // receives no token and cannot be interrupted mid-flight.
            ct.ThrowIfCancellationRequested();
            var symbols = await GetMarketTradingSymbols();
            ct.ThrowIfCancellationRequested();
            return symbols;
        }

        /// <summary>
        /// Per-venue symbol used while a session holds no active symbols (the venue's
        /// cash-equivalent quote pairing).
        /// </summary>
        /// <returns>e.g. "BTCUSDT"; the venue's cash-equivalent quote pairing.</returns>
        public abstract string GetMarketIdleSymbol();

        /// <summary>Places one order on this exchange.</summary>
        /// <param name="orderSide">Buy or sell for this leg.</param>
        /// <param name="symbol">Canonical upper-case symbol, for example BTCUSDT.</param>
        /// <param name="orderQty">Base-currency quantity to trade.</param>
        /// <param name="price">Limit price when the venue expects one.</param>
        /// <param name="percentDiff">Relative price delta.</param>
        /// <param name="settings">User-scoped settings for the order.</param>
        /// <returns>Order receipt for logging and state updates.</returns>
        public abstract Task<OrderReceipt> CreateOrder(OrderSide orderSide, string symbol, decimal orderQty, decimal price, float percentDiff, MelriVelSettings settings);

        /// <summary>Places one order with a live submission request; by default the request is ignored.</summary>
        public virtual Task<OrderReceipt> CreateOrder(OrderSide orderSide, string symbol, decimal orderQty, decimal price, float percentDiff, MelriVelSettings settings, LiveOrderSubmissionRequest request)
        {
            // The submission request is dropped here. Venues that need it must override this
            // overload.
            return CreateOrder(orderSide, symbol, orderQty, price, percentDiff, settings);
        }

        /// <summary>Stages a take-profit leg for the given symbol.</summary>
        /// <param name="symbol">Canonical upper-case symbol whose position is being protected.</param>
        /// <param name="amt">Amount being protected.</param>
        /// <param name="settings">Settings holding the take-profit configuration.</param>
        /// <returns>Raw venue response text.</returns>
        public virtual Task<string> TakeProfit(string symbol, decimal amt, MelriVelSettings settings)
        {
            // No order is placed. The returned string is only a status value.
            logger.LogDebug("MelriVel doesn't want to take a cut, enjoy!");
            return Task.FromResult("Free!");
        }

        /// <summary>
        /// Loads the latest market data for each watched symbol (live only).
        /// </summary>
        /// <param name="intervalMinutes">The candle interval, in minutes.</param>
        /// <param name="symbols">Symbols to load.</param>
        /// <param name="bMaxPeriod">Whether the full retained window is requested.</param>
        /// <returns>The latest market data for each symbol.</returns>
        public abstract Task<List<SymbolHistory>> GetLatestMarketData(int intervalMinutes, List<WatchedSymbol> symbols, bool bMaxPeriod);

        /// <summary>Loads the market data of a named scenario.</summary>
        public virtual List<SymbolHistory> GetMarketScenarioData(string scenarioName)
        {
            // Scenarios reuse the fixed crypto history sets: 120 days of lead-in before
            // 2018-02-01, running to 2019-05-01. Any name other than "btc" gets the ETH set.
            var startDate = new DateTime(2018, 2, 1);
            var historyStart = startDate.AddDays(-120);
            var historyEnd = new DateTime(2019, 5, 1);
            return scenarioName == "btc"
                ? Data.Binance.HistoricalDataSetFactory.GetBitcoinHist(historyStart, historyEnd, null)
                : Data.Binance.HistoricalDataSetFactory.GetEthHist(historyStart, historyEnd, null);
        }

        /// <summary>Resolves the rolling candle window size for a given session frequency,
        /// capped at <see cref="MAX_LIVE_WARMUP_NATIVE_CANDLES"/> native candles.</summary>
        /// <param name="frequencyMinutes">Session frequency in minutes.</param>
        /// <param name="bMaxPeriod">True for the full live window, false for the short tail.</param>
        /// <returns></returns>
        public int ResolveLiveWindowCandles(int frequencyMinutes, bool bMaxPeriod)
        {
            int fetchMinutes = CandleAggregation.ResolveFetchIntervalMinutes(
                frequencyMinutes, GetSupportedCandleIntervalsMinutes());
            return ResolveLiveWindowCandles(frequencyMinutes, fetchMinutes, bMaxPeriod
                ? LIVE_WINDOW_CANDLES
                : LIVE_TAIL_CANDLES);
        }

        /// <summary>Calculate the maximum number of native candles to request per iteration, based on frequency and fetch interval</summary>
        /// <param name="frequencyMinutes">The desired session frequency in minutes</param>
        /// <param name="fetchMinutes">The native fetch interval in minutes</param>
        /// <param name="desiredWindowCandles">The desired number of candles to retain per symbol</param>
        /// <returns></returns>
        public static int ResolveLiveWindowCandles(int frequencyMinutes, int fetchMinutes,
            int desiredWindowCandles)
        {
            // A non-positive input returns 0 instead of throwing. Callers that pass the result on
            // as a candle count then request an empty window.
            if (frequencyMinutes <= 0 || fetchMinutes <= 0 || desiredWindowCandles <= 0)
            {
                return 0;
            }

            // Integer division: a 60-minute session over 15-minute natives gives 4 natives per
            // bucket. When the frequency is not a whole multiple of the fetch interval, the
            // remainder is dropped, so 90 over 60 counts as 1. Clamping to at least 1 keeps line
            // 149 from dividing by zero when the fetch interval is larger than the frequency.
            int nativePerBucket = Math.Max(1, frequencyMinutes / fetchMinutes);
            // This caps the window so that windowCandles * nativePerBucket stays within the native
            // budget. For example, 20000 / 4 = 5000 candles at 60 minutes.
            int windowCandles = MAX_LIVE_WARMUP_NATIVE_CANDLES / nativePerBucket;
            // The result is always between 1 and the desired window. For example, desired 1000
            // against a cap of 5000 gives 1000. With 1440 over 1 the cap is 20000 / 1440 = 13.
            return Math.Max(1, Math.Min(desiredWindowCandles, windowCandles));
        }

        public async Task<List<SymbolHistory>> GetLatestMarketDataAtFrequency(int frequencyMinutes,
            List<WatchedSymbol> symbols, bool bMaxPeriod)
        {
            if (frequencyMinutes <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(frequencyMinutes),
                    frequencyMinutes, "Session frequency (minutes) must be greater than zero.");
            }

            // Null or empty symbol lists return an empty result without calling the venue.
            if (symbols == null || symbols.Count == 0)
            {
                return new List<SymbolHistory>();
            }

            IReadOnlyList<int> supportedMinutes =
                GetSupportedCandleIntervalsMinutes();

            int fetchMinutes = CandleAggregation.ResolveFetchIntervalMinutes(frequencyMinutes, supportedMinutes);

            // Native coverage path: the session frequency is itself a supported
            // fetch interval, so delegate unchanged.
            if (fetchMinutes == frequencyMinutes)
            {
                return await GetLatestMarketData(frequencyMinutes, symbols, bMaxPeriod);
            }

            // Retain a bounded rolling window per symbol, capped at the native candle budget.
            int desiredWindow = bMaxPeriod
                ? LIVE_WINDOW_CANDLES
                : LIVE_TAIL_CANDLES;
            int windowCandles = ResolveLiveWindowCandles(
                frequencyMinutes, fetchMinutes, desiredWindow);

            int nativePerBucket = Math.Max(1, frequencyMinutes / fetchMinutes);
            logger.LogInformation(
                $"Live window: {windowCandles} candles @ {frequencyMinutes} mins " +
                $"({nativePerBucket} x {fetchMinutes}m natives, {windowCandles * nativePerBucket:N0} " +
                $"of {MAX_LIVE_WARMUP_NATIVE_CANDLES:N0} budget).");

            // -- Aggregation path ---------------------------------------
            DateTime nowUtc = DateTime.UtcNow;
            // The current bucket start is the exclusive upper bound for closed candles. For
            // example, at 10:37 UTC with a 15-minute frequency the bucket starts at 10:30, and
            // candles from 10:30 onward count as in progress.
            DateTime currentBucketStart = FloorToFrequency(nowUtc, frequencyMinutes);

            // Fetch native candles across the trailing window up to the start
            // of the current bucket.
            long currentBucketStartMs =
                new DateTimeOffset(currentBucketStart).ToUnixTimeMilliseconds();
            DateTime endUtc = currentBucketStart;
            // The trailing span is windowCandles frequency buckets. For example, 1000 candles at
            // 60 minutes start about 41.7 days before endUtc. The double cast avoids int overflow
            // in the multiplication.
            DateTime startUtc = endUtc.AddMinutes(-(double)windowCandles * frequencyMinutes);

            string interval = FormatIntervalToken(fetchMinutes);

            // The in-progress candles are read once for all symbols, before the loop, and are then
            // filtered per symbol by a case-insensitive symbol match.
            var inProgress = await GetInProgressCandlesAtFrequency(frequencyMinutes, symbols);
            var all = new List<SymbolHistory>();

            foreach (var watched in symbols)
            {
                string sym = watched.Symbol;
                List<SymbolHistory> nativeCandles;
                try
                {
                    nativeCandles = await GetHistoricalMarketData(sym, startUtc, endUtc, interval);
                    if (nativeCandles != null && nativeCandles.Count > 0)
                    {
                        var aggregated = CandleAggregation.ToFrequency(
                            nativeCandles, sym, frequencyMinutes, fetchMinutes);
                        foreach (var candle in aggregated)
                        {
                            // This keeps only buckets that opened before the current one; the
                            // in-progress bucket comes from inProgress below. The comparison is in
                            // Unix milliseconds, so it must run before ToLiveTimeConvention
                            // rewrites openTime into ticks.
                            if (candle.openTime < currentBucketStartMs)
                            {
                                // After this call, openTime and closeTime hold DateTime ticks, not
                                // Unix milliseconds. Every later comparison against these candles
                                // must use ticks.
                                all.Add(ToLiveTimeConvention(candle, frequencyMinutes));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(
                        $"Failed to build {frequencyMinutes}m candles for {sym} on {Market}: {ex.Message}");
                }

                // Append this symbol's in-progress candles unless one with the same open time is already present.
                foreach (var current in inProgress
                    .Where(candle => string.Equals(candle.Symbol, sym, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(candle => candle.openTime))
                {
                    // This deduplication compares the in-progress openTime with the
                    // already-converted tick values in the list. Both sides must use the same time
                    // unit for the match to hold. The scan is linear over all collected candles,
                    // once for each in-progress candle.
                    if (!all.Any(candle =>
                            string.Equals(candle.Symbol, sym, StringComparison.OrdinalIgnoreCase) &&
                            candle.openTime == current.openTime))
                    {
                        all.Add(current);
                    }
                }
            }

            return all;
        }

        /// <summary>Get only the in-progress candles at the given frequency</summary>
        /// <param name="frequencyMinutes">Session frequency in minutes.</param>
        /// <param name="symbols"></param>
        /// <returns>The in-progress candles of the current bucket, per symbol in order of open time.</returns>
        public async Task<List<SymbolHistory>> GetInProgressMarketDataAtFrequency(int frequencyMinutes,
            List<WatchedSymbol> symbols)
        {
            if (frequencyMinutes <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(frequencyMinutes),
                    frequencyMinutes, "Session frequency (minutes) must be greater than zero.");
            }

            if (symbols == null || symbols.Count == 0)
            {
                return new List<SymbolHistory>();
            }

            IReadOnlyList<int> supportedMinutes =
                GetSupportedCandleIntervalsMinutes();

            int fetchMinutes = CandleAggregation.ResolveFetchIntervalMinutes(frequencyMinutes, supportedMinutes);

            // ResolveFetchIntervalMinutes returns the requested frequency whenever that
            // exact minutes value is in the venue's supported interval set; in that case
            // its in-progress bucket IS the current exchange interval candle.
            List<SymbolHistory> inProgress;
            if (fetchMinutes == frequencyMinutes)
            {
                // The short tail (bMaxPeriod false) is enough here, because only the current
                // bucket survives the filter below.
                inProgress = await GetLatestMarketData(frequencyMinutes, symbols, bMaxPeriod: false);
            }
            else
            {
                inProgress = await GetInProgressCandlesAtFrequency(frequencyMinutes, symbols);
            }

            // The bounds are in ticks, so this filter matches candles in tick convention. Candles
            // whose openTime is still in Unix milliseconds fall far below bucketStart and are
            // excluded.
            long bucketStart = FloorToFrequency(DateTime.UtcNow, frequencyMinutes).Ticks;
            // The long cast avoids int overflow when computing the tick span. For example, 15
            // minutes is 9,000,000,000 ticks.
            long bucketEnd = bucketStart + (long)frequencyMinutes * TimeSpan.TicksPerMinute;
            var results = new List<SymbolHistory>();
            foreach (var watched in symbols)
            {
                // A null result from the venue is treated as empty. Output is grouped in the order
                // of the symbols list, and each group is sorted by open time.
                results.AddRange((inProgress ?? new List<SymbolHistory>())
                    .Where(candle =>
                        candle != null &&
                        string.Equals(candle.Symbol, watched.Symbol, StringComparison.OrdinalIgnoreCase) &&
                        candle.openTime >= bucketStart &&
                        candle.openTime < bucketEnd)
                    .OrderBy(candle => candle.openTime));
            }

            return results;
        }

        /// <summary>Per-venue read of the in-progress candle at
        /// <paramref name="frequencyMinutes"/>. Default: no data.
        /// </summary>
        /// <param name="frequencyMinutes">Frequency in minutes.</param>
        /// <param name="symbols">Symbols to read.</param>
        /// <returns>The in-progress candles; empty by default.</returns>
        protected virtual Task<List<SymbolHistory>> GetInProgressCandlesAtFrequency(int frequencyMinutes, List<WatchedSymbol> symbols)
        {
            return Task.FromResult(new List<SymbolHistory>());
        }

        /// <summary>
        /// Converts an aggregated candle from Unix milliseconds to UTC ticks, setting its close time
        /// to the open time plus one frequency interval.
        /// </summary>
        /// <param name="candle"></param>
        /// <param name="frequencyMinutes"></param>
        /// <returns></returns>
        private static SymbolHistory ToLiveTimeConvention(SymbolHistory candle, int frequencyMinutes)
        {
            // This assumes the aggregated candle's openTime is in Unix milliseconds. The candle is
            // changed in place and also returned.
            DateTime openUtc =
                DateTimeOffset.FromUnixTimeMilliseconds(candle.openTime).UtcDateTime;
            candle.openTime = openUtc.Ticks;
            // The close time is the exact end of the bucket, with no minus-one-tick adjustment.
            // For example, an open at 10:00 with 15 minutes closes at 10:15.
            candle.closeTime = openUtc.AddMinutes(frequencyMinutes).Ticks;
            return candle;
        }

        /// <summary>One symbol's candles from startUtc to endUtc at intervalMinutes, in the time convention of
        /// GetLatestMarketData.</summary>
        protected async Task<List<SymbolHistory>> GetLatestCandlesInTicks(string symbol, DateTime startUtc, DateTime endUtc,
            int intervalMinutes, int fetchMinutes)
        {
            var rows = await GetHistoricalMarketData(symbol, startUtc, endUtc, FormatIntervalToken(fetchMinutes));
            if (fetchMinutes != intervalMinutes)
            {
                // Aggregation runs only when the requested interval is not native. The
                // fetch interval is then a native one that the requested interval is built
                // from.
                rows = CandleAggregation.ToFrequency(rows, symbol, intervalMinutes, fetchMinutes);
            }
            foreach (var c in rows)
            {
                // GetLatestMarketData returns .NET ticks, while GetHistoricalMarketData returns
                // Unix milliseconds. For example, 1700000000000 ms becomes
                // 638356968000000000 ticks. Callers of the two methods must not mix the
                // units.
                c.openTime = DateTimeOffset.FromUnixTimeMilliseconds(c.openTime).UtcDateTime.Ticks;
                c.closeTime = DateTimeOffset.FromUnixTimeMilliseconds(c.closeTime).UtcDateTime.Ticks;
            }
            return rows;
        }

        internal static DateTime FloorToFrequency(
            DateTime timestampUtc, int frequencyMinutes)
        {
            return CandleAggregation.FloorToBucketUtc(timestampUtc, frequencyMinutes);
        }

        internal static string FormatIntervalToken(int minutes)
        {
            // Zero or negative minutes throw here instead of producing a token like "0m".
            if (minutes <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(minutes),
                    minutes, "Interval (minutes) must be greater than zero.");
            }

            // The largest whole unit wins. 1440 gives "1d", 120 gives "2h", 90 gives "90m", and
            // 2880 gives "2d", not "48h".
            if (minutes % (24 * 60) == 0)
            {
                return $"{minutes / (24 * 60)}d";
            }
            if (minutes % 60 == 0)
            {
                return $"{minutes / 60}h";
            }
            return $"{minutes}m";
        }

        /// <summary>Loads the historical data for a symbol between two times</summary>
        /// <param name="symbol">Symbol to load.</param>
        /// <param name="startTime">Start of the range.</param>
        /// <param name="endTime">End of the range.</param>
        /// <param name="interval">Interval token, for example 1d.</param>
        /// <returns>List<SymbolHistory>?</returns>
        public abstract Task<List<SymbolHistory>> GetHistoricalMarketData(string symbol, DateTime startTime, DateTime endTime, string interval = "1d");

        /// <summary>Loads historical data, honouring cancellation before and after the request.</summary>
        public virtual async Task<List<SymbolHistory>> GetHistoricalMarketData(string symbol, DateTime startTime, DateTime endTime, string interval, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var history = await GetHistoricalMarketData(symbol, startTime, endTime, interval);
            ct.ThrowIfCancellationRequested();
            return history;
        }

        /// <summary>
        /// Per-venue supported OHLCV fetch interval granularities, in minutes,
        /// ascending. Override in a concrete connector to match the venue exactly.
        /// </summary>
        /// <returns>Supported native candle intervals in minutes.</returns>
        public virtual IReadOnlyList<int> GetSupportedCandleIntervalsMinutes()
        {
            // The list is ascending, as the summary requires for fetch-interval resolution. 60 and
            // 1440 format as "1h" and "1d" through FormatIntervalToken.
            return new[] { 1, 3, 5, 15, 30, 60, 120, 240, 360, 720, 1440 };
        }

        /// <summary>
        /// Maximum closed candles a single OHLCV request can return at one
        /// native fetch interval, or null when the venue has no practical per-request
        /// history ceiling.
        /// </summary>
        public virtual int? GetMaxHistoryCandles()
        {
            return null;
        }

        // ---- Market sessions -----------------------------------------------------
        // (sessions, market hours, PDT). Defaults preserve the
        // existing always-on (crypto) behavior.
        /// <summary>
        /// Returns whether this market trades on a session calendar (fixed
        /// open/close) rather than 24/7. Base default: not session-based.
        /// </summary>
        public virtual bool IsSessionBased => false;

        /// <summary>
        /// Returns whether the account must abide by the pattern day trade rule.
        /// Base default: not regulated.
        /// </summary>
        public virtual bool IsPdtRegulated => false;

        /// <summary>Returns the market clock. Base default: always open.</summary>
        /// <returns></returns>
        public virtual Task<MarketClock> GetMarketClockAsync()
        {
            var now = DateTime.UtcNow;
            // NextOpenUtc equals the current time and NextCloseUtc is DateTime.MaxValue. Callers
            // that compute a time until close from this must guard against overflow.
            return Task.FromResult(new MarketClock
            {
                IsOpen = true,
                TimestampUtc = now,
                NextOpenUtc = now,
                NextCloseUtc = DateTime.MaxValue
            });
        }

        /// <summary>Returns the market sessions between two times. Base default: one session spanning the whole range.</summary>
        /// <param name="startUtc"></param>
        /// <param name="endUtc"></param>
        /// <returns></returns>
        public virtual Task<List<MarketSession>> GetMarketSessionsAsync(DateTime startUtc, DateTime endUtc)
        {
            // The range is passed back as given, with no check that startUtc precedes endUtc.
            return Task.FromResult(new List<MarketSession>
            {
                new MarketSession { OpenUtc = startUtc, CloseUtc = endUtc }
            });
        }

        public virtual async Task<List<MarketSession>> GetMarketSessionsAsync(DateTime startUtc, DateTime endUtc, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var sessions = await GetMarketSessionsAsync(startUtc, endUtc);
            ct.ThrowIfCancellationRequested();
            return sessions;
        }

        /// <summary>
        /// Returns the broker's latest PDT snapshot, or null when none is known.
        /// </summary>
        /// <returns></returns>
        public virtual PdtAccountSnapshot GetPdtSnapshot()
        {
            return null;
        }

        public abstract Task<Dictionary<string, decimal>> GetAvailableBalancesAsync(MelriVelSettings settings);

        public abstract Task<Dictionary<string, decimal>> GetTradingFeesAsync(MelriVelSettings settings);

        /// <summary>Returns the available balances, honouring cancellation before and after the request.</summary>
        /// <param name="settings"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public virtual async Task<Dictionary<string, decimal>> GetAvailableBalancesAsync(MelriVelSettings settings, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var balances = await GetAvailableBalancesAsync(settings);
            ct.ThrowIfCancellationRequested();
            return balances;
        }

        /// <summary>Returns the trading fees, honouring cancellation before and after the request.</summary>
        /// <param name="settings"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public virtual async Task<Dictionary<string, decimal>> GetTradingFeesAsync(MelriVelSettings settings, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var balances = await GetTradingFeesAsync(settings);
            ct.ThrowIfCancellationRequested();
            return balances;
        }

        /// <summary>Whether order status polling reconciles receipts on this venue.</summary>
        /// <remarks>Default <c>false</c>; venues that report fills asynchronously override this.</remarks>
        public virtual bool SupportsOrderReconciliation => false;

        /// <summary>Whether the venue reports the average fill price of an order.</summary>
        /// <remarks>Default <c>false</c>.</remarks>
        public virtual bool ReportsExecutionAveragePrice => false;

        public virtual bool SupportsClientOrderIdempotency => false;

        /// <summary>Find an order through its clientOrderId</summary>
        /// <param name="clientOrderId"></param>
        /// <param name="symbol"></param>
        /// <param name="settings"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        public virtual Task<OrderReceipt> FindOrderByClientOrderIdAsync(string clientOrderId, string symbol, MelriVelSettings settings, CancellationToken ct)
        {
            // Callers should check SupportsClientOrderIdempotency before calling. The base
            // implementation always throws.
            throw new NotSupportedException($"{GetType().Name} does not support client-order-ID lookup.");
        }

        /// <summary>Get the status of an order from the exchange</summary>
        /// <param name="receipt"></param>
        /// <param name="settings"></param>
        /// <returns>Returns the receipt as is, meaning there is no new status for it (or it cannot be determined from the exchange)</returns>
        public virtual Task<OrderReceipt> GetOrderStatusAsync(OrderReceipt receipt, MelriVelSettings settings)
        {
            // The same receipt instance is returned unchanged, so callers see no status change
            // unless a venue overrides this.
            return Task.FromResult(receipt);
        }

        /// <summary>Get the status of an order, honouring cancellation before and after the request</summary>
        /// <param name="receipt"></param>
        /// <param name="settings"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public virtual async Task<OrderReceipt> GetOrderStatusAsync(OrderReceipt receipt, MelriVelSettings settings, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var updatedReceipt = await GetOrderStatusAsync(receipt, settings);
            ct.ThrowIfCancellationRequested();

            return updatedReceipt;
        }

        public virtual async Task<IReadOnlyList<OrderReceipt>> GetRecentOrderStatusesAsync(IEnumerable<OrderReceipt> receipts, MelriVelSettings settings)
        {
            List<OrderReceipt> updated = new();
            // Requests run one at a time in input order, and the results keep that order. A
            // failing lookup ends the loop, and the receipts gathered so far are lost.
            foreach (var receipt in receipts)
            {
                updated.Add(await GetOrderStatusAsync(receipt, settings));
            }

            return updated;
        }

        public virtual async Task<IReadOnlyList<OrderReceipt>> GetRecentOrderStatusesAsync(IEnumerable<OrderReceipt> receipts, MelriVelSettings settings, CancellationToken ct)
        {
            List<OrderReceipt> updated = new();
            foreach (var receipt in receipts)
            {
                // Cancellation is checked before each receipt. Receipts already updated are
                // discarded when the token fires.
                ct.ThrowIfCancellationRequested();
                updated.Add(await GetOrderStatusAsync(receipt, settings, ct));
            }

            return updated;
        }
    }
}
