// Stand-in for the Alpaca trading (api / paper-api) and market-data (data) REST APIs, for local runs and tests:
// the routes MarketConnectionAlpaca and EquityBarSource call. Live and paper share one in-memory account.
//   GET  /v2/clock                         {timestamp, is_open, next_open, next_close}
//   GET  /v2/calendar?start&end            [{date, open, close}]  (Eastern times, weekdays)
//   GET  /v2/assets?status&asset_class     [{class, exchange, symbol, name, status, tradable, fractionable}]
//   GET  /v2/stocks/bars?symbols&timeframe&start&end&limit&page_token   {bars:{SYM:[{t,o,h,l,c,v,n,vw}]}, next_page_token}
//   GET  /v2/account                       {status, currency, cash, equity, buying_power, daytrade_count, ...}
//   POST /v2/orders  {symbol, qty, side, type:"market", time_in_force, client_order_id?}  -> order
//   GET  /v2/orders/{id}, GET /v2/orders:by_client_order_id?client_order_id  -> order (404 when unknown)
// Account and order routes need the APCA-API-KEY-ID and APCA-API-SECRET-KEY headers (any values).
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

static class Alpaca
{
    static readonly Book Account = new(true, ("USD", 100000m));

    static IResult Err(int status, int code, string message) => Results.Json(new { code, message }, statusCode: status);
    /// <summary>
    /// Only the presence of both headers is tested, so any values pass here, unlike Alpaca, which
    /// rejects keys it did not issue.
    /// </summary>
    static bool Authed(HttpRequest r) => r.Headers.ContainsKey("APCA-API-KEY-ID") && r.Headers.ContainsKey("APCA-API-SECRET-KEY");
    static IResult Unauthorized() => Err(401, 40110000, "request is not authorized");

    public static void Map(WebApplication app)
    {
        app.MapGet("/v2/clock", () =>
        {
            long now = Market.NowMs(), nextOpen = 0, nextClose = 0;
            var today = Market.EtDate(now);
            bool open = Market.Session(today) is { } w && w.Open <= now && now < w.Close;
            for (var d = today; nextOpen == 0 || nextClose == 0; d = d.AddDays(1))
                if (Market.Session(d) is { } x)
                {
                    if (nextOpen == 0 && x.Open > now) nextOpen = x.Open;
                    if (nextClose == 0 && x.Close > now) nextClose = x.Close;
                }
            return Results.Json(new
            {
                timestamp = DateTimeOffset.FromUnixTimeMilliseconds(now).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                is_open = open, next_open = Market.Iso(nextOpen), next_close = Market.Iso(nextClose),
            });
        });

        app.MapGet("/v2/calendar", (string? start, string? end) =>
        {
            var from = DateTime.TryParse(start, CultureInfo.InvariantCulture, out var a) ? DateOnly.FromDateTime(a) : Market.EtDate(Market.NowMs());
            var to = DateTime.TryParse(end, CultureInfo.InvariantCulture, out var b) ? DateOnly.FromDateTime(b) : from.AddDays(30);
            var days = new List<object>();
            for (var d = from; d <= to; d = d.AddDays(1))
                if (Market.Session(d) != null) days.Add(new { date = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), open = "09:30", close = "16:00" });
            return Results.Json(days);
        });

        app.MapGet("/v2/assets", (string? status, string? asset_class) => Results.Json(Market.Symbols
            .Where(s => s.Stock && (asset_class is null or "us_equity") && (status is null or "active"))
            .Select(s => new { @class = "us_equity", exchange = s.Exchange, symbol = s.Symbol, name = s.Symbol, status = "active", tradable = true, fractionable = true })));

        app.MapGet("/v2/stocks/bars", Bars);

        app.MapGet("/v2/account", (HttpRequest r) =>
        {
            if (!Authed(r)) return Unauthorized();
            decimal cash = Account.Balance("USD");
            int trades = Account.DayTrades();
            // Buying power is just the cash balance, with none of the margin multiplier that
            // Alpaca applies to margin accounts.
            return Results.Json(new
            {
                status = "ACTIVE", currency = "USD", cash = Market.Inv(Math.Round(cash, 2)), equity = Market.Inv(Math.Round(Account.Equity("USD"), 2)),
                buying_power = Market.Inv(Math.Round(cash, 2)), daytrade_count = trades, pattern_day_trader = trades >= 4,
                trading_blocked = false, account_blocked = false,
            });
        });

        app.MapPost("/v2/orders", PostOrder);
        app.MapGet("/v2/orders/{id}", (string id, HttpRequest r) =>
            !Authed(r) ? Unauthorized() : Account.Get(id) is { } o ? Results.Json(Json(o)) : Err(404, 40410000, "order not found"));
        app.MapGet("/v2/orders:by_client_order_id", (string? client_order_id, HttpRequest r) =>
            !Authed(r) ? Unauthorized() : Account.ByClient(client_order_id ?? "") is { } o ? Results.Json(Json(o)) : Err(404, 40410000, "order not found"));
    }

    /// <summary>
    /// Every order is reported filled at its creation time with time_in_force day, whatever was
    /// requested, unlike Alpaca, which echoes the requested time_in_force and shows an order as new
    /// or accepted until it fills.
    /// </summary>
    static object Json(Order o) => new
    {
        id = o.Id, client_order_id = o.ClientId, created_at = Market.Iso(o.TimeMs), filled_at = Market.Iso(o.TimeMs),
        symbol = o.Symbol, asset_class = "us_equity", qty = Market.Inv(o.Qty), filled_qty = Market.Inv(o.Qty),
        filled_avg_price = Market.Inv(o.Price), type = "market", side = o.Side, time_in_force = "day", status = "filled",
    };

    static async Task<IResult> PostOrder(HttpRequest r)
    {
        if (!Authed(r)) return Unauthorized();
        JsonElement body;
        try { body = (await JsonDocument.ParseAsync(r.Body)).RootElement; }
        catch (JsonException) { return Err(400, 40010000, "request body format is invalid"); }
        string? Str(string k) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(k, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText() : null;
        if (Market.Find(Str("symbol")) is not { Stock: true } s) return Err(422, 40010001, "asset not found");
        if (Str("type") != "market") return Err(422, 40010001, "the stand-in fills market orders only");
        string? side = Str("side");
        if (side is not ("buy" or "sell")) return Err(422, 40010001, "side must be buy or sell");
        if (!decimal.TryParse(Str("qty"), NumberStyles.Float, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
            return Err(422, 40010001, "qty must be > 0");
        var (o, err) = Account.Fill(s, side == "buy", qty, Str("client_order_id"));
        return o != null ? Results.Json(Json(o))
            : err == "duplicate client order id" ? Err(422, 40010001, "client_order_id must be unique")
            : Err(403, 40310000, err == "insufficient balance" ? "insufficient buying power" : "insufficient qty available for order");
    }

    static long? Time(string? s) => DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
        ? t.ToUnixTimeMilliseconds() : null;

    static IResult Bars(string? symbols, string? timeframe, string? start, string? end, int? limit, string? page_token)
    {
        var tf = Regex.Match(timeframe ?? "", "^([0-9]+)(Min|T|Hour|H|Day|D|Week|W)$");
        int n = tf.Success ? int.Parse(tf.Groups[1].Value) : 0;
        if (n <= 0) return Err(422, 42210000, "invalid timeframe");
        int minutes = n * Market.UnitMinutes(tf.Groups[2].Value[0]);
        long now = Market.NowMs();
        long? startMs = Time(start), endMs = Time(end);
        if ((start != null && startMs == null) || (end != null && endMs == null)) return Err(422, 42210000, "invalid start or end");
        long from = startMs ?? now - now % 86400000, to = endMs ?? now;
        var syms = (symbols ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (syms.Length == 0) return Err(422, 42210000, "symbols is required");
        int index = 0, left = Math.Clamp(limit ?? 1000, 1, 10000);
        long resume = from;
        if (!string.IsNullOrEmpty(page_token))
            try
            {
                var parts = Encoding.UTF8.GetString(Convert.FromBase64String(page_token)).Split(':');
                (index, resume) = (int.Parse(parts[0]), long.Parse(parts[1]));
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException) { return Err(422, 42210000, "invalid page_token"); }
        var bars = new Dictionary<string, List<object>>();
        string? next = null;
        for (int i = index; i < syms.Length && next == null; i++)
        {
            if (Market.Find(syms[i]) is not { Stock: true } s) continue;
            var list = new List<object>();
            foreach (var k in Market.Candles(s, i == index ? resume : from, to, minutes))
            {
                if (left-- == 0) { next = Convert.ToBase64String(Encoding.UTF8.GetBytes(i + ":" + k.Open)); break; }
                list.Add(new { t = Market.Iso(k.Open), o = k.O, h = k.H, l = k.L, c = k.C, v = k.V, n = k.N, vw = k.Vwap });
            }
            if (list.Count > 0) bars[syms[i]] = list;
        }
        return Results.Json(new { bars, next_page_token = next });
    }
}
