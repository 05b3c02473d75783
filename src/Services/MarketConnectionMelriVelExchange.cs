/*
 * Implements a venue connection over a JSON spot REST API. Every call goes through SendAsync,
 * which builds the URL from BaseUrl, optionally signs the parameter string with HMAC-SHA256, and
 * turns a non-success status into an HttpRequestException carrying that status; Dec and Str then
 * read numbers and text from the parsed JsonDocument. Server time, tradable symbols and candles
 * are fetched unsigned, while orders, order status, balances and fees are signed with the keys in
 * MelriVelSettings. Subclasses supply the venue name, idle symbol and quote-asset filter, and may
 * override the default host and secret normalization.
 */
using MelriVel.Data;
using MelriVel.Data.Binance;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MelriVel.Services
{
    /// <summary>
    /// Base of the crypto venue connections. Speaks the Binance-style spot REST API: server time,
    /// exchange info, klines, ticker prices, and signed (X-MBX-APIKEY + HMAC-SHA256 signature) orders
    /// and account balances, with the keys from MelriVelSettings. Subclasses set the venue name,
    /// the idle symbol and the quote assets kept.
    /// </summary>
    public abstract class MarketConnectionMelriVelExchange : MarketConnection
    {
        public const string EXCHANGE_BASE_URL = "https://api.binance.us";
        /// <summary>Binance's per-request kline cap.</summary>
        public const int MAX_KLINES_PER_REQUEST = 1000;

        /// <summary>
        /// One client is shared by every instance and subclass for the life of the process. A
        /// request that exceeds 30 seconds throws a cancellation exception with no status code
        /// rather than returning.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Prefixes every log line and exception message written here.
        /// </summary>
        protected abstract string ExchangeNameId { get; }
        protected abstract string IdleSymbol { get; }
        /// <summary>Quote assets whose markets are kept in the symbol list.</summary>
        protected abstract string[] QuoteAssetFilters { get; }

        protected MarketConnectionMelriVelExchange(Markets market, ILogger logger) : base(market, logger)
        {
        }

        /// <summary>The venue's own REST host; only Binance.US serves this API at a known host (EXCHANGE_BASE_URL).</summary>
        protected virtual string? DefaultBaseUrl => null;

        /// <summary>The REST base URL: MELRIVEL_EXCHANGE_URL, else the venue's default. A venue without
        /// one refuses to send its keys anywhere.</summary>
        protected string BaseUrl => Environment.GetEnvironmentVariable("MELRIVEL_EXCHANGE_URL") ?? DefaultBaseUrl
            ?? throw new InvalidOperationException($"{ExchangeNameId}: set MELRIVEL_EXCHANGE_URL to the venue's API host.");

        /// <summary>The API secret as used for signing.</summary>
        protected virtual string NormalizeApiSecret(string secret) => (secret ?? string.Empty).Trim();

        /// <summary>Minutes of an interval token: "15m", "1440m", "2h", "1d" or "1w".</summary>
        public static int ParseHistoricalIntervalMinutes(string interval)
        {
            // Input is trimmed and null becomes empty. The pattern then accepts only digits
            // followed by a single unit letter, so "15 m", "1M" and "" all fail.
            var m = Regex.Match(interval?.Trim() ?? string.Empty, "^([0-9]+)([mhdw])$");
            // TryParse rejects digit runs beyond int range, and n <= 0 rejects "0m".
            if (!m.Success || !int.TryParse(m.Groups[1].Value, out int n) || n <= 0)
                throw new ArgumentException($"Unsupported candle interval '{interval}'.", nameof(interval));
            // The unit scales the count, e.g. "2h" gives 2 × 60 = 120 and "1w" gives 10080. The
            // default arm is reached only by "w", because the pattern admits no other letter.
            return n * m.Groups[2].Value switch { "m" => 1, "h" => 60, "d" => 1440, _ => 10080 };
        }

        // ----- HTTP -----------------------------------------------------------

        /// <summary>
        /// Sends one request and returns the body. Signed calls add timestamp and signature to the
        /// parameters (form body for POST) and the API key header. A venue error throws
        /// HttpRequestException carrying the status code.
        /// </summary>
        private async Task<string> SendAsync(HttpMethod method, string path, string query, MelriVelSettings? signWith = null)
        {
            if (signWith != null)
            {
                // The timestamp is appended before signing, so it is covered by the signature. Any
                // change to query after this point would make the signature no longer match what
                // the venue receives.
                query = (query.Length > 0 ? query + "&" : "") + "timestamp=" + HttpUtilities.ToUnixTimeMilliSeconds(DateTime.UtcNow);
                // The key is the secret after NormalizeApiSecret (trimmed by default), and a null
                // secret signs with an empty key. The signed text is the exact parameter string,
                // including its order.
                byte[] sig = HMACSHA256.HashData(Encoding.UTF8.GetBytes(NormalizeApiSecret(signWith.MarketAPISec ?? "")), Encoding.UTF8.GetBytes(query));
                // The 32-byte digest becomes 64 lowercase hex characters. It is appended after
                // hashing, so it is not part of the signed text.
                query += "&signature=" + Convert.ToHexStringLower(sig);
            }
            // POST sends the same string as a form body, and other methods put it in the URL, so
            // in both cases the venue reads exactly the signed bytes.
            bool form = method == HttpMethod.Post;
            using var req = new HttpRequestMessage(method, BaseUrl + path + (!form && query.Length > 0 ? "?" + query : ""));
            if (form) req.Content = new StringContent(query, Encoding.UTF8, "application/x-www-form-urlencoded");
            if (signWith != null) req.Headers.TryAddWithoutValidation("X-MBX-APIKEY", signWith.MarketAPI ?? "");
            using var resp = await SharedHttpClient.SendAsync(req);
            string body = await resp.Content.ReadAsStringAsync();
            // The body is read before the status check so that the venue's error text, cut to 300
            // characters, can go into the message. The status code lets callers tell a venue
            // refusal from a transport failure.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"{ExchangeNameId} {path} returned {(int)resp.StatusCode}: {(body.Length > 300 ? body[..300] : body)}", null, resp.StatusCode);
            return body;
        }

        /// <summary>
        /// Quoted numbers are parsed with the invariant culture and Float styles, which allow an
        /// exponent such as "1e-5". Bare JSON numbers go through GetDecimal. Either path throws on
        /// unparsable input.
        /// </summary>
        private static decimal Dec(JsonElement e) => e.ValueKind == JsonValueKind.String
            ? decimal.Parse(e.GetString()!, NumberStyles.Float, CultureInfo.InvariantCulture)
            : e.GetDecimal();

        /// <summary>
        /// A missing property gives "" and a string gives its value. Any other kind gives its raw
        /// JSON text, so a numeric orderId 123 becomes "123".
        /// </summary>
        private static string Str(JsonElement o, string name) =>
            o.TryGetProperty(name, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText()) : "";

        // ----- Market data ------------------------------------------------------

        public override async Task<long> GetMarketTime()
        {
            // Case-insensitive matching maps the JSON serverTime field onto ServerTime.
            var time = JsonSerializer.Deserialize<MarketTime>(await SendAsync(HttpMethod.Get, "/api/v3/time", ""),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return time?.ServerTime ?? 0;
        }

        public override string GetMarketIdleSymbol() => IdleSymbol;

        public override async Task<List<TickerSymbol>> GetMarketTradingSymbols()
        {
            using var doc = JsonDocument.Parse(await SendAsync(HttpMethod.Get, "/api/v3/exchangeInfo", ""));
            var result = new List<TickerSymbol>();
            foreach (var s in doc.RootElement.GetProperty("symbols").EnumerateArray())
            {
                string quote = Str(s, "quoteAsset");
                // Only symbols whose status is TRADING and whose quote asset is in
                // QuoteAssetFilters (compared case-insensitively) are kept.
                if (Str(s, "status") != "TRADING" || !QuoteAssetFilters.Contains(quote, StringComparer.OrdinalIgnoreCase))
                    continue;
                // Missing precisions default to 8. IcebergAllowed is 1 only when the JSON value is
                // literally true.
                result.Add(new TickerSymbol
                {
                    Symbol = Str(s, "symbol"),
                    Status = "TRADING",
                    BaseAsset = Str(s, "baseAsset"),
                    QuoteAsset = quote,
                    BaseAssetPrecision = s.TryGetProperty("baseAssetPrecision", out var bp) ? bp.GetInt32() : 8,
                    QuotePrecision = s.TryGetProperty("quotePrecision", out var qp) ? qp.GetInt32() : 8,
                    IcebergAllowed = s.TryGetProperty("icebergAllowed", out var ib) && ib.ValueKind == JsonValueKind.True ? 1 : 0,
                });
            }
            return result;
        }

        /// <summary>Klines opening in [startTime, endTime), paged by the venue cap. Times are Unix ms.</summary>
        public override async Task<List<SymbolHistory>> GetHistoricalMarketData(string symbol, DateTime startTime, DateTime endTime, string interval = "1d")
        {
            // An unsupported interval throws here, before any request is sent.
            int minutes = ParseHistoricalIntervalMinutes(interval);
            long intervalMs = minutes * 60000L;
            long cursor = long.Parse(HttpUtilities.ToUnixTimeMilliSeconds(startTime));
            long endMs = long.Parse(HttpUtilities.ToUnixTimeMilliSeconds(endTime));
            var result = new List<SymbolHistory>();
            while (cursor < endMs)
            {
                // endTime is endMs - 1, so a candle opening exactly at endTime is excluded, which
                // keeps the range half-open.
                string query = $"symbol={Uri.EscapeDataString(symbol)}&interval={FormatIntervalToken(minutes)}" +
                               $"&startTime={cursor}&endTime={endMs - 1}&limit={MAX_KLINES_PER_REQUEST}";
                using var doc = JsonDocument.Parse(await SendAsync(HttpMethod.Get, "/api/v3/klines", query));
                int rows = 0;
                foreach (var k in doc.RootElement.EnumerateArray())
                {
                    rows++;
                    long open = k[0].GetInt64();
                    // Array positions used: 0 open time, 1–4 open/high/low/close, 5 base volume, 7
                    // quote volume, 8 trade count. The close time is derived as open plus the
                    // interval rather than read from the row.
                    decimal volume = Dec(k[5]), quoteVolume = Dec(k[7]);
                    result.Add(new SymbolHistory
                    {
                        Symbol = symbol,
                        openTime = open,
                        closeTime = open + intervalMs,
                        openPrice = Dec(k[1]),
                        highPrice = Dec(k[2]),
                        lowPrice = Dec(k[3]),
                        lastPrice = Dec(k[4]),
                        volume = volume,
                        quoteVolume = quoteVolume,
                        weightedAvgPrice = volume > 0 ? quoteVolume / volume : Dec(k[4]),
                        count = k[8].GetInt64(),
                    });
                    // The cursor moves one interval past the last open time seen. For "1d" with a
                    // last open of T, the next page starts at T + 86,400,000.
                    cursor = open + intervalMs;
                }
                // A short page, including an empty one, means the range is exhausted. Only a full
                // page of 1000 rows loops again.
                if (rows < MAX_KLINES_PER_REQUEST) break;
            }
            return result;
        }

        /// <summary>The latest candles per symbol, times in ticks (the live convention).</summary>
        public override async Task<List<SymbolHistory>> GetLatestMarketData(int intervalMinutes, List<WatchedSymbol> symbols, bool bMaxPeriod)
        {
            int fetchMinutes = CandleAggregation.ResolveFetchIntervalMinutes(intervalMinutes, GetSupportedCandleIntervalsMinutes());
            var endUtc = DateTime.UtcNow;
            // The window is measured in the requested interval, not the fetch interval; for
            // example, 15 minutes × the candle count, reaching back from now.
            var startUtc = endUtc.AddMinutes(-(double)intervalMinutes * (bMaxPeriod ? LIVE_WINDOW_CANDLES : LIVE_TAIL_CANDLES));
            var all = new List<SymbolHistory>();
            foreach (var symbol in symbols)
            {
                try
                {
                    // Each symbol is fetched separately. A failure is logged and skipped, so the
                    // result may hold only some of the symbols.
                    all.AddRange(await GetLatestCandlesInTicks(symbol.Symbol, startUtc, endUtc, intervalMinutes, fetchMinutes));
                }
                catch (Exception e)
                {
                    logger.LogError($"{ExchangeNameId} GetLatestMarketData failed for {symbol.Symbol}: {e.Message}");
                }
            }
            return all;
        }

        // ----- Orders and account ------------------------------------------------

        /// <summary>
        /// Places a market order for orderQty base units, cut toward zero to the pair's base precision. A venue
        /// refusal gives a "Rejected:" receipt; a transport failure is rethrown, because the outcome is unknown.
        /// </summary>
        public override async Task<OrderReceipt> CreateOrder(OrderSide orderSide, string symbol, decimal orderQty, decimal price, float percentDiff, MelriVelSettings settings)
        {
            try
            {
                // Exchange info is fetched again for every order. An unlisted symbol falls back to
                // 8 decimals.
                int decimals = (await GetMarketTradingSymbols()).FirstOrDefault(s => s.Symbol == symbol)?.BaseAssetPrecision ?? 8;
                // Rounding toward zero never exceeds the requested size. For example, 0.123456789
                // at 8 decimals becomes 0.12345678.
                orderQty = Math.Round(orderQty, decimals, MidpointRounding.ToZero);
                string query = $"symbol={Uri.EscapeDataString(symbol)}&side={(orderSide == OrderSide.Buy ? "BUY" : "SELL")}" +
                               $"&type=MARKET&quantity={orderQty.ToString(CultureInfo.InvariantCulture)}";
                using var doc = JsonDocument.Parse(await SendAsync(HttpMethod.Post, "/api/v3/order", query, settings));
                return ApplyOrder(doc.RootElement, new OrderReceipt { Symbol = symbol, OrderSide = orderSide.ToString(), OrderType = "Market" });
            }
            catch (HttpRequestException e) when (e.StatusCode != null)
            {
                logger.LogError($"{ExchangeNameId} order rejected: {e.Message}");
                // Only failures with a status code reach this handler; others propagate because
                // the order may have been placed. The receipt has no OrderId, so
                // GetOrderStatusAsync returns it untouched.
                return new OrderReceipt { ExecutedQty = "0", ClientOrderId = "", Symbol = symbol, Status = "Rejected: " + e.Message };
            }
        }

        /// <summary>Folds a venue order object into the receipt; the price is the average fill price.</summary>
        private static OrderReceipt ApplyOrder(JsonElement o, OrderReceipt receipt)
        {
            receipt.OrderId = Str(o, "orderId");
            receipt.ClientOrderId = Str(o, "clientOrderId");
            receipt.OrigQty = Str(o, "origQty");
            receipt.ExecutedQty = Str(o, "executedQty");
            receipt.CummulativeQuoteQty = Str(o, "cummulativeQuoteQty");
            decimal executed = LiveOrderReconciliation.ParseInvariant(receipt.ExecutedQty);
            // The average fill price is cumulative quote divided by executed quantity, e.g. 300 /
            // 2 = 150. With no fill, the order's own price field is used instead.
            receipt.Price = executed > 0
                ? LiveOrderReconciliation.Format(LiveOrderReconciliation.ParseInvariant(receipt.CummulativeQuoteQty) / executed)
                : Str(o, "price");
            receipt.Status = Str(o, "status").ToUpperInvariant();
            // This stamps the local time at which the reading was taken, not a venue timestamp.
            receipt.BrokerUpdatedUtcTicks = DateTime.UtcNow.Ticks;
            return receipt;
        }

        public override bool SupportsOrderReconciliation => true;

        /// <summary>Reads the order back (signed GET /api/v3/order); on failure the receipt is returned unchanged.</summary>
        public override async Task<OrderReceipt> GetOrderStatusAsync(OrderReceipt receipt, MelriVelSettings settings)
        {
            // A receipt without a venue order id, such as a rejected one, causes no request.
            if (string.IsNullOrEmpty(receipt.OrderId)) return receipt;
            try
            {
                string query = $"symbol={Uri.EscapeDataString(receipt.Symbol)}&orderId={Uri.EscapeDataString(receipt.OrderId)}";
                using var doc = JsonDocument.Parse(await SendAsync(HttpMethod.Get, "/api/v3/order", query, settings));
                // ApplyOrder overwrites the fields of the same receipt object that was passed in.
                return ApplyOrder(doc.RootElement, receipt);
            }
            catch (Exception e)
            {
                // Every failure is swallowed here, so the caller receives the earlier state and
                // only the log shows the failure.
                logger.LogWarning($"{ExchangeNameId} order-status check failed for order {receipt.OrderId}: {e.Message}");
                return receipt;
            }
        }

        /// <summary>Free balance per asset (signed GET /api/v3/account); empty on failure.</summary>
        public override async Task<Dictionary<string, decimal>> GetAvailableBalancesAsync(MelriVelSettings settings)
        {
            try
            {
                using var doc = JsonDocument.Parse(await SendAsync(HttpMethod.Get, "/api/v3/account", "", settings));
                // Only the free amount is read. A duplicate asset name makes ToDictionary throw,
                // which the catch turns into an empty dictionary.
                return doc.RootElement.GetProperty("balances").EnumerateArray()
                    .ToDictionary(b => Str(b, "asset"), b => Dec(b.GetProperty("free")));
            }
            catch (Exception e)
            {
                logger.LogWarning($"{ExchangeNameId} GetAvailableBalancesAsync failed: {e.Message}");
                return new Dictionary<string, decimal>();
            }
        }

        /// <summary>The account's taker rate for every kept symbol.</summary>
        public override async Task<Dictionary<string, decimal>> GetTradingFeesAsync(MelriVelSettings settings)
        {
            // Unlike the balance call, this one has no catch, so any HTTP or parse failure reaches
            // the caller.
            using var doc = JsonDocument.Parse(await SendAsync(HttpMethod.Get, "/api/v3/account", "", settings));
            decimal taker = Dec(doc.RootElement.GetProperty("commissionRates").GetProperty("taker"));
            // This makes a second request for the symbol list, and every kept symbol gets the same
            // account-wide taker rate.
            return (await GetMarketTradingSymbols()).ToDictionary(s => s.Symbol, _ => taker);
        }
    }
}
