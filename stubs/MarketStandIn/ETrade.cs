// Stand-in for the E*TRADE REST API (OAuth 1.0a token routes, accounts, balance, quotes, equity orders), for local
// runs and tests: the routes ETradeAuthService and MarketConnectionETrade call. One brokerage account, in memory.
//   GET  /oauth/request_token          (OAuth header with oauth_consumer_key) -> oauth_token=..&oauth_token_secret=..&oauth_callback_confirmed=true
//   GET  /e/t/etws/authorize?key&token  -> a verifier code as plain text (any non-empty verifier is accepted)
//   GET  /oauth/access_token           (oauth_token = an issued request token, oauth_verifier) -> oauth_token=..&oauth_token_secret=..
//   GET  /oauth/renew_access_token     (oauth_token) -> "Access Token has been renewed"
//   GET  /v1/accounts/list.json        -> {AccountListResponse:{Accounts:{Account:[{accountId, accountIdKey, accountDesc, ...}]}}}
//   GET  /v1/accounts/{key}/balance.json -> {BalanceResponse:{accountId, dayTraderStatus, Computed:{cashAvailableForInvestment,
//        cashBuyingPower, RealTimeValues:{totalAccountValue}}}}
//   GET  /v1/market/quote/{SYM,SYM}.json (at most 25) -> {QuoteResponse:{QuoteData:[{dateTimeUTC, Product:{symbol, securityType},
//        All:{lastTrade, totalVolume}}]}}
//   POST /v1/accounts/{key}/orders/preview.json {<root>:{orderType, clientOrderId, Order:[{priceType:"MARKET",
//        Instrument:[{Product:{symbol}, orderAction:"BUY"|"SELL", quantity}]}]}} -> {PreviewOrderResponse:{PreviewIds:[{previewId}],
//        Order:[{estimatedTotalAmount}]}}
//   POST /v1/accounts/{key}/orders/place.json  the same body plus PreviewIds:[{previewId}] in the root object; fills at once
//        -> {PlaceOrderResponse:{OrderIds:[{orderId}], placedTime, Order:[{estimatedTotalAmount}]}}
//   GET  /v1/accounts/{key}/orders.json?symbol -> {OrdersResponse:{Order:[{orderId, OrderDetail:[{status:"EXECUTED",
//        Instrument:[{Product:{symbol}, orderAction, orderedQuantity, filledQuantity, averageExecutionPrice}]}]}]}}
// The /v1 routes need an "Authorization: OAuth ..." header carrying oauth_token; signatures are not checked.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

static class ETrade
{
    const string AccountKey = "StandInAcct1", AccountId = "84000001";
    static readonly Book Account = new(false, ("USD", 100000m));
    static readonly ConcurrentDictionary<string, string> RequestTokens = new();
    static readonly ConcurrentDictionary<long, (Sym Sym, bool Buy, decimal Qty)> Previews = new();
    static long previewSeq = 1000;

    static IResult Err(int status, int code, string message) => Results.Json(new { Error = new { code, message } }, statusCode: status);
    static IResult Form(params (string Key, string Value)[] kv) =>
        Results.Text(string.Join("&", kv.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value))), "application/x-www-form-urlencoded");
    static IResult OAuthProblem(string problem) => Results.Text("oauth_problem=" + problem, "application/x-www-form-urlencoded", statusCode: 401);
    static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(18)).Replace('+', '-').Replace('/', '_');

    /// <summary>The parameters of an "Authorization: OAuth k="v", ..." header (empty when there is none).</summary>
    static Dictionary<string, string> OAuth(HttpRequest r)
    {
        string h = r.Headers.Authorization.ToString();
        var result = new Dictionary<string, string>();
        if (!h.StartsWith("OAuth ", StringComparison.OrdinalIgnoreCase)) return result;
        foreach (var part in h[6..].Split(','))
            if (part.IndexOf('=') is > 0 and var eq)
                result[part[..eq].Trim()] = Uri.UnescapeDataString(part[(eq + 1)..].Trim().Trim('"'));
        return result;
    }

    /// <summary>Null when the request may use the account, else the error to send.</summary>
    static IResult? Check(HttpRequest r, string? key = AccountKey) =>
        !OAuth(r).ContainsKey("oauth_token") ? Err(401, 401, "oauth_problem=token_rejected")
        : key != AccountKey ? Err(404, 100, "Invalid account key") : null;

    public static void Map(WebApplication app)
    {
        app.MapGet("/oauth/request_token", (HttpRequest r) =>
        {
            if (!OAuth(r).ContainsKey("oauth_consumer_key")) return OAuthProblem("consumer_key_rejected");
            string token = NewToken(), secret = NewToken();
            RequestTokens[token] = secret;
            return Form(("oauth_token", token), ("oauth_token_secret", secret), ("oauth_callback_confirmed", "true"));
        });
        // E*TRADE shows a login and consent page here; this stub skips it and answers any issued
        // request token with a fresh code at once.
        app.MapGet("/e/t/etws/authorize", (string? token) => token != null && RequestTokens.ContainsKey(token)
            ? Results.Text(RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 5))
            : Results.Text("Unknown request token.", statusCode: 400));
        app.MapGet("/oauth/access_token", (HttpRequest r) =>
        {
            var p = OAuth(r);
            if (string.IsNullOrEmpty(p.GetValueOrDefault("oauth_verifier"))) return OAuthProblem("parameter_absent");
            if (!p.TryGetValue("oauth_token", out var t) || !RequestTokens.TryRemove(t, out _)) return OAuthProblem("token_rejected");
            // The new access token is not stored, so the /v1 routes never tell it apart from any
            // other token.
            return Form(("oauth_token", NewToken()), ("oauth_token_secret", NewToken()));
        });
        // No expiry or inactivity is tracked, unlike E*TRADE, whose access tokens lapse at
        // midnight US Eastern time and go inactive after two hours without use.
        app.MapGet("/oauth/renew_access_token", (HttpRequest r) =>
            OAuth(r).ContainsKey("oauth_token") ? Results.Text("Access Token has been renewed") : OAuthProblem("token_rejected"));

        // Check lets through any oauth_token, issued or not, unlike E*TRADE, which rejects tokens
        // it did not issue.
        app.MapGet("/v1/accounts/list.json", (HttpRequest r) => Check(r) ?? Results.Json(new
        {
            AccountListResponse = new { Accounts = new { Account = new[] { new
            {
                accountId = AccountId, accountIdKey = AccountKey, accountMode = "CASH", accountDesc = "Stand-in brokerage",
                accountType = "INDIVIDUAL", institutionType = "BROKERAGE", accountStatus = "ACTIVE",
            } } } },
        }));

        app.MapGet("/v1/accounts/{key}/balance.json", (string key, HttpRequest r) =>
        {
            if (Check(r, key) is { } bad) return bad;
            decimal cash = Math.Round(Account.Balance("USD"), 2);
            return Results.Json(new { BalanceResponse = new
            {
                accountId = AccountId, accountType = "CASH", dayTraderStatus = Account.DayTrades() >= 4 ? "PDT" : "NORMAL",
                Computed = new { cashAvailableForInvestment = cash, cashBuyingPower = cash,
                    RealTimeValues = new { totalAccountValue = Math.Round(Account.Equity("USD"), 2) } },
            } });
        });

        app.MapGet("/v1/market/quote/{symbols}.json", (string symbols, HttpRequest r) =>
        {
            if (Check(r) is { } bad) return bad;
            var list = symbols.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (list.Length > 25) return Err(400, 1023, "At most 25 symbols per request.");
            long now = Market.NowMs();
            // Unknown and non-stock symbols are dropped without a word, unlike E*TRADE, which
            // returns an error message for each invalid symbol.
            return Results.Json(new { QuoteResponse = new { QuoteData = list.Select(Market.Find).OfType<Sym>().Where(s => s.Stock).Select(s => new
            {
                dateTimeUTC = now / 1000, Product = new { symbol = s.Symbol, securityType = "EQ" },
                All = new { lastTrade = Market.Price(s), totalVolume = DayVolume(s, now) },
            }) } });
        });

        app.MapPost("/v1/accounts/{key}/orders/preview.json", async (string key, HttpRequest r) =>
        {
            if (Check(r, key) is { } bad) return bad;
            var (order, root, error) = await ReadOrder(r);
            if (order is not { } o) return error!;
            long id = Interlocked.Increment(ref previewSeq);
            Previews[id] = o;
            return Results.Json(new { PreviewOrderResponse = new
            {
                orderType = "EQ", PreviewIds = new[] { new { previewId = id } },
                Order = new[] { new { priceType = "MARKET", estimatedTotalAmount = Math.Round(o.Qty * Market.Price(o.Sym), 2) } },
            } });
        });

        app.MapPost("/v1/accounts/{key}/orders/place.json", async (string key, HttpRequest r) =>
        {
            if (Check(r, key) is { } bad) return bad;
            var (order, root, error) = await ReadOrder(r);
            if (order is not { } o) return error!;
            long id = root.TryGetProperty("PreviewIds", out var ids) && ids.ValueKind == JsonValueKind.Array && ids.GetArrayLength() > 0
                && ids[0].TryGetProperty("previewId", out var pid) && pid.TryGetInt64(out var v) ? v : 0;
            if (!Previews.TryGetValue(id, out var preview) || preview != o) return Err(400, 1033, "No preview matches this order.");
            Previews.TryRemove(id, out _);
            string? clientId = root.TryGetProperty("clientOrderId", out var c) ? c.ToString() : null;
            var (filled, err) = Account.Fill(o.Sym, o.Buy, o.Qty, clientId);
            if (filled is null)
                return Err(400, 33, err == "insufficient balance" ? "Insufficient funds for this order." : err == "insufficient quantity" ? "You do not own enough shares." : "Duplicate clientOrderId.");
            return Results.Json(new { PlaceOrderResponse = new
            {
                orderType = "EQ", clientOrderId = filled.ClientId, placedTime = filled.TimeMs,
                OrderIds = new[] { new { orderId = long.Parse(filled.Id) } },
                Order = new[] { new { priceType = "MARKET", estimatedTotalAmount = Math.Round(filled.Qty * filled.Price, 2) } },
            } });
        });

        app.MapGet("/v1/accounts/{key}/orders.json", (string key, string? symbol, HttpRequest r) =>
        {
            if (Check(r, key) is { } bad) return bad;
            var wanted = symbol?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Every order comes back in one response with no marker or count paging, unlike
            // E*TRADE, which pages its order list.
            return Results.Json(new { OrdersResponse = new { Order = Account.All()
                .Where(o => wanted == null || wanted.Contains(o.Symbol, StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(o => o.TimeMs)
                .Select(o => new
                {
                    orderId = long.Parse(o.Id), orderType = "EQ",
                    OrderDetail = new[] { new
                    {
                        placedTime = o.TimeMs, executedTime = o.TimeMs, orderValue = Math.Round(o.Qty * o.Price, 2), status = "EXECUTED", priceType = "MARKET",
                        Instrument = new[] { new
                        {
                            Product = new { symbol = o.Symbol, securityType = "EQ" }, orderAction = o.Buy ? "BUY" : "SELL",
                            orderedQuantity = o.Qty, filledQuantity = o.Qty, averageExecutionPrice = o.Price,
                        } },
                    } },
                }) } });
        });
    }

    /// <summary>Volume of the current (or last) session up to now.</summary>
    static decimal DayVolume(Sym s, long now)
    {
        var w = Market.LastSession(now);
        return Market.Candles(s, w.Open, w.Open, 1440, w.Open).Sum(c => c.V);
    }

    /// <summary>Reads a one-leg MARKET equity order from the body's root object, whatever its name.</summary>
    static async Task<((Sym Sym, bool Buy, decimal Qty)? Order, JsonElement Root, IResult? Error)> ReadOrder(HttpRequest r)
    {
        JsonElement root;
        try
        {
            var doc = (await JsonDocument.ParseAsync(r.Body)).RootElement;
            root = doc.ValueKind == JsonValueKind.Object ? doc.EnumerateObject().FirstOrDefault().Value : default;
            var order = root.GetProperty("Order")[0];
            var leg = order.GetProperty("Instrument")[0];
            if (order.GetProperty("priceType").GetString() != "MARKET") return (null, root, Err(400, 1011, "The stand-in fills MARKET orders only."));
            if (Market.Find(leg.GetProperty("Product").GetProperty("symbol").GetString()) is not { Stock: true } s)
                return (null, root, Err(400, 10033, "The symbol is not valid."));
            string? action = leg.GetProperty("orderAction").GetString();
            decimal qty = leg.GetProperty("quantity").GetDecimal();
            if (action is not ("BUY" or "SELL") || qty < 1 || qty != Math.Floor(qty))
                return (null, root, Err(400, 1012, "orderAction must be BUY or SELL and quantity a whole number of shares."));
            return ((s, action == "BUY", qty), root, null);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException or FormatException)
        {
            return (null, default, Err(400, 1001, "Malformed order request: " + e.Message));
        }
    }
}
