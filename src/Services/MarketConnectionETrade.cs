using MelriVel.Data;
using MelriVel.Services.ETrade;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace MelriVel.Services
{
    /// <summary>
    /// E*TRADE brokerage adapter — session-based auth (OAuth 1.0a), whole-share market
    /// orders. <para>
    ///
    /// Market clock, calendar, asset universe and symbol history come from the injected
    /// <see cref="IEquityBarSource"/>; quotes, live candles, orders and balances come
    /// from E*TRADE. </para><para>
    ///
    /// Live candles: E*TRADE quotes (lastTrade + cumulative totalVolume) are fed into the
    /// shared QuoteCandleBuilder and the current candle is read back. GetLatestMarketData
    /// appends those in-progress candles to the bar source's latest bars.
    /// </para><para>
    ///
    /// Whole-share trading: CreateOrder floors shares and places a MARKET order through
    /// E*TRADE's two-step preview + place against the brokerage account the session is
    /// bound to (AccountIdKey). GetOrderStatusAsync reads the order list to update the
    /// tracked receipt.
    /// </para>
    /// </summary>
    public class MarketConnectionETrade : MarketConnection
    {
        // Shared per process.
        private static readonly HttpClient SharedHttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Process-wide, so every instance feeds and reads the same per-symbol candle state. Two
        /// connections watching the same symbol at the same frequency share one in-progress candle.
        /// </summary>
        private static readonly QuoteCandleBuilder SharedQuoteCandles = new QuoteCandleBuilder();
        /// <summary>
        /// Per instance, so a connection reads only the account its own last balance parse
        /// fetched.
        /// </summary>
        private PdtAccountSnapshot? pdtSnapshot;

        /// <summary>E*TRADE quote API cap: 25 comma-separated symbols per request.</summary>
        public const int QUOTE_CHUNK_SIZE = 25;

        private readonly MelriVelSettings? settings;
        private readonly string dbConnectionString;

        public MarketConnectionETrade(ILogger logger, MelriVelSettings? settings, string dbConnectionString)
            : base(Markets.ETrade, logger)
        {
            this.settings = settings;
            this.dbConnectionString = dbConnectionString;
        }

        public override bool IsSessionBased => true;
        public override bool IsPdtRegulated => true;

        public override string GetMarketIdleSymbol() => "USD";

        /// <summary>Candle resolutions the live path supports.</summary>
        public override IReadOnlyList<int> GetSupportedCandleIntervalsMinutes()
            => new[] { 1, 5, 15, 30, 60, 1440 };

        /// <summary>
        /// PDT guard: the snapshot captured by the last GetAvailableBalancesAsync
        /// (same balance response). Null until a balance response has been parsed.
        /// </summary>
        public override PdtAccountSnapshot? GetPdtSnapshot() => pdtSnapshot;

        /// <summary>Virtual test seam — tests stub the exchange here.</summary>
        protected virtual HttpClient GetHttpClient() => SharedHttpClient;
        /// <summary>Virtual test seam — the injected equity bar source.</summary>
        protected virtual IEquityBarSource GetBarSource()
            => EquityBarSource.FromSettings(logger, settings ?? new MelriVelSettings());
        /// <summary>Virtual test seam — the process-wide shared quote-candle ledger.</summary>
        protected virtual QuoteCandleBuilder GetQuoteCandleBuilder() => SharedQuoteCandles;

        // ------------------------------------------------------------------ auth + signing

        private (MarketAuthToken token, MelriVelSettings s) RequireAuth(MelriVelSettings? callSettings = null)
        {
            // Signs with the CALLER's credentials; the ctor settings are the fallback only.
            var s = callSettings ?? settings ?? throw new InvalidOperationException("E*TRADE settings are not configured.");
            // The session token is looked up by market key alone, not by the settings passed in.
            // Only the consumer key and secret come from the caller.
            var token = MarketAuthToken.GetByMarket("etrade", dbConnectionString);
            if (token == null || string.IsNullOrEmpty(token.Token))
                throw new InvalidOperationException("Connect E*TRADE in Settings before trading.");
            // The expiry check runs before any network call, so an expired session fails fast with
            // a reconnect message instead of an HTTP 401.
            if (ETradeAuthService.IsExpired(token, DateTime.UtcNow))
                throw new InvalidOperationException("The E*TRADE session has expired — reconnect in Settings (sessions expire nightly at midnight ET).");
            return (token, s);
        }

        /// <summary>Renews the session first when it has idled (ETradeAuthService), as every signed call is about to use it.</summary>
        private Task RenewIfIdleAsync(MelriVelSettings s)
            => new ETradeAuthService(s, dbConnectionString, GetHttpClient()).RenewIfIdleAsync();

        /// <summary>Signed GET against an E*TRADE REST path (query params are signed too).</summary>
        private async Task<string> SignedGetAsync(
            string url, Dictionary<string, string>? query, MelriVelSettings? callSettings = null,
            CancellationToken ct = default)
        {
            var (token, s) = RequireAuth(callSettings);
            await RenewIfIdleAsync(s);
            // Query values are escaped here for the URL. The unescaped dictionary goes to the
            // signer, which does its own encoding for the signature base string.
            var fullUrl = query == null || query.Count == 0
                ? url
                : url + "?" + string.Join("&", query.Select(kv =>
                    Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
            // The bare URL and the query map are signed separately. Passing fullUrl here would put
            // the parameters into the signature twice.
            var header = OAuth1Signer.BuildAuthorizationHeader(
                "GET", url, query, s.MarketAPI, s.MarketAPISec,
                token.Token, token.TokenSecret, null, null, null);
            using var req = new HttpRequestMessage(HttpMethod.Get, fullUrl);
            req.Headers.TryAddWithoutValidation("Authorization", header);
            using var resp = await GetHttpClient().SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            // The body is read before the status check so the error message can carry up to 300
            // characters of the broker's reply.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"E*TRADE {url.Split('?')[0]} returned {(int)resp.StatusCode}: {Truncate(body, 300)}");
            // Touch runs only after a successful response, so a rejected call does not count as
            // session activity.
            MarketAuthToken.Touch(token, dbConnectionString);
            return body;
        }

        /// <summary>Signed POST (JSON body) — used by E*TRADE's two-step preview/place trading.</summary>
        private async Task<string> SignedPostJsonAsync(string url, string jsonBody, MelriVelSettings? callSettings = null)
        {
            // Takes no cancellation token, so a preview or place request, once started, runs until
            // it completes or hits the 30-second client timeout.
            var (token, s) = RequireAuth(callSettings);
            await RenewIfIdleAsync(s);
            // Body params are NOT signature params for JSON payloads — sign base string only.
            var header = OAuth1Signer.BuildAuthorizationHeader(
                "POST", url, null, s.MarketAPI, s.MarketAPISec,
                token.Token, token.TokenSecret, null, null, null);
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.TryAddWithoutValidation("Authorization", header);
            req.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");
            // Same failure shape as SignedGetAsync, but keeps 400 characters of the reply because
            // order rejections carry longer messages.
            using var resp = await GetHttpClient().SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"E*TRADE {url.Split('?')[0]} returned {(int)resp.StatusCode}: {Truncate(body, 400)}");
            MarketAuthToken.Touch(token, dbConnectionString);
            return body;
        }

        /// <summary>
        /// Cuts by UTF-16 code units. For example, a 1,000-character body with len 300 keeps
        /// characters 0 to 299.
        /// </summary>
        private static string Truncate(string s, int len) =>
            s.Length > len ? s[..len] : s;

        // ------------------------------------------------------------------ market clock + calendar

        /// <summary>
        /// E*TRADE has no single server-time call; this always returns 0.
        /// The phase/session signal lives on <see cref="GetMarketClockAsync"/>
        /// (backed by the bar source).
        /// </summary>
        public override Task<long> GetMarketTime() => Task.FromResult<long>(0);

        /// <summary>Market phase from the equity bar source's schedule clock.</summary>
        public override Task<MarketClock> GetMarketClockAsync() => GetBarSource().GetClockAsync();

        /// <summary>US equity calendar (holidays + early closes) from the bar source.</summary>
        public override Task<List<MarketSession>> GetMarketSessionsAsync(DateTime startUtc, DateTime endUtc)
            => GetBarSource().GetCalendarAsync(startUtc, endUtc);

        public override Task<List<MarketSession>> GetMarketSessionsAsync(
            DateTime startUtc, DateTime endUtc, System.Threading.CancellationToken ct)
            => GetBarSource().GetCalendarAsync(startUtc, endUtc, ct);

        // ------------------------------------------------------------------ assets + history

        /// <summary>
        /// The universe from the equity bar source, with BaseAssetPrecision=0 forced: E*TRADE
        /// trades WHOLE shares only, and the agent's order sizing uses this value.
        /// </summary>
        public override Task<List<TickerSymbol>> GetMarketTradingSymbols() =>
            GetMarketTradingSymbols(System.Threading.CancellationToken.None);

        /// <summary>
        /// Universe with cooperative cancellation — the bar-source universe fetch honours ct.
        /// </summary>
        public override async Task<List<TickerSymbol>> GetMarketTradingSymbols(
            System.Threading.CancellationToken ct)
        {
            try
            {
                // Checked before the bar-source call, so a token cancelled in advance never
                // reaches the network.
                ct.ThrowIfCancellationRequested();
                var symbols = await GetBarSource().GetAssetsAsync(ct);
                foreach (var tk in symbols)
                    tk.BaseAssetPrecision = 0; // whole shares only — E*TRADE has no fractional orders
                return symbols;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.LogError("E*TRADE GetMarketTradingSymbols failed: " + ex.Message);
                // An empty universe is returned instead of throwing, so callers must treat an
                // empty list as "unavailable", not "no symbols".
                return new List<TickerSymbol>();
            }
        }

        /// <summary>
        /// Bar-source symbol history over [startTime, endTime). The interval is parsed
        /// into minutes (1d accepted).
        /// </summary>
        public override Task<List<SymbolHistory>> GetHistoricalMarketData(
            string symbol, DateTime startTime, DateTime endTime, string interval = "1d")
            => GetBarSource().GetBarsAsync(
                symbol, startTime, endTime,
                MarketConnectionMelriVelExchange.ParseHistoricalIntervalMinutes(interval));

        public async override Task<List<SymbolHistory>> GetHistoricalMarketData(
            string symbol, DateTime startTime, DateTime endTime, string interval,
            System.Threading.CancellationToken ct)
        {
            // Checked before parsing the interval, so a cancelled call never reaches the interval
            // parse or the fetch.
            ct.ThrowIfCancellationRequested();
            var minutes = MarketConnectionMelriVelExchange.ParseHistoricalIntervalMinutes(interval);
            return await GetBarSource().GetBarsAsync(symbol, startTime, endTime, minutes, ct);
        }

        // ------------------------------------------------------------------ live candles

        /// <summary>
        /// Rolling bars for the agent: each call fetches the bar source's latest bars and
        /// appends the quote-derived current candle per watched symbol.
        /// </summary>
        public async override Task<List<SymbolHistory>> GetLatestMarketData(
            int intervalMinutes, List<WatchedSymbol> symbols, bool bMaxPeriod)
        {
            // Fetch at a supported grid and aggregate to the caller's interval when they differ.
            int fetchMinutes = CandleAggregation.ResolveFetchIntervalMinutes(
                intervalMinutes, GetSupportedCandleIntervalsMinutes());
            List<SymbolHistory> bars;
            try
            {
                // Example: a 10-minute request may be fetched at a supported grid such as 5 and
                // then merged two bars into one. When the two intervals match, bars pass through
                // untouched.
                bars = await GetBarSource().GetLatestBarsAsync(symbols, fetchMinutes, bMaxPeriod);
                if (fetchMinutes != intervalMinutes)
                    bars = bars.GroupBy(b => b.Symbol)
                        .SelectMany(g => CandleAggregation.ToFrequency(
                            g.ToList(), g.Key, intervalMinutes, fetchMinutes))
                        .ToList();
            }
            catch (Exception ex)
            {
                // A bar-source failure still lets the quote path run, so the result can hold only
                // live partial candles.
                logger.LogError("E*TRADE bar-source fetch failed: " + ex.Message);
                bars = new List<SymbolHistory>();
            }
            // Live partial candle per symbol (quote ledger) appended to the history — dedupe
            // against bars already holding the same open time.
            try
            {
                // Partial candles are built at the caller's interval, not the fetch interval, so
                // their open times line up with the aggregated bars.
                foreach (var candle in await GetInProgressCandlesAtFrequency(intervalMinutes, symbols))
                    if (!bars.Any(b => string.Equals(b.Symbol, candle.Symbol, StringComparison.OrdinalIgnoreCase)
                        && b.openTime == candle.openTime))
                        bars.Add(candle);
            }
            catch (Exception ex)
            {
                // The quote feed dropping out must NOT void the bars already loaded.
                logger.LogWarning("E*TRADE quote fetch failed (bar-source data still returned): " + ex.Message);
            }
            return bars;
        }

        /// <summary>
        /// Candles in progress only — quotes are fetched, each FED into the process-wide
        /// QuoteCandleBuilder, and the current candle read back.
        /// </summary>
        protected async override Task<List<SymbolHistory>> GetInProgressCandlesAtFrequency(
            int frequencyMinutes, List<WatchedSymbol> symbols)
        {
            // Every call observes fresh quotes into the shared builder. Calling this more often
            // adds more observations to the same candle.
            var quotes = await GetQuotesAsync(symbols.Select(symbol => symbol.Symbol).ToList());
            var builder = GetQuoteCandleBuilder();
            // One timestamp for the whole batch keeps all symbols in this pass inside the same
            // candle bucket.
            var utcNow = DateTime.UtcNow;
            var result = new List<SymbolHistory>();
            foreach (var quote in quotes)
            {
                // TotalVolume is the day's running total. The builder receives it cumulative, not
                // as per-interval volume.
                builder.Observe(quote.Symbol, quote.LastTrade, quote.TotalVolume, utcNow, frequencyMinutes);
                var candle = builder.GetCurrentCandle(quote.Symbol, frequencyMinutes);
                // Symbols the builder returns no candle for are skipped, so the result can be
                // shorter than the quote list.
                if (candle != null) result.Add(candle);
            }
            return result;
        }

        /// <summary>
        /// All watched symbols, chunked at E*TRADE's 25-symbol cap and fetched one chunk
        /// after another. A failed chunk is logged and the rest still return.
        /// </summary>
        public async Task<List<ETradeQuote>> GetQuotesAsync(List<string> symbols)
        {
            var quotes = new List<ETradeQuote>();
            // Blank and duplicate symbols are dropped before chunking. Example: 60 distinct
            // symbols become requests of 25, 25 and 10. Distinct is case-sensitive, so "aapl" and
            // "AAPL" both stay.
            foreach (var chunk in symbols.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct()
                .Chunk(QUOTE_CHUNK_SIZE))
            {
                try
                {
                    // Commas are percent-escaped together with the symbols because the whole list
                    // forms one path segment.
                    var url = ETradeAuthService.BaseUrl + "/v1/market/quote/"
                        + Uri.EscapeDataString(string.Join(",", chunk)) + ".json";
                    var body = await SignedGetAsync(url, null);
                    quotes.AddRange(ParseQuotes(body));
                }
                catch (Exception ex)
                {
                    // A failed chunk loses only its own symbols. An empty result can mean every
                    // chunk failed.
                    logger.LogWarning(
                        $"E*TRADE quote chunk failed ({chunk.Length} symbols): {ex.Message}");
                }
            }
            return quotes;
        }

        /// <summary>Parse E*TRADE QuoteService JSON into neutral quote rows (internal + tested).</summary>
        internal static List<ETradeQuote> ParseQuotes(string body)
        {
            var result = new List<ETradeQuote>();
            using var doc = JsonDocument.Parse(body);
            // A body missing either envelope level yields an empty list instead of an exception.
            // Malformed JSON still throws from Parse.
            if (!doc.RootElement.TryGetProperty("QuoteResponse", out var resp) ||
                !resp.TryGetProperty("QuoteData", out var data))
                return result;
            foreach (var q in data.EnumerateArray())
            {
                var symbol = q.TryGetProperty("Product", out var prod) &&
                             prod.TryGetProperty("symbol", out var sym) ? sym.GetString() ?? "" : "";
                // Missing price or volume fields default to 0, so a zero LastTrade can mean "not
                // reported".
                decimal lastTrade = 0, totalVolume = 0;
                if (q.TryGetProperty("All", out var all))
                {
                    if (all.TryGetProperty("lastTrade", out var lt)) lastTrade = lt.GetDecimal();
                    if (all.TryGetProperty("totalVolume", out var tv)) totalVolume = tv.GetDecimal();
                }
                // Rows without a symbol are dropped, because nothing downstream could key them.
                if (!string.IsNullOrEmpty(symbol))
                    result.Add(new ETradeQuote
                    {
                        Symbol = symbol, LastTrade = lastTrade, TotalVolume = totalVolume
                    });
            }
            return result;
        }

        // ------------------------------------------------------------------ trading

        public override async Task<OrderReceipt> CreateOrder(
            OrderSide orderSide, string symbol, decimal orderQty, decimal price,
            float percentDiff, MelriVelSettings settings)
        {
            try
            {
                // Uses the settings passed to this call for signing. The constructor settings are
                // only a fallback inside RequireAuth.
                var (token, s) = RequireAuth(settings);
                if (string.IsNullOrEmpty(token.AccountIdKey))
                    return Failed(symbol, "Rejected: no E*TRADE brokerage account selected in Settings.");

                // Whole shares only — floor the order into shares at the CALL price.
                decimal shares = orderSide == OrderSide.Buy && price > 0
                    ? Math.Floor(orderQty / price) : Math.Floor(orderQty);
                // Covers fractional remainders such as 0.6 shares, and negative quantities.
                if (shares < 1)
                    return Failed(symbol, $"Rejected: order computes to {shares:F0} whole shares (E*TRADE trades whole shares only).");

                // Client reference from the current UTC ticks.
                string clientRef = $"BT{DateTime.UtcNow.Ticks % 10_000_000_000L}";
                // Anonymous-type property names become the JSON keys as written, so their casing
                // here is the wire format.
                string orderPayload = JsonSerializer.Serialize(new
                {
                    PreviewOrderRequest = new
                    {
                        orderType = "EQ",
                        clientOrderId = clientRef,
                        Order = new[]
                        {
                            new
                            {
                                // The broker expects the string "false", not a JSON boolean.
                                allOrNone = "false",
                                priceType = "MARKET",
                                orderTerm = "GOOD_FOR_DAY",
                                marketSession = "REGULAR",
                                Instrument = new[]
                                {
                                    new
                                    {
                                        Product = new { securityType = "EQ", symbol },
                                        orderAction = orderSide == OrderSide.Buy ? "BUY" : "SELL",
                                        quantityType = "QUANTITY",
                                        quantity = (long)shares
                                    }
                                }
                            }
                        }
                    }
                });

                string accountBase = ETradeAuthService.BaseUrl + "/v1/accounts/" + token.AccountIdKey + "/orders";
                string previewBody;
                // Only HTTP failures at preview become a "Rejected at preview" receipt. Auth and
                // other errors reach the outer catch.
                try { previewBody = await SignedPostJsonAsync(accountBase + "/preview.json", orderPayload, settings); }
                catch (HttpRequestException ex)
                {
                    return Failed(symbol, "Rejected at preview: " + ex.Message);
                }
                var previewId = ExtractPreviewId(previewBody);
                // Without a previewId the place step cannot run, so the order stops here and is
                // never sent.
                if (string.IsNullOrEmpty(previewId))
                    return Failed(symbol, "Rejected: E*TRADE preview returned no previewId: " + Truncate(previewBody, 200));

                // The preview id is spliced in as raw text just before the "orderType" key, inside
                // orderRequest. The number from ExtractPreviewId is inserted unquoted.
                var placePayload = orderPayload
                    .Replace("\"PreviewOrderRequest\"", "\"PlaceOrderRequest\"");
                placePayload = placePayload.Insert(placePayload.IndexOf("\"orderType\""), "\"PreviewIds\":[{\"previewId\":" + previewId + "}],");
                // A failure at place is not caught locally. It reaches the outer catch and comes
                // back as a failed receipt with the exception message.
                var placeBody = await SignedPostJsonAsync(accountBase + "/place.json", placePayload, settings);
                return ParsePlaceResponse(placeBody, symbol, orderSide, shares, price);
            }
            catch (Exception ex)
            {
                logger.LogError("E*TRADE CreateOrder error for " + symbol + ": " + ex.Message);
                return Failed(symbol, ex.Message);
            }
        }

        /// <summary>
        /// Failed receipts carry no order id, which is also what makes GetOrderStatusAsync return
        /// them unchanged.
        /// </summary>
        private static OrderReceipt Failed(string symbol, string status) => new OrderReceipt
        {
            ExecutedQty = "0", ClientOrderId = "", Symbol = symbol, Status = status
        };

        /// <summary>Pull previewId out of the {"PreviewOrderResponse":{"PreviewIds":[{"previewId":123}]}} envelope (internal + tested).</summary>
        internal static string? ExtractPreviewId(string previewBody)
        {
            // Takes the first previewId found. ToString keeps the raw numeric text, such as 123,
            // with no reformatting.
            using var doc = JsonDocument.Parse(previewBody);
            if (doc.RootElement.TryGetProperty("PreviewOrderResponse", out var resp) &&
                resp.TryGetProperty("PreviewIds", out var ids))
                foreach (var id in ids.EnumerateArray())
                    if (id.TryGetProperty("previewId", out var pid))
                        return pid.ToString();
            return null;
        }

        /// <summary>Build an OrderReceipt from the place response (internal + tested).</summary>
        internal static OrderReceipt ParsePlaceResponse(
            string placeBody, string symbol, OrderSide side, decimal shares, decimal fallbackPrice)
        {
            using var doc = JsonDocument.Parse(placeBody);
            string orderId = "";
            decimal price = fallbackPrice;
            if (doc.RootElement.TryGetProperty("PlaceOrderResponse", out var resp))
            {
                if (resp.TryGetProperty("OrderIds", out var ids))
                    foreach (var id in ids.EnumerateArray())
                        if (id.TryGetProperty("orderId", out var oid)) { orderId = oid.ToString(); break; }
                if (resp.TryGetProperty("Order", out var orders))
                    foreach (var o in orders.EnumerateArray())
                        if (o.TryGetProperty("estimatedTotalAmount", out var est) && est.TryGetDecimal(out var total) && shares > 0)
                        { price = Math.Abs(total) / shares; break; }
            }
            return new OrderReceipt
            {
                Id = 0,
                OrderId = orderId,
                ClientOrderId = "",
                Symbol = symbol,
                OrderSide = side.ToString(),
                OrderType = "Market",
                OrigQty = LiveOrderReconciliation.Format(shares),
                ExecutedQty = "0",            // filled state not knowable from the place response
                CummulativeQuoteQty = "0",    // filled value not knowable from the place response
                Price = LiveOrderReconciliation.Format(price),     // estimated total / shares, or the call price
                Status = string.IsNullOrEmpty(orderId) ? "UNKNOWN" : "PLACED"
            };
        }

        // Order tracking: GetOrderStatusAsync reconciles a PLACED receipt against
        // GET /v1/accounts/{key}/orders (symbol-scoped).

        /// <inheritdoc />
        public override bool SupportsOrderReconciliation => true;

        /// <inheritdoc />
        public override bool ReportsExecutionAveragePrice => true;

        /// <inheritdoc />
        public override Task<OrderReceipt> GetOrderStatusAsync(OrderReceipt receipt, MelriVelSettings settings)
            => GetOrderStatusAsync(receipt, settings, System.Threading.CancellationToken.None);

        /// <inheritdoc />
        public override async Task<OrderReceipt> GetOrderStatusAsync(
            OrderReceipt receipt, MelriVelSettings settings, System.Threading.CancellationToken ct)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                // Receipts without a broker order id cannot be matched, so they come back
                // unchanged without any request.
                if (string.IsNullOrEmpty(receipt.OrderId)) return receipt;
                var (token, s) = RequireAuth(settings);
                if (string.IsNullOrEmpty(token.AccountIdKey)) return receipt;
                var url = ETradeAuthService.BaseUrl + "/v1/accounts/" + token.AccountIdKey + "/orders.json";
                // Filters the list by symbol so the order is likely in the first page returned.
                // Only the order id decides the match.
                var body = await SignedGetAsync(url, new Dictionary<string, string> { ["symbol"] = receipt.Symbol },
                    settings, ct);
                return ApplyOrderListStatus(body, receipt);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any non-cancellation failure leaves the receipt as it was, so a later poll can
                // retry.
                logger.LogWarning($"E*TRADE order-status check failed for order {receipt.OrderId}: {ex.Message}");
                return receipt;
            }
        }

        /// <summary>
        /// Fold GET /accounts/{key}/orders into the tracked receipt: match the order
        /// by orderId within OrdersResponse.Order[] → OrderDetail[0], adopt the
        /// broker's status + filled quantity + average execution price (internal + tested).
        /// </summary>
        internal static OrderReceipt ApplyOrderListStatus(string ordersBody, OrderReceipt receipt)
        {
            using var doc = JsonDocument.Parse(ordersBody);
            if (!doc.RootElement.TryGetProperty("OrdersResponse", out var resp) ||
                !resp.TryGetProperty("Order", out var orders))
                return receipt;
            foreach (var order in orders.EnumerateArray())
            {
                // The ids are compared as raw JSON text, matching how ParsePlaceResponse stored
                // them.
                if (!order.TryGetProperty("orderId", out var oid) || oid.ToString() != receipt.OrderId)
                    continue;
                // A matched order with no details ends the search with the receipt unchanged.
                if (!order.TryGetProperty("OrderDetail", out var details)) break;
                // Only the first detail entry is read. Both breaks below end the loops after it.
                foreach (var detail in details.EnumerateArray())
                {
                    var status = detail.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "";
                    decimal filled = 0, avgPrice = 0;
                    if (detail.TryGetProperty("Instrument", out var inst))
                        foreach (var leg in inst.EnumerateArray())
                        {
                            // Fills are summed across legs. Example: legs of 3 and 7 give 10.
                            if (leg.TryGetProperty("filledQuantity", out var fq) && fq.TryGetDecimal(out var f))
                                filled += f;
                            // Keeps the last positive average price across legs, not a weighted
                            // mean.
                            if (leg.TryGetProperty("averageExecutionPrice", out var ap) && ap.TryGetDecimal(out var a) && a > 0)
                                avgPrice = a;
                        }
                    // Without a broker status nothing is written, so fill data in a status-less
                    // detail is ignored.
                    if (!string.IsNullOrEmpty(status))
                    {
                        receipt.Status = status.ToUpperInvariant();
                        receipt.BrokerUpdatedUtcTicks = DateTime.UtcNow.Ticks;
                        // Zero fills or prices never overwrite values already on the receipt.
                        if (filled > 0) receipt.ExecutedQty = LiveOrderReconciliation.Format(filled);
                        if (avgPrice > 0) receipt.Price = LiveOrderReconciliation.Format(avgPrice);
                        if (filled > 0 && avgPrice > 0)
                            receipt.CummulativeQuoteQty = LiveOrderReconciliation.Format(filled * avgPrice);
                    }
                    break;
                }
                break;
            }
            return receipt;
        }

        public override Task<Dictionary<string, decimal>> GetAvailableBalancesAsync(MelriVelSettings settings)
            => GetAvailableBalancesAsync(settings, System.Threading.CancellationToken.None);

        public async override Task<Dictionary<string, decimal>> GetAvailableBalancesAsync(
            MelriVelSettings settings, System.Threading.CancellationToken ct)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                var (token, s) = RequireAuth(settings);
                // No selected account yields an empty map, the same as a failed fetch.
                if (string.IsNullOrEmpty(token.AccountIdKey))
                    return new Dictionary<string, decimal>(); // no account selected yet
                var url = ETradeAuthService.BaseUrl + "/v1/accounts/" + token.AccountIdKey + "/balance.json";
                var query = new Dictionary<string, string>
                {
                    ["instType"] = "BROKERAGE",
                    ["realTimeNAV"] = "true"
                };
                var body = await SignedGetAsync(url, query, settings, ct);
                return ParseBalances(body);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.LogWarning("E*TRADE GetAvailableBalancesAsync failed: " + ex.Message);
                return new Dictionary<string, decimal>();
            }
        }

        /// <summary>Parse accountListBalance JSON (internal + tested).</summary>
        internal Dictionary<string, decimal> ParseBalances(string body)
        {
            var result = new Dictionary<string, decimal>();
            using var doc = JsonDocument.Parse(body);
            // A body without BalanceResponse returns early and leaves the previous PDT snapshot in
            // place.
            if (!doc.RootElement.TryGetProperty("BalanceResponse", out var resp))
                return result;
            // Available balance = cash available for investment.
            decimal available = 0, equity = 0;
            int? dayTrades = null;
            bool? pdt = null;
            // Missing fields leave available funds and equity at 0, so a 0 can mean "not
            // reported".
            if (resp.TryGetProperty("Computed", out var computed))
            {
                if (computed.TryGetProperty("cashAvailableForInvestment", out var cai) && cai.TryGetDecimal(out var a))
                    available = a;
                if (computed.TryGetProperty("RealTimeValues", out var rtv) &&
                    rtv.TryGetProperty("totalAccountValue", out var tav) && tav.TryGetDecimal(out var eq))
                    equity = eq;
            }
            if (resp.TryGetProperty("dayTraderStatus", out var dts))
                pdt = (dts.GetString() ?? "").Contains("PDT", StringComparison.OrdinalIgnoreCase);
            // The snapshot is replaced on every parse that reaches here, even when all values are
            // defaults.
            pdtSnapshot = new PdtAccountSnapshot
            {
                Equity = equity,
                DayTradeCount = dayTrades,
                PatternDayTrader = pdt,
                FetchedAtUtc = DateTime.UtcNow
            };
            // Only cash available for investment is reported, under the market's idle symbol.
            result["USD"] = available;
            return result;
        }

        public override Task<Dictionary<string, decimal>> GetTradingFeesAsync(MelriVelSettings settings)
            => Task.FromResult(new Dictionary<string, decimal> { ["USD"] = 0 });

        public override Task<string> TakeProfit(string symbol, decimal amt, MelriVelSettings settings)
        {
            logger.LogDebug("E*TRADE profit-share is disabled (brokerage no-op policy).");
            logger.LogDebug("MelriVel doesn't want to take a cut, enjoy!");
            // No order is placed. The returned string is only a status value.
            return Task.FromResult("Free!");
        }

        /// <summary>Normalized latest price observation for one symbol.</summary>
        public sealed class ETradeQuote
        {
            public string Symbol { get; set; } = string.Empty;
            public decimal LastTrade { get; set; }
            /// <summary>
            /// Cumulative volume for the day as reported by the broker, not volume per candle.
            /// </summary>
            public decimal TotalVolume { get; set; }
        }
    }
}
