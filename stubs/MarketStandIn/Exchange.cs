// Stand-in for the crypto exchange REST API (Binance-style spot API) that MarketConnectionMelriVelExchange speaks for
// every crypto venue (Binance, Bitfinex, Bitstamp, Bybit, Coinbase, CryptoCom, ...), for local runs and tests.
// One in-memory account shared by all venues, starting with 100000 USDT and 100000 USD. Numbers in bodies are
// strings with 8 decimals, times are Unix milliseconds. Errors: HTTP 400/401 with {code, msg}.
//
// Public routes:
//   GET  /api/v3/time            -> {serverTime}
//   GET  /api/v3/exchangeInfo    -> {timezone:"UTC", serverTime, symbols:[{symbol, status:"TRADING", baseAsset, quoteAsset,
//                                    baseAssetPrecision:8, quotePrecision:8, icebergAllowed:false}]}
//        (pairs: BTCUSDT ETHUSDT SOLUSDT ADAUSDT BTCUSD ETHUSD SOLUSD; filter on quoteAsset per venue)
//   GET  /api/v3/klines?symbol&interval&startTime&endTime&limit
//        interval: {n}m, {n}h, {n}d or {n}w for any n >= 1 (so "1440m", "2h", "1d" all work); limit 1-1000, default 500.
//        startTime given: bars opening at or after it; else the `limit` bars ending at endTime (default now). The
//        last bar may be in progress. -> [[openTime, "open", "high", "low", "close", "volume", closeTime (open+interval-1),
//        "quoteVolume", trades, "takerBuyBaseVolume", "takerBuyQuoteVolume"], ...]
//   GET  /api/v3/ticker/price[?symbol]  -> {symbol, price} or, without symbol, [{symbol, price}, ...]
//   GET  /api/v3/ticker/24hr[?symbol]   -> {symbol, priceChange, priceChangePercent, weightedAvgPrice, openPrice, highPrice,
//                                          lowPrice, lastPrice, volume, quoteVolume, openTime, closeTime, count} or an array
// Signed routes: header X-MBX-APIKEY and parameters timestamp and signature must be present (query string, or form
// body for POST); the signature (HMAC-SHA256 hex of the query string) is not verified.
//   POST /api/v3/order  symbol, side=BUY|SELL, type=MARKET, quantity | quoteOrderQty, [newClientOrderId], timestamp, signature
//        Fills at once at the current price -> {symbol, orderId, orderListId:-1, clientOrderId, transactTime, updateTime,
//        price (average fill price), origQty, executedQty, cummulativeQuoteQty, status:"FILLED", timeInForce:"GTC",
//        type:"MARKET", side}. Refused: -2010 (insufficient balance, duplicate newClientOrderId), -1121 (symbol), -1116 (type),
//        -1111 (quantity with more than 8 decimals).
//   GET  /api/v3/order  symbol, orderId | origClientOrderId, timestamp, signature -> the same order object; -2013 when unknown.
//   GET  /api/v3/account  timestamp, signature -> {canTrade:true, accountType:"SPOT", commissionRates:{maker:"0", taker:"0"},
//        balances:[{asset, free, locked:"0.00000000"}]}  (fees are zero)
using System.Globalization;
using System.Text.RegularExpressions;

static class Exchange
{
    static readonly Book Account = new(false, ("USDT", 100000m), ("USD", 100000m));

    static IResult Err(int code, string msg, int status = 400) => Results.Json(new { code, msg }, statusCode: status);
    static Sym? Pair(string? symbol) => Market.Find(symbol) is { Stock: false } s ? s : null;
    static IResult BadSymbol() => Err(-1121, "Invalid symbol.");

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v3/time", () => Results.Json(new { serverTime = Market.NowMs() }));

        app.MapGet("/api/v3/exchangeInfo", () => Results.Json(new
        {
            timezone = "UTC", serverTime = Market.NowMs(),
            symbols = Market.Symbols.Where(s => !s.Stock).Select(s => new
            {
                symbol = s.Symbol, status = "TRADING", baseAsset = s.Base, quoteAsset = s.Quote,
                baseAssetPrecision = 8, quotePrecision = 8, icebergAllowed = false,
            }),
        }));

        app.MapGet("/api/v3/klines", (string? symbol, string? interval, long? startTime, long? endTime, int? limit) =>
        {
            if (Pair(symbol) is not { } s) return BadSymbol();
            var m = Regex.Match(interval ?? "", "^([0-9]+)([mhdw])$");
            int n = m.Success ? int.Parse(m.Groups[1].Value) : 0;
            if (n <= 0) return Err(-1120, "Invalid interval.");
            int minutes = n * Market.UnitMinutes(m.Groups[2].Value[0]);
            int take = Math.Clamp(limit ?? 500, 1, 1000);
            long iv = minutes * 60000L, end = endTime ?? Market.NowMs();
            // Without startTime, start far enough back for `take` bars and keep the last ones.
            var bars = startTime is { } from ? Market.Candles(s, from, end, minutes).Take(take)
                : Market.Candles(s, Math.Max(0, end - take * iv), end, minutes).TakeLast(take);
            return Results.Json(bars.Select(k => new object[]
            {
                k.Open, Market.F8(k.O), Market.F8(k.H), Market.F8(k.L), Market.F8(k.C), Market.F8(k.V),
                k.Open + iv - 1, Market.F8(k.Qv), k.N, Market.F8(k.BuyV), Market.F8(k.BuyQv),
            }));
        });

        app.MapGet("/api/v3/ticker/price", (string? symbol) =>
        {
            object Ticker(Sym s) => new { symbol = s.Symbol, price = Market.F8(Market.Price(s)) };
            if (symbol == null) return Results.Json(Market.Symbols.Where(s => !s.Stock).Select(Ticker));
            return Pair(symbol) is { } p ? Results.Json(Ticker(p)) : BadSymbol();
        });

        app.MapGet("/api/v3/ticker/24hr", (string? symbol) =>
        {
            if (symbol == null) return Results.Json(Market.Symbols.Where(s => !s.Stock).Select(Day));
            return Pair(symbol) is { } p ? Results.Json(Day(p)) : BadSymbol();
        });

        app.MapPost("/api/v3/order", async (HttpRequest r) =>
        {
            var (p, bad) = await Signed(r);
            if (bad != null) return bad;
            if (Pair(p["symbol"]) is not { } s) return BadSymbol();
            string side = p["side"].ToString();
            if (side is not ("BUY" or "SELL")) return Err(-1117, "Invalid side.");
            if (p["type"] != "MARKET") return Err(-1116, "Invalid orderType: the stand-in fills MARKET orders only.");
            decimal.TryParse(p["quantity"], NumberStyles.Float, CultureInfo.InvariantCulture, out var qty);
            decimal.TryParse(p["quoteOrderQty"], NumberStyles.Float, CultureInfo.InvariantCulture, out var quoteQty);
            if (qty <= 0 && quoteQty <= 0) return Err(-1102, "Mandatory parameter 'quantity' or 'quoteOrderQty' was not sent, was empty/null, or malformed.");
            if (qty != Math.Round(qty, 8)) return Err(-1111, "Precision is over the maximum defined for this asset.");
            var (o, err) = Account.Fill(s, side == "BUY", qty, p["newClientOrderId"], quoteQty);
            if (o is null)
                return Err(-2010, err == "duplicate client order id" ? "Duplicate order sent." : "Account has insufficient balance for requested action.");
            return Results.Json(Json(o));
        });

        app.MapGet("/api/v3/order", async (HttpRequest r) =>
        {
            var (p, bad) = await Signed(r);
            if (bad != null) return bad;
            if (Pair(p["symbol"]) is not { } s) return BadSymbol();
            var o = !string.IsNullOrEmpty(p["orderId"]) ? Account.Get(p["orderId"]!) : Account.ByClient(p["origClientOrderId"].ToString());
            return o != null && o.Symbol == s.Symbol ? Results.Json(Json(o)) : Err(-2013, "Order does not exist.");
        });

        app.MapGet("/api/v3/account", async (HttpRequest r) =>
        {
            var (_, bad) = await Signed(r);
            if (bad != null) return bad;
            var assets = Market.Symbols.Where(s => !s.Stock).SelectMany(s => new[] { s.Base, s.Quote }).Distinct();
            return Results.Json(new
            {
                canTrade = true, accountType = "SPOT", commissionRates = new { maker = "0", taker = "0" },
                balances = assets.Select(a => new { asset = a, free = Market.F8(Account.Balance(a)), locked = Market.F8(0) }),
            });
        });
    }

    /// <summary>Query plus form parameters of a signed call (a missing one reads empty), or the error when the key header,
    /// timestamp or signature is missing.</summary>
    static async Task<(IQueryCollection P, IResult? Bad)> Signed(HttpRequest r)
    {
        var all = r.Query.ToDictionary(q => q.Key, q => q.Value);
        if (r.HasFormContentType) foreach (var f in await r.ReadFormAsync()) all[f.Key] = f.Value;
        var p = new Microsoft.AspNetCore.Http.QueryCollection(all);
        if (string.IsNullOrEmpty(r.Headers["X-MBX-APIKEY"])) return (p, Err(-2014, "API-key format invalid.", 401));
        foreach (var k in new[] { "timestamp", "signature" })
            if (!p.TryGetValue(k, out var v) || string.IsNullOrEmpty(v))
                return (p, Err(-1102, $"Mandatory parameter '{k}' was not sent, was empty/null, or malformed."));
        return (p, null);
    }

    static object Json(Order o) => new
    {
        symbol = o.Symbol, orderId = long.Parse(o.Id), orderListId = -1, clientOrderId = o.ClientId, transactTime = o.TimeMs,
        updateTime = o.TimeMs, price = Market.F8(o.Price), origQty = Market.F8(o.Qty), executedQty = Market.F8(o.Qty),
        cummulativeQuoteQty = Market.F8(Math.Round(o.Qty * o.Price, 8)), status = "FILLED", timeInForce = "GTC",
        type = "MARKET", side = o.Buy ? "BUY" : "SELL",
    };

    /// <summary>24-hour rolling statistics up to now, from the one-minute walk.</summary>
    static object Day(Sym s)
    {
        long now = Market.NowMs(), from = (now - 86400000L) / 60000 * 60000;
        var k = Market.Candles(s, from, from, 1440, from).First();
        decimal last = Market.Price(s);
        return new
        {
            symbol = s.Symbol, priceChange = Market.F8(last - k.O), priceChangePercent = Market.Inv(Math.Round((last - k.O) / k.O * 100, 3)),
            weightedAvgPrice = Market.F8(k.Vwap), openPrice = Market.F8(k.O), highPrice = Market.F8(k.H), lowPrice = Market.F8(k.L),
            lastPrice = Market.F8(last), volume = Market.F8(k.V), quoteVolume = Market.F8(k.Qv), openTime = k.Open, closeTime = now, count = k.N,
        };
    }
}
