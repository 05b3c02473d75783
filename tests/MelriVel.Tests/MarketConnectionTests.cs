using System.Net;
using System.Net.Sockets;
using System.Reflection;
using MelriVel.Data;
using MelriVel.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelriVel.Tests;

/// <summary>Runs the market stand-in (stubs/MarketStandIn) in this process on a free loopback port and points every connection at it.</summary>
public sealed class MarketStandInFixture
{
    // One stand-in for the whole run: the connections read its URL from process-wide environment variables.
    static readonly Lazy<bool> Started = new(Start);

    /// <summary>
    /// Reading the Lazy value runs Start at most once, however many test classes construct this
    /// fixture; later constructions return at once.
    /// </summary>
    public MarketStandInFixture() => _ = Started.Value;

    static bool Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string url = $"http://127.0.0.1:{port}";
        var main = Assembly.Load("MarketStandIn").EntryPoint!;
        new Thread(() => main.Invoke(null, [new[] { "--urls", url, "--Logging:LogLevel:Default=Warning" }])) { IsBackground = true }.Start();
        // Every one of the five market URL variables is set to the same address, so each
        // connection kind talks to this one server.
        foreach (var name in new[] { "ALPACA_TRADING", "ALPACA_PAPER", "ALPACA_DATA", "ETRADE", "EXCHANGE" })
            Environment.SetEnvironmentVariable($"MELRIVEL_{name}_URL", url);
        using var http = new HttpClient();
        // Polls the time endpoint until it answers. Each HttpRequestException on attempts 0 to 99
        // waits 100 ms, which gives startup about 10 seconds. On attempt 100 the filter is false,
        // so the exception escapes and the fixture fails.
        for (int i = 0; ; i++)
        {
            try { http.GetStringAsync(url + "/api/v3/time").GetAwaiter().GetResult(); return true; }
            catch (HttpRequestException) when (i < 100) { Thread.Sleep(100); }
        }
    }
}

public class MarketConnectionTests : IClassFixture<MarketStandInFixture>
{
    /// <summary>
    /// One fixed set of market and data key/secret pairs, passed to every call that signs a request
    /// or places an order.
    /// </summary>
    static readonly MelriVelSettings Keys = new() { MarketAPI = "key", MarketAPISec = "secret", DataAPI = "dkey", DataAPISec = "dsecret" };

    public MarketConnectionTests(MarketStandInFixture _) { }

    [Fact]
    public async Task CryptoVenuePagesCandlesAndFillsAnOrder()
    {
        var conn = new MarketConnectionBinance(NullLogger.Instance);
        Assert.True(await conn.GetMarketTime() > 0);
        var symbols = await conn.GetMarketTradingSymbols();
        Assert.Contains(symbols, s => s.Symbol == "BTCUSDT");
        Assert.All(symbols, s => Assert.Equal("USDT", s.QuoteAsset));

        // 12 days of 15-minute bars is 1152 bars: more than one page of 1000, half-open at the end.
        var start = DateTime.UtcNow.Date.AddDays(-13);
        var candles = await conn.GetHistoricalMarketData("BTCUSDT", start, start.AddDays(12), "15m");
        Assert.Equal(1152, candles.Count);
        // The first bar opens exactly at the start time and no openTime repeats, so the page
        // boundary neither skips nor duplicates a bar.
        Assert.Equal(new DateTimeOffset(start).ToUnixTimeMilliseconds(), candles[0].openTime);
        Assert.Equal(candles.Count, candles.Select(c => c.openTime).Distinct().Count());

        // A 0.01 BTCUSDT buy is expected to fill in full within the one call.
        var receipt = await conn.CreateOrder(MarketConnection.OrderSide.Buy, "BTCUSDT", 0.01m, 0m, 0f, Keys);
        Assert.Equal("FILLED", receipt.Status);
        Assert.Equal(0.01m, decimal.Parse(receipt.ExecutedQty, System.Globalization.CultureInfo.InvariantCulture));
        // Resetting Status to NEW means the Filled state checked next has to come from the status
        // query, not from the CreateOrder receipt.
        receipt.Status = "NEW";
        receipt = await conn.GetOrderStatusAsync(receipt, Keys);
        Assert.Equal(LiveOrderTerminalState.Filled, LiveOrderStatus.FromReceipt(receipt));
        Assert.True((await conn.GetAvailableBalancesAsync(Keys))["BTC"] >= 0.01m);

        // Selling 1000 ETH is refused. The refusal comes back as a receipt whose Status starts
        // with "Rejected:" rather than as an exception.
        var refused = await conn.CreateOrder(MarketConnection.OrderSide.Sell, "ETHUSDT", 1000m, 0m, 0f, Keys);
        Assert.StartsWith("Rejected:", refused.Status);
    }

    [Fact]
    public async Task CryptoVenueFillsABuyCutToItsPrecisionAndASellOfWhatItBooked()
    {
        var conn = new MarketConnectionBinance(NullLogger.Instance);
        decimal held = (await conn.GetAvailableBalancesAsync(Keys))["ADA"];
        // 12.345678909876 cut to 8 decimals is truncated to 12.34567890. Rounding would give
        // 12.34567891.
        var buy = await conn.CreateOrder(MarketConnection.OrderSide.Buy, "ADAUSDT", 12.345678909876m, 0m, 0f, Keys);
        Assert.Equal("12.34567890", buy.ExecutedQty);
        var sell = await conn.CreateOrder(MarketConnection.OrderSide.Sell, "ADAUSDT", decimal.Parse(buy.ExecutedQty, System.Globalization.CultureInfo.InvariantCulture), 0m, 0f, Keys);
        Assert.Equal("FILLED", sell.Status);
        // Selling exactly the executed quantity brings the ADA balance back to its value before
        // the buy, so the trimmed digits leave nothing behind.
        Assert.Equal(held, (await conn.GetAvailableBalancesAsync(Keys))["ADA"]);
    }

    [Fact]
    public async Task AlpacaPaperReturnsSymbolsBarsAndAFilledOrder()
    {
        // true selects the paper account; the false connection further down is the live one.
        var conn = new MarketConnectionAlpaca(NullLogger.Instance, true, Keys);
        Assert.Contains(await conn.GetMarketTradingSymbols(), s => s.Symbol == "SPY");
        var bars = await conn.GetHistoricalMarketData("AAPL", DateTime.UtcNow.AddDays(-10), DateTime.UtcNow, "1d");
        // The range allows for calendar days in the ten-day window that have no daily bar.
        Assert.InRange(bars.Count, 5, 8);

        // The IntentId serves as the client order id that the lookup below uses to find this same
        // order.
        var receipt = await conn.CreateOrder(MarketConnection.OrderSide.Buy, "AAPL", 2m, 0m, 0f, Keys,
            new LiveOrderSubmissionRequest { IntentId = "intent-alpaca-1" });
        Assert.Equal("FILLED", receipt.Status);
        var found = await conn.FindOrderByClientOrderIdAsync("intent-alpaca-1", "AAPL", Keys, CancellationToken.None);
        Assert.Equal(receipt.OrderId, found.OrderId);
        Assert.Equal(LiveOrderTerminalState.Filled, LiveOrderStatus.FromReceipt(await conn.GetOrderStatusAsync(found, Keys)));

        // The PDT snapshot is the polled account's own: a live connection that has polled nothing has none.
        await conn.GetAvailableBalancesAsync(Keys);
        Assert.NotNull(conn.GetPdtSnapshot());
        Assert.Null(new MarketConnectionAlpaca(NullLogger.Instance, false, Keys).GetPdtSnapshot());
    }

    [Fact]
    public async Task ETradeRenewsAnIdleSessionAndFillsAnOrder()
    {
        using var db = new TestDatabase();
        var conn = db.Connection();
        // Init sets up the token storage before Save writes an etrade token whose last use was two
        // hours ago.
        MarketAuthToken.Init(conn);
        MarketAuthToken.Save(new MarketAuthToken
        {
            MarketKey = "etrade", Token = "t", TokenSecret = "ts", AccountIdKey = "StandInAcct1",
            ObtainedAtUtcTicks = DateTime.UtcNow.Ticks, LastUsedUtcTicks = DateTime.UtcNow.AddHours(-2).Ticks,
        }, conn);
        var etrade = new MarketConnectionETrade(NullLogger.Instance, Keys, conn);

        // AAPL is listed with base asset precision 0, meaning quantities are whole shares.
        Assert.Contains(await etrade.GetMarketTradingSymbols(), s => s.Symbol == "AAPL" && s.BaseAssetPrecision == 0);
        Assert.NotEmpty(await etrade.GetHistoricalMarketData("MSFT", DateTime.UtcNow.AddDays(-10), DateTime.UtcNow, "1d"));

        var receipt = await etrade.CreateOrder(MarketConnection.OrderSide.Buy, "MSFT", 3m, 0m, 0f, Keys);
        // The session idled 2 hours, so the order's first signed call renews it first.
        Assert.Equal("PLACED", receipt.Status);
        // PLACED only means the order was accepted. The status query then reports the fill, with
        // ExecutedQty as the whole number "3".
        receipt = await etrade.GetOrderStatusAsync(receipt, Keys);
        Assert.Equal(LiveOrderTerminalState.Filled, LiveOrderStatus.FromReceipt(receipt));
        Assert.Equal("3", receipt.ExecutedQty);
        await etrade.GetAvailableBalancesAsync(Keys);
        Assert.NotNull(etrade.GetPdtSnapshot());
        // A fresh connection on the same database has no snapshot. The snapshot therefore comes
        // from this connection's own balance poll and not from the stored token.
        Assert.Null(new MarketConnectionETrade(NullLogger.Instance, Keys, conn).GetPdtSnapshot());
    }
}
