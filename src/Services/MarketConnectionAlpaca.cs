/*
 * Connects the trading engine to Alpaca's REST API for US equities. Every request goes through
 * BuildRequest, which attaches the key pair from a per-call settings object or else the
 * constructor's settings, and most go through GetJsonAsync, which sends on one static HttpClient
 * and throws on any non-success status. Account, order, clock and calendar calls use
 * TradingBaseUrl, picked by the paper flag and overridable by environment variables, while bar
 * history uses the data host. Orders are sent as day market orders and polled briefly for a
 * terminal status; later reconciliation goes through GetOrderStatusAsync or a lookup by
 * client-order id. Each balance poll also replaces the per-instance PDT snapshot that
 * GetPdtSnapshot returns.
 */
using MelriVel.Data;
using MelriVel.Data.Alpaca;
using MelriVel.Data.Binance;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelriVel.Services
{
    /// <summary>
    /// Alpaca Markets connector for US equities. Extends <see cref="MarketConnection"/>
    /// directly and maps MelriVel's contracts onto Alpaca's REST surface.
    ///
    /// Paper and live trading share the identical API shape; only the base URL
    /// and the key pair differ (see <see cref="IsPaper"/>). Market-data endpoints
    /// always go to <see cref="DATA_BASE_URL"/> regardless of the paper flag.
    /// </summary>
    public class MarketConnectionAlpaca : MarketConnection
    {
        /// <summary>
        /// These are defaults; TradingBaseUrl uses the paper or trading environment variable
        /// instead whenever it is set.
        /// </summary>
        public const string LIVE_TRADING_BASE_URL = "https://api.alpaca.markets";
        public const string PAPER_TRADING_BASE_URL = "https://paper-api.alpaca.markets";
        /// <summary>
        /// Bar requests in GetHistoricalMarketData use this host unless MELRIVEL_ALPACA_DATA_URL is
        /// set.
        /// </summary>
        public const string DATA_BASE_URL = "https://data.alpaca.markets";

        /// <summary>
        /// Latest account-level PDT telemetry captured by this connection's most recent
        /// <see cref="GetAvailableBalancesAsync(MelriVelSettings, CancellationToken)"/> poll.
        /// Per instance, so a paper and a live connection never read each other's account.
        /// </summary>
        private PdtAccountSnapshot pdtSnapshot;

        /// <summary>
        /// One static client serves every instance, paper and live alike. Credentials go into each
        /// request's headers, not the client's default headers, so connections holding different
        /// keys can share it. A request running past 30 seconds is cancelled by the client and
        /// surfaces as TaskCanceledException.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Shared by every deserialization in this class; property matching ignores case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// Assets on any other exchange are left out of the symbol universe; the match ignores
        /// case.
        /// </summary>
        private static readonly string[] AllowedExchanges = new string[] { "NYSE", "NASDAQ", "ARCA" };

        /// <summary>
        /// Fixed at construction, so one instance never switches between the paper and live hosts.
        /// </summary>
        private readonly bool paper;
        /// <summary>
        /// May be null; requests are then sent without auth headers unless the call passes its own
        /// settings.
        /// </summary>
        private readonly MelriVelSettings settings;

        public MarketConnectionAlpaca(ILogger logger, bool paper, MelriVelSettings settings = null)
            : base(MarketConnection.Markets.Alpaca, logger)
        {
            this.paper = paper;
            this.settings = settings;
        }

        /// <summary>True against the paper-trading endpoint, false against live.</summary>
        public bool IsPaper => paper;

        /// <summary>Base URL for trading/account endpoints (orders, positions, account, clock, calendar).</summary>
        protected string TradingBaseUrl => paper
            ? Environment.GetEnvironmentVariable("MELRIVEL_ALPACA_PAPER_URL") ?? PAPER_TRADING_BASE_URL
            : Environment.GetEnvironmentVariable("MELRIVEL_ALPACA_TRADING_URL") ?? LIVE_TRADING_BASE_URL;

        // ----- MarketConnection declarations --------------------------------

        /// <summary>US equities have a session clock (NYSE trading hours).</summary>
        public override bool IsSessionBased => true;

        /// <summary>Alpaca is a PDT-regulated US venue.</summary>
        public override bool IsPdtRegulated => true;

        /// <summary>
        /// A closed US-equity market idles in the fiat USD account balance.
        /// </summary>
        public override string GetMarketIdleSymbol() => "USD";

        /// <summary>
        /// Alpaca's native bar intervals in minutes: 1, 5, 15, 30, 60 (1h) and 1440 (1d).
        /// </summary>
        public override IReadOnlyList<int> GetSupportedCandleIntervalsMinutes() =>
            new int[] { 1, 5, 15, 30, 60, 1440 };

        /// <summary>
        /// Snapshot of the most recently captured PDT telemetry, or null before the
        /// first balance poll has completed. Alpaca tracks PDT at the account level,
        /// so every symbol shares the account's count.
        /// </summary>
        public override PdtAccountSnapshot GetPdtSnapshot() => pdtSnapshot;

        // ----- HTTP plumbing ------------------------------------------------

        /// <summary>
        /// Seam for tests: expose the shared client.
        /// </summary>
        protected virtual HttpClient GetHttpClient() => SharedHttpClient;

        /// <summary>
        /// Builds a request with auth headers. Credentials are resolved per call
        /// as a per-call override or connection settings; no process-wide ambient
        /// settings are consulted.
        /// </summary>
        private HttpRequestMessage BuildRequest(HttpMethod method, string url, MelriVelSettings callSettings = null)
        {
            var req = new HttpRequestMessage(method, url);
            // A non-null per-call settings object replaces the connection's settings entirely,
            // with no field-by-field merge. A per-call object that lacks keys therefore yields an
            // unsigned request even when the connection itself has keys.
            var effective = callSettings ?? settings;
            // Both headers are added only when key id and secret are non-empty; otherwise the
            // request goes out with no auth headers at all.
            if (effective != null &&
                !string.IsNullOrEmpty(effective.MarketAPI) &&
                !string.IsNullOrEmpty(effective.MarketAPISec))
            {
                req.Headers.Add("APCA-API-KEY-ID", effective.MarketAPI);
                req.Headers.Add("APCA-API-SECRET-KEY", effective.MarketAPISec);
            }
            return req;
        }

        /// <summary>
        /// Sends a signed GET and deserializes the body, throwing
        /// <see cref="HttpRequestException"/> on any non-success status.
        /// </summary>
        private async Task<T> GetJsonAsync<T>(string url, MelriVelSettings callSettings = null, CancellationToken ct = default(CancellationToken))
        {
            // The request and the response are both disposed on every path, including the throw
            // below.
            using (var req = BuildRequest(HttpMethod.Get, url, callSettings))
            using (var resp = await GetHttpClient().SendAsync(req, ct))
            {
                // The body is read before the status check so that an error message can quote up
                // to 300 characters of it.
                var body = await resp.Content.ReadAsStringAsync(ct);
                if (!resp.IsSuccessStatusCode)
                {
                    // Only the part of the URL before the first '?' is quoted, so query parameters
                    // such as dates or page tokens stay out of the message.
                    throw new HttpRequestException(
                        $"Alpaca {url.Split('?')[0]} returned {(int)resp.StatusCode}: {Truncate(body, 300)}");
                }
                // A JSON null body gives null for reference types, which is why callers check the
                // result for null.
                return JsonSerializer.Deserialize<T>(body, JsonOpts);
            }
        }

        /// <summary>
        /// Example: a 450-character body with len 300 yields its first 300 characters; shorter
        /// strings come back unchanged.
        /// </summary>
        private static string Truncate(string s, int len) => s.Length > len ? s.Substring(0, len) : s;

        // ----- Clock & tradability ------------------------------------------

        /// <summary>
        /// Milliseconds between the broker clock and the local UTC clock
        /// (<c>broker - local</c>); returns 0 on failure.
        /// </summary>
        public override async Task<long> GetMarketTime()
        {
            try
            {
                // No settings are passed, so the connection's own settings sign this request.
                var clock = await GetJsonAsync<AlpacaClock>(TradingBaseUrl + "/v2/clock");
                if (clock == null) return 0;
                // The result is positive when the broker clock is ahead. For example, broker
                // 12:00:01.500 against local 12:00:00.000 gives 1500. The round trip of the
                // request is not subtracted.
                return (long)(EnsureUtc(clock.TimestampUtc) - DateTime.UtcNow).TotalMilliseconds;
            }
            catch (Exception e)
            {
                // Every failure, deserialization included, is logged and reported as 0, which is
                // the same value callers get when the two clocks agree.
                logger.LogWarning("Alpaca GetMarketTime failed: " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Unlike GetMarketTime, errors propagate here: HTTP failures throw from GetJsonAsync, and
        /// an empty payload throws below.
        /// </summary>
        public override async Task<MarketClock> GetMarketClockAsync()
        {
            var clock = await GetJsonAsync<AlpacaClock>(TradingBaseUrl + "/v2/clock");
            if (clock == null) throw new HttpRequestException("Alpaca /v2/clock returned an empty payload.");

            // All three times are normalized to UTC kind. A Local or Unspecified value is
            // converted with ToUniversalTime, which treats Unspecified as local machine time.
            return new MarketClock
            {
                IsOpen = clock.IsOpen,
                TimestampUtc = EnsureUtc(clock.TimestampUtc),
                NextOpenUtc = EnsureUtc(clock.NextOpenUtc),
                NextCloseUtc = EnsureUtc(clock.NextCloseUtc),
            };
        }

        /// <summary>
        /// Overload without cancellation; it forwards CancellationToken.None.
        /// </summary>
        public override Task<List<MarketSession>> GetMarketSessionsAsync(DateTime startUtc, DateTime endUtc)
            => GetMarketSessionsAsync(startUtc, endUtc, CancellationToken.None);

        public override async Task<List<MarketSession>> GetMarketSessionsAsync(DateTime startUtc, DateTime endUtc, CancellationToken ct)
        {
            // Only the calendar dates of the two bounds are sent, so the broker returns whole
            // days. The overlap filter below trims that list to the actual window.
            var url = $"{TradingBaseUrl}/v2/calendar?start={startUtc:yyyy-MM-dd}&end={endUtc:yyyy-MM-dd}";
            // A null payload becomes an empty list, so the call returns no sessions instead of
            // throwing.
            var days = await GetJsonAsync<List<AlpacaCalendarDay>>(url, null, ct) ?? new List<AlpacaCalendarDay>();

            var sessions = new List<MarketSession>();
            foreach (var day in days)
            {
                var session = ToUtcSession(day);
                // Days with missing or unparseable fields are skipped without logging.
                if (session == null) continue;
                // Keeps only sessions that overlap the window, with both ends exclusive, so a
                // session closing exactly at startUtc or opening exactly at endUtc is dropped.
                // Example: a window of 15:00–16:00 UTC and a session of 13:30–20:00 UTC is kept,
                // because the close at 20:00 is after 15:00 and the open at 13:30 is before 16:00.
                if (session.CloseUtc <= startUtc || session.OpenUtc >= endUtc) continue;
                sessions.Add(session);
            }
            return sessions;
        }

        /// <summary>
        /// Converts one calendar day (US/Eastern <c>open</c>/<c>close</c> times) to
        /// a UTC <see cref="MarketSession"/>, DST-correct via
        /// <c>America/New_York</c>. Returns null on an unparseable date or time.
        /// </summary>
        internal static MarketSession ToUtcSession(AlpacaCalendarDay day)
        {
            // All three fields must be present; a day without an open or a close time yields null.
            if (string.IsNullOrWhiteSpace(day.Date) ||
                string.IsNullOrWhiteSpace(day.Open) ||
                string.IsNullOrWhiteSpace(day.Close))
            {
                return null;
            }

            // Parsed under the current culture's rules; only the date part is used below.
            if (!DateTime.TryParse(day.Date, out var date))
                return null;
            // A value such as 09:30 parses to 9 hours 30 minutes, which is added to the date at
            // midnight.
            if (!TimeSpan.TryParse(day.Open, out var open) ||
                !TimeSpan.TryParse(day.Close, out var close))
            {
                return null;
            }

            var et = GetEasternTimeZone();
            // Unspecified kind is required here. ConvertTimeToUtc with a source zone throws if
            // Kind is Utc and the zone is not UTC, or if Kind is Local and the zone is not the
            // local zone.
            var openLocal = DateTime.SpecifyKind(date.Date + open, DateTimeKind.Unspecified);
            var closeLocal = DateTime.SpecifyKind(date.Date + close, DateTimeKind.Unspecified);

            // The zone rules pick the offset for each date. For example, a 09:30 open becomes
            // 14:30 UTC on a winter day (UTC-5) and 13:30 UTC on a summer day (UTC-4).
            return new MarketSession
            {
                OpenUtc = TimeZoneInfo.ConvertTimeToUtc(openLocal, et),
                CloseUtc = TimeZoneInfo.ConvertTimeToUtc(closeLocal, et),
            };
        }

        /// <summary>
        /// America/New_York on Unix/macOS, with a graceful Windows id fallback.
        /// </summary>
        internal static TimeZoneInfo GetEasternTimeZone()
        {
            try
            {
                // Both ids are looked up in the operating system's zone data.
                return TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
            }
            catch (TimeZoneNotFoundException)
            {
                // If this second id is also missing, its exception propagates to the caller.
                return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            }
        }

        /// <summary>
        /// ToUniversalTime treats an Unspecified value as local machine time, so callers need to
        /// pass Utc or Local values. Utc values pass through unchanged.
        /// </summary>
        private static DateTime EnsureUtc(DateTime value) =>
            value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();

        // ----- Universe & data ----------------------------------------------

        public override Task<List<TickerSymbol>> GetMarketTradingSymbols()
            => GetMarketTradingSymbols(CancellationToken.None);

        public override async Task<List<TickerSymbol>> GetMarketTradingSymbols(CancellationToken ct)
        {
            try
            {
                // Asks only for active US-equity assets; a null payload becomes an empty list.
                var assets = await GetJsonAsync<List<AlpacaAsset>>($"{TradingBaseUrl}/v2/assets?status=active&asset_class=us_equity", null, ct) ?? new List<AlpacaAsset>();
                // Keeps tradable assets on the allowed exchanges and maps each one to a USD-quoted
                // symbol whose base asset is the ticker itself. Fractionable assets get 4 decimals
                // of quantity precision; all others get 0, meaning whole shares only.
                return assets
                    .Where(a => a.Tradable && AllowedExchanges.Contains(a.Exchange, StringComparer.OrdinalIgnoreCase))
                    .Select(a => new TickerSymbol
                    {
                        Id = 0,
                        Symbol = a.Symbol,
                        BaseAsset = a.Symbol,
                        QuoteAsset = "USD",
                        BaseAssetPrecision = a.Fractionable ? 4 : 0,
                        QuotePrecision = 2,
                        IcebergAllowed = 0,
                        Status = "TRADING",
                    })
                    .ToList();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                // The filter above rethrows cancellation that the caller requested. Every other
                // error, including HTTP failures and client timeouts, is logged and yields an
                // empty list.
                logger.LogError("Alpaca GetMarketTradingSymbols failed: " + e.Message);
                return new List<TickerSymbol>();
            }
        }

        public override Task<List<SymbolHistory>> GetHistoricalMarketData(string symbol, DateTime startTime, DateTime endTime, string interval = "1d")
            => GetHistoricalMarketData(symbol, startTime, endTime, interval, CancellationToken.None);

        public override async Task<List<SymbolHistory>> GetHistoricalMarketData(string symbol, DateTime startTime, DateTime endTime, string interval, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // The interval text is parsed to minutes and then mapped to an Alpaca token. An
            // interval that ToAlpacaTimeframe cannot map throws ArgumentOutOfRangeException before
            // any request is sent, since nothing here catches it.
            int minutes = MarketConnectionMelriVelExchange.ParseHistoricalIntervalMinutes(interval);
            string timeframe = ToAlpacaTimeframe(minutes);
            // The bar length in milliseconds is used to derive each bar's close time. The long
            // literal keeps the product in 64 bits. Example: 15 minutes gives 900000.
            long intervalMs = minutes * 60000L;

            var startUtc = EnsureUtc(startTime);
            var endCap = DateTime.UtcNow;
            // The end is clamped to the current time so no future range is requested; both bounds
            // are normalized to UTC first.
            var endUtc = EnsureUtc(endTime) > endCap ? endCap : EnsureUtc(endTime);
            // An empty or inverted window, including a start in the future, returns no bars and
            // sends no request.
            if (endUtc <= startUtc)
            {
                return new List<SymbolHistory>();
            }

            var result = new List<SymbolHistory>();
            // Null for the first page; each response's next-page token keeps the loop going until
            // none remains.
            string pageToken = null;
            do
            {
                ct.ThrowIfCancellationRequested();
                // The symbol, bounds, 10000-bar limit, feed and split adjustment are the same on
                // every page; only page_token changes between requests. The literal Z in the
                // formats is correct because both bounds are already UTC.
                string url = $"{Environment.GetEnvironmentVariable("MELRIVEL_ALPACA_DATA_URL") ?? DATA_BASE_URL}/v2/stocks/bars?symbols={Uri.EscapeDataString(symbol)}" +
                             $"&timeframe={timeframe}&start={startUtc:yyyy-MM-ddTHH:mm:ssZ}&end={endUtc:yyyy-MM-ddTHH:mm:ssZ}" +
                             $"&limit=10000&feed=iex&adjustment=split";
                if (!string.IsNullOrEmpty(pageToken))
                {
                    url += "&page_token=" + Uri.EscapeDataString(pageToken);
                }

                var resp = await GetJsonAsync<AlpacaBarsResponse>(url, null, ct);
                // The response is keyed by symbol. A missing key or a null list adds nothing from
                // this page, but paging still continues.
                if (resp?.Bars != null && resp.Bars.TryGetValue(symbol, out var bars) && bars != null)
                {
                    foreach (var b in bars)
                    {
                        // Example: a bar opening at Unix millisecond 1000000 on a 5-minute
                        // timeframe gets closeTime 1300000. EnsureUtc gives the DateTimeOffset a
                        // zero offset.
                        long openMs = new DateTimeOffset(EnsureUtc(b.TimestampUtc)).ToUnixTimeMilliseconds();
                        // Quote volume is estimated as volume times VWAP; for example, 1000 shares
                        // at VWAP 50.25 gives 50250. The trade count is narrowed to int.
                        result.Add(new SymbolHistory
                        {
                            Symbol = symbol,
                            openTime = openMs,
                            closeTime = openMs + intervalMs,
                            openPrice = b.Open,
                            highPrice = b.High,
                            lowPrice = b.Low,
                            lastPrice = b.Close,
                            volume = b.Volume,
                            quoteVolume = b.Volume * b.Vwap,
                            weightedAvgPrice = b.Vwap,
                            count = (int)b.TradeCount,
                        });
                    }
                }

                // A null response yields a null token, which ends the loop.
                pageToken = resp?.NextPageToken;
                if (!string.IsNullOrEmpty(pageToken))
                {
                    // A 100 ms pause separates page requests; the delay stops early if
                    // cancellation is requested.
                    await Task.Delay(100, ct);
                }
            }
            while (!string.IsNullOrEmpty(pageToken));

            // Bars with the same open time, for example from overlapping pages, collapse to the
            // last one seen. The result is then sorted ascending by open time.
            return result.GroupBy(c => c.openTime).Select(g => g.Last()).OrderBy(c => c.openTime).ToList();
        }

        /// <summary>
        /// Maps a bar interval in MINUTES to Alpaca's native timeframe token:
        /// 1-59 minutes map to <c>{minutes}Min</c>, whole hours below a day map to
        /// <c>{hours}Hour</c>, and <c>1440</c> maps to <c>1Day</c>. Any other value
        /// throws <see cref="ArgumentOutOfRangeException"/> rather than silently
        /// substituting a different resolution.
        /// </summary>
        internal static string ToAlpacaTimeframe(int minutes)
        {
            string token;
            switch (minutes)
            {
                // The explicit 60, 120 and 240 cases produce the same tokens the whole-hour branch
                // below would compute.
                case 60:
                    token = "1Hour";
                    break;
                case 120:
                    token = "2Hour";
                    break;
                case 240:
                    token = "4Hour";
                    break;
                case 1440:
                    token = "1Day";
                    break;
                default:
                    // Example: 15 gives 15Min. Zero and negative values skip both branches and
                    // reach the throw.
                    if (minutes >= 1 && minutes < 60)
                    {
                        token = minutes + "Min";
                    }
                    else if (minutes >= 60 && minutes < 1440 && minutes % 60 == 0)
                    {
                        // Example: 180 gives 3Hour, while 90 fails the modulo test and throws.
                        token = (minutes / 60) + "Hour";
                    }
                    else
                    {
                        // Values such as 0, 90 or 2880 end here.
                        throw new ArgumentOutOfRangeException(nameof(minutes), minutes,
                            "Alpaca serves 1-59 minute, whole-hour up to 23 hours, and 1 day bars only; " +
                            "resolve to a native interval and aggregate.");
                    }
                    break;
            }
            return token;
        }

        /// <summary>
        /// Symbols are fetched one after another over the same window. Any failure for one symbol
        /// discards the bars already gathered and returns an empty list.
        /// </summary>
        public override async Task<List<SymbolHistory>> GetLatestMarketData(int intervalMinutes, List<WatchedSymbol> symbols, bool bMaxPeriod)
        {
            try
            {
                // The flag picks which of the two candle counts sizes the history window.
                int mult = bMaxPeriod ? LIVE_WINDOW_CANDLES : LIVE_TAIL_CANDLES;
                // The native interval list comes from GetSupportedCandleIntervalsMinutes. Both the
                // requested minutes and the resolved fetch minutes are passed to
                // GetLatestCandlesInTicks.
                int fetchMinutes = CandleAggregation.ResolveFetchIntervalMinutes(intervalMinutes, GetSupportedCandleIntervalsMinutes());
                var endUtc = DateTime.UtcNow;
                // The window reaches back intervalMinutes times the candle count from now,
                // computed in double so a large product cannot overflow int. Example: 15-minute
                // candles with a count of 100 span 1500 minutes.
                var startUtc = endUtc.AddMinutes(-(double)intervalMinutes * mult);
                var all = new List<SymbolHistory>();
                foreach (var symbol in symbols)
                {
                    all.AddRange(await GetLatestCandlesInTicks(symbol.Symbol, startUtc, endUtc, intervalMinutes, fetchMinutes));
                }
                return all;
            }
            catch (Exception e)
            {
                logger.LogError("Alpaca GetLatestMarketData failed: " + e.Message);
                return new List<SymbolHistory>();
            }
        }

        // ----- Orders & reconciliation --------------------------------------

        public override Task<OrderReceipt> CreateOrder(OrderSide orderSide, string symbol, decimal orderQty, decimal price, float percentDiff, MelriVelSettings settings)
            => SubmitOrderAsync(orderSide, symbol, orderQty, price, settings, null);

        /// <summary>
        /// Both CreateOrder overloads forward to SubmitOrderAsync. Price and percentDiff are not
        /// passed on, so the broker receives a market order sized only by orderQty. This overload
        /// also carries the request whose intent id becomes the client-order id.
        /// </summary>
        public override Task<OrderReceipt> CreateOrder(OrderSide orderSide, string symbol, decimal orderQty, decimal price, float percentDiff, MelriVelSettings settings, LiveOrderSubmissionRequest request)
            => SubmitOrderAsync(orderSide, symbol, orderQty, price, settings, request);

        /// <summary>
        /// Submits a one-shot market order. When the request carries an intent id
        /// (<see cref="LiveOrderSubmissionRequest.IntentId"/>), it is sent as
        /// Alpaca's client-order-id so a lost order can later be recovered through
        /// <see cref="FindOrderByClientOrderIdAsync"/>.
        ///
        /// Transport failure is logged and rethrown, because the outcome is
        /// unknown; a broker rejection (non-2xx response) produces a
        /// "Rejected:" receipt.
        /// </summary>
        private async Task<OrderReceipt> SubmitOrderAsync(OrderSide orderSide, string symbol, decimal orderQty, decimal price, MelriVelSettings settings, LiveOrderSubmissionRequest request)
        {
            try
            {
                // Any side other than Buy is sent as sell.
                string sideStr = orderSide == OrderSide.Buy ? "buy" : "sell";
                // The quantity is written with the invariant culture, so 1.5 is sent as "1.5"
                // whatever the machine culture. A day time-in-force limits the order to the
                // current trading day.
                var body = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["symbol"] = symbol,
                    ["qty"] = orderQty.ToString(CultureInfo.InvariantCulture),
                    ["side"] = sideStr,
                    ["type"] = "market",
                    ["time_in_force"] = "day",
                };
                // A null, empty or whitespace intent id yields an empty string, so no
                // client_order_id is sent and FindOrderByClientOrderIdAsync cannot find the order
                // later.
                string clientOrderId = ToClientOrderId(request?.IntentId);
                if (clientOrderId.Length > 0)
                {
                    body["client_order_id"] = clientOrderId;
                }

                // The settings parameter shadows the field and signs this request; when it is
                // null, BuildRequest falls back to the connection's settings.
                using (var req = BuildRequest(HttpMethod.Post, TradingBaseUrl + "/v2/orders", settings))
                {
                    // The dictionary serializes to a flat JSON object with the keys exactly as
                    // written.
                    req.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
                    // No cancellation token is passed, so only the client's 30-second timeout
                    // bounds the call.
                    using (var resp = await GetHttpClient().SendAsync(req))
                    {
                        var respBody = await resp.Content.ReadAsStringAsync();
                        // A non-2xx response means the broker answered and refused the order, so
                        // it returns a receipt instead of throwing. That receipt carries no broker
                        // order id.
                        if (!resp.IsSuccessStatusCode)
                        {
                            logger.LogError($"Alpaca order rejected ({(int)resp.StatusCode}): {Truncate(respBody, 300)}");
                            return new OrderReceipt
                            {
                                ExecutedQty = "0",
                                ClientOrderId = "",
                                Symbol = symbol,
                                Status = "Rejected: " + Truncate(respBody, 200),
                            };
                        }
                        var order = JsonSerializer.Deserialize<AlpacaOrder>(respBody, JsonOpts);
                        // A body that deserializes to null is treated as a rejection as well.
                        if (order == null)
                        {
                            return new OrderReceipt
                            {
                                ExecutedQty = "0",
                                ClientOrderId = "",
                                Symbol = symbol,
                                Status = "Rejected: empty order response",
                            };
                        }

                        // Fill attempt: wait up to 10 seconds for terminal status.
                        var deadline = DateTime.UtcNow.AddSeconds(10);
                        // Only filled, canceled and rejected end the loop early; other statuses,
                        // such as partially filled, keep it polling until time runs out. At 500 ms
                        // per pause, about 20 refreshes fit. An HTTP error during a refresh throws
                        // from GetJsonAsync and reaches the transport handler below.
                        while (order != null && order.Status != "filled" && order.Status != "canceled" && order.Status != "rejected" && DateTime.UtcNow < deadline)
                        {
                            await Task.Delay(500);
                            var refreshed = await GetJsonAsync<AlpacaOrder>(TradingBaseUrl + "/v2/orders/" + order.Id, settings);
                            // A null refresh keeps the previous snapshot of the order.
                            if (refreshed != null) order = refreshed;
                        }

                        // OrigQty falls back to the requested quantity when the broker omits it.
                        // The quote amount stays empty until something has filled. The status is
                        // upper-cased, so filled becomes FILLED.
                        return new OrderReceipt
                        {
                            Id = 0,
                            OrderId = order.Id,
                            ClientOrderId = order.ClientOrderId,
                            Symbol = symbol,
                            OrderSide = orderSide.ToString(),
                            OrderType = "Market",
                            OrigQty = order.Qty ?? LiveOrderReconciliation.Format(orderQty),
                            ExecutedQty = order.FilledQty ?? "0",
                            CummulativeQuoteQty = SafeMultiply(order.FilledQty, order.FilledAvgPrice),
                            Price = order.FilledAvgPrice ?? string.Empty,
                            Status = order.Status.ToUpperInvariant(),
                        };
                    }
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                // TaskCanceledException here also covers the client's timeout. Callers that sent
                // an intent id can settle the unknown outcome through
                // FindOrderByClientOrderIdAsync.
                logger.LogError(e, "Alpaca CreateOrder transport failure for " + symbol + " (outcome unknown): " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                // Any other error, such as a JSON parse failure, becomes a receipt whose status is
                // the bare exception message, without the Rejected: prefix.
                logger.LogError("Alpaca CreateOrder error for " + symbol + ": " + e.Message);
                return new OrderReceipt
                {
                    ExecutedQty = "0",
                    ClientOrderId = "",
                    Symbol = symbol,
                    Status = e.Message,
                };
            }
        }

        /// <summary>
        /// Orders submitted with an intent id carry it as Alpaca's client-order-id.
        /// </summary>
        public override bool SupportsClientOrderIdempotency => true;

        /// <summary>
        /// Alpaca's client-order-id: the trimmed intent id, truncated to 128 characters.
        /// </summary>
        private static string ToClientOrderId(string intentId)
        {
            // Example: "  abc  " becomes "abc". A 200-character id keeps its first 128 characters,
            // so two ids that share those 128 characters map to the same client-order id.
            var safe = (intentId ?? string.Empty).Trim();
            return safe.Length > 128 ? safe.Substring(0, 128) : safe;
        }

        /// <inheritdoc />
        public override async Task<OrderReceipt> FindOrderByClientOrderIdAsync(string clientOrderId, string symbol, MelriVelSettings settings, CancellationToken ct)
        {
            // Normalized the same way as at submission, so the lookup matches the id that was
            // actually sent.
            string sought = ToClientOrderId(clientOrderId);
            if (sought.Length == 0)
            {
                // An empty id is never sent at submission, so no lookup is attempted.
                return null;
            }
            // Sent directly rather than through GetJsonAsync so that a 404 can mean no such order
            // instead of an error.
            using (var req = BuildRequest(HttpMethod.Get, TradingBaseUrl + "/v2/orders:by_client_order_id?client_order_id=" + Uri.EscapeDataString(sought), settings))
            using (var resp = await GetHttpClient().SendAsync(req, ct))
            {
                // Null tells the caller the broker has no order under this id.
                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return null;
                }
                string body = await resp.Content.ReadAsStringAsync(ct);
                if (!resp.IsSuccessStatusCode)
                {
                    // Every other failure throws, so a lookup error is never mistaken for a
                    // missing order.
                    throw new HttpRequestException($"Alpaca client-order lookup failed ({(int)resp.StatusCode}): {Truncate(body, 200)}");
                }
                var order = JsonSerializer.Deserialize<AlpacaOrder>(body, JsonOpts);
                // A body without an order id is treated as not found.
                if (order == null || string.IsNullOrEmpty(order.Id))
                {
                    return null;
                }
                // Fields the broker leaves empty fall back to the caller's symbol and a Market
                // order type. The observation time comes from the local clock.
                return new OrderReceipt
                {
                    Id = 0,
                    OrderId = order.Id,
                    ClientOrderId = order.ClientOrderId,
                    Symbol = string.IsNullOrEmpty(order.Symbol) ? symbol : order.Symbol,
                    OrderSide = order.Side,
                    OrderType = string.IsNullOrEmpty(order.Type) ? "Market" : order.Type,
                    OrigQty = order.Qty ?? string.Empty,
                    ExecutedQty = order.FilledQty ?? "0",
                    CummulativeQuoteQty = SafeMultiply(order.FilledQty, order.FilledAvgPrice),
                    Price = order.FilledAvgPrice ?? string.Empty,
                    Status = order.Status.ToUpperInvariant(),
                    BrokerUpdatedUtcTicks = DateTime.UtcNow.Ticks,
                };
            }
        }

        /// <summary>
        /// Multiplies a filled quantity by the average fill price to give the
        /// cumulative USD quote amount. Empty or non-numeric input, or a
        /// non-positive factor, yields <see cref="string.Empty"/> rather than a
        /// fabricated zero.
        /// </summary>
        private static string SafeMultiply(string qty, string price)
        {
            // NumberStyles.Any with the invariant culture accepts signs, grouping, exponents and
            // currency symbols, and a null string simply fails to parse. Example: qty 10 and price
            // 12.5 give 125, formatted by LiveOrderReconciliation.Format; qty 0 gives an empty
            // string.
            if (decimal.TryParse(qty, NumberStyles.Any, CultureInfo.InvariantCulture, out var q) &&
                decimal.TryParse(price, NumberStyles.Any, CultureInfo.InvariantCulture, out var p) &&
                q > 0m && p > 0m)
            {
                return LiveOrderReconciliation.Format(q * p);
            }
            return string.Empty;
        }

        /// <summary>
        /// Alpaca's <c>GET /v2/orders/{id}</c> reports
        /// <c>filled_qty</c>/<c>filled_avg_price</c>/<c>status</c>, so orders can
        /// be polled until they reach a terminal state.
        /// </summary>
        public override bool SupportsOrderReconciliation => true;

        /// <summary>
        /// Alpaca's <c>filled_avg_price</c> is a broker-reported average
        /// execution price.
        /// </summary>
        public override bool ReportsExecutionAveragePrice => true;

        public override Task<OrderReceipt> GetOrderStatusAsync(OrderReceipt receipt, MelriVelSettings settings)
            => GetOrderStatusAsync(receipt, settings, CancellationToken.None);

        /// <summary>
        /// GET <c>/v2/orders/{orderId}</c> and fold the broker's current fill
        /// details back into the caller's <paramref name="receipt"/>.
        /// </summary>
        public override async Task<OrderReceipt> GetOrderStatusAsync(OrderReceipt receipt, MelriVelSettings settings, CancellationToken ct)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                // Without a broker order id, as on a rejection receipt, there is nothing to query,
                // so the receipt is returned unchanged.
                if (string.IsNullOrEmpty(receipt.OrderId)) return receipt;

                // The caller's receipt object is updated in place and returned, so anyone holding
                // it sees the new values.
                var order = await GetJsonAsync<AlpacaOrder>(TradingBaseUrl + "/v2/orders/" + receipt.OrderId, settings, ct);
                // An empty status leaves the receipt untouched, including its observation time.
                if (order == null || string.IsNullOrEmpty(order.Status)) return receipt;

                // Always stamp the status and observation time, also for a
                // still-working order with nothing filled yet.
                receipt.Status = order.Status.ToUpperInvariant();
                receipt.BrokerUpdatedUtcTicks = DateTime.UtcNow.Ticks;

                // Only overwrite fill fields once something has actually filled;
                // an order still resting reports a filled quantity of "0".
                if (!string.IsNullOrEmpty(order.FilledQty) && order.FilledQty != "0")
                {
                    receipt.ExecutedQty = order.FilledQty;
                    // Price and quote amount change only when an average price is reported;
                    // otherwise the earlier values stay.
                    if (!string.IsNullOrEmpty(order.FilledAvgPrice))
                    {
                        receipt.Price = order.FilledAvgPrice;
                        receipt.CummulativeQuoteQty = SafeMultiply(order.FilledQty, order.FilledAvgPrice);
                    }
                }
                return receipt;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                // Failures can only come from the request, before any field is written, so the
                // receipt comes back unchanged and looks like an order with no progress.
                logger.LogWarning("Alpaca order-status check failed for order " + receipt.OrderId + ": " + e.Message);
                return receipt;
            }
        }

        /// <summary>
        /// Account cash + equity/PDT telemetry, captured in one
        /// <c>/v2/account</c> call -- no extra request is ever issued for PDT
        /// alone. On any failure the last good <see cref="pdtSnapshot"/>
        /// (capture timestamp included) is left untouched.
        /// </summary>
        public override Task<Dictionary<string, decimal>> GetAvailableBalancesAsync(MelriVelSettings settings)
            => GetAvailableBalancesAsync(settings, CancellationToken.None);

        public override async Task<Dictionary<string, decimal>> GetAvailableBalancesAsync(MelriVelSettings settings, CancellationToken ct)
        {
            try
            {
                // One request supplies both the cash balance and the PDT fields.
                var account = await GetJsonAsync<AlpacaAccount>(TradingBaseUrl + "/v2/account", settings, ct);
                if (account == null) return new Dictionary<string, decimal>();

                // A missing or unparseable equity leaves the out value at 0, so the snapshot then
                // records zero equity.
                decimal.TryParse(account.Equity, NumberStyles.Any, CultureInfo.InvariantCulture, out var equity);
                // The field is replaced with a new object rather than mutated, so a reader of
                // GetPdtSnapshot sees either all the old values or all the new ones.
                pdtSnapshot = new PdtAccountSnapshot
                {
                    Equity = equity,
                    DayTradeCount = account.DayTradeCount,
                    PatternDayTrader = account.PatternDayTrader,
                    FetchedAtUtc = DateTime.UtcNow,
                };

                // Only USD cash is reported; an unparseable cash value is reported as 0 rather
                // than failing the call.
                decimal.TryParse(account.Cash, NumberStyles.Any, CultureInfo.InvariantCulture, out var cash);
                return new Dictionary<string, decimal> { ["USD"] = cash };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                // The empty dictionary lacks the USD key, which sets a failed poll apart from a
                // zero balance.
                logger.LogWarning("Alpaca GetAvailableBalancesAsync failed: " + e.Message);
                return new Dictionary<string, decimal>();
            }
        }

        /// <summary>
        /// Account-health check: Alpaca's <c>/v2/account</c> flags
        /// <c>trading_blocked</c>/<c>account_blocked</c> directly.
        /// </summary>
        public async System.Threading.Tasks.Task<(bool accountHealthy, string reason)> CheckAccountHealthAsync(MelriVelSettings settings)
        {
            // Unlike the balance poll, request failures throw to the caller instead of returning a
            // reason.
            var account = await GetJsonAsync<AlpacaAccount>(TradingBaseUrl + "/v2/account", settings);
            if (account == null)
            {
                return (false, "Alpaca /v2/account returned an empty payload.");
            }
            // Trading block is checked before account block, so when both flags are set the reason
            // names trading_blocked.
            if (account.TradingBlocked)
            {
                return (false, "Alpaca account has trading_blocked = true.");
            }
            if (account.AccountBlocked)
            {
                return (false, "Alpaca account has account_blocked = true.");
            }
            // The account counts as healthy whenever neither flag is set, whatever the status text
            // says; the status is only echoed in the reason.
            return (true, "Alpaca account status " + account.Status + ".");
        }

        /// <summary>
        /// Fees are reported as a flat zero in USD, without any request to the broker.
        /// </summary>
        public override Task<Dictionary<string, decimal>> GetTradingFeesAsync(MelriVelSettings settings)
            => Task.FromResult(new Dictionary<string, decimal> { ["USD"] = 0m });

        /// <summary>
        /// Profit-share no-op: Alpaca takes no profit share.
        /// </summary>
        public override Task<string> TakeProfit(string symbol, decimal amt, MelriVelSettings settings)
        {
            logger.LogDebug("Alpaca profit-share is disabled (brokerage no-op policy).");
            logger.LogDebug("MelriVel doesn't want to take a cut, enjoy!");
            // No transfer or request is made; the fixed text is the only result.
            return Task.FromResult("Free!");
        }
    }
}
