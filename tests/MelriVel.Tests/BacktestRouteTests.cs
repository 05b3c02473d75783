using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MelriVel.Data;
using MelriVel.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.AspNetCore.Builder;

namespace MelriVel.Tests;

/// <summary>The backtest routes on the started program (a bearer token from the sign-in stand-in), history from the market stand-in.</summary>
[Collection("RunningApp")]
public class BacktestRouteTests : IClassFixture<MarketStandInFixture>
{
    public BacktestRouteTests(MarketStandInFixture _) { }

    /// <summary>
    /// Each test starts its own program in this process. Program.melriVel is static, so these tests
    /// share the RunningApp collection, whose tests xUnit runs one at a time.
    /// </summary>
    internal sealed class RunningApp : IAsyncDisposable
    {
        public readonly TestDatabase Db = new();
        public WebApplication App = null!;
        public HttpClient Http = null!;

        public static async Task<RunningApp> StartAsync(Action<string>? seedMain = null)
        {
            var run = new RunningApp();
            // Runs before Program.Build, so the program starts on the seeded rows, for example
            // already in a trading mode.
            seedMain?.Invoke(run.Db.Connection("main"));
            // Port 0 lets the OS pick a free port, so parallel processes do not collide.
            run.App = Program.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning",
                "--ConnectionStrings:Main=" + run.Db.Connection("main"), "--ConnectionStrings:Session=" + run.Db.Connection("session"),
                "--ConnectionStrings:Alerts=" + run.Db.Connection("alerts")]);
            await run.App.StartAsync();
            // The round loop leaves StartingUp once it runs.
            for (var i = 0; i < 200 && Program.melriVel!.AnalyzerEngine!.CurrentStatus == Analyzer.StatusType.StartingUp; i++) await Task.Delay(25);
            // The bound address with the real port is known only after StartAsync, so this must
            // follow it.
            run.Http = new HttpClient { BaseAddress = new Uri(run.App.Urls.First()) };
            run.Http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", SignInToken.Issue(run.Db.Connection("main"), "tester", TimeSpan.FromMinutes(10)));
            return run;
        }

        public async Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(string route, object body)
        {
            using var response = await Http.PostAsJsonAsync(route, body);
            // The body is read as JSON for error statuses too, so a route that answers with an
            // empty or non-JSON body makes this throw.
            return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
        }

        public async Task<(HttpStatusCode Status, JsonElement Body)> GetAsync(string route)
        {
            using var response = await Http.GetAsync(route);
            return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
        }

        /// <summary>Polls <paramref name="done"/> every 200 ms; fails with <paramref name="message"/> once <paramref name="limit"/> has passed.</summary>
        public static async Task UntilAsync(Func<bool> done, TimeSpan limit, string message)
        {
            // done is checked before each 200 ms wait, so a condition that already holds returns
            // with no delay.
            for (var t = DateTime.UtcNow; !done(); await Task.Delay(200))
                Assert.True(DateTime.UtcNow - t < limit, message);
        }

        public async ValueTask DisposeAsync()
        {
            // The program is stopped before the databases are disposed, because its loops use them
            // until it stops.
            Http.Dispose();
            await App.StopAsync();
            await App.DisposeAsync();
            Db.Dispose();
        }
    }

    [Fact]
    public async Task OptionsAnswerTheFrequencyLadderAndPresetsOnlyToASignedInCaller()
    {
        await using var run = await RunningApp.StartAsync();
        var options = await run.Http.GetFromJsonAsync<JsonElement>("/api/v1/backtest/options");
        // These counts pin the server's frequency ladder, presets and point limit, so adding or
        // removing a frequency breaks this test.
        Assert.Equal(152, options.GetProperty("frequencies").GetArrayLength());
        Assert.Equal(1_000_000, options.GetProperty("maxDataPoints").GetInt32());
        Assert.Equal([60, 120, 365], options.GetProperty("presets").EnumerateArray().Select(p => p.GetProperty("rangeDays").GetInt32()));

        using var anonymous = new HttpClient { BaseAddress = run.Http.BaseAddress };
        // This client sends no Authorization header, so the 401 shows the route needs a signed-in
        // caller.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/v1/backtest/options")).StatusCode);
    }

    [Fact]
    public async Task StartRejectsAnUnsupportedFrequencyAndAnEmptyBotSelection()
    {
        await using var run = await RunningApp.StartAsync();
        // 61 minutes is not on the ladder, while 60 is, which the next request shows by failing
        // only on the empty bot list.
        var (status, body) = await run.PostAsync("/api/v1/backtest/start", new { frequencyMinutes = 61, rangeMinutes = 1440, botIds = new[] { 1 } });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("BACKTEST_REQUEST_INVALID", body.GetProperty("code").GetString());
        Assert.Contains("not a supported candle frequency", body.GetProperty("detail").GetString());

        (status, body) = await run.PostAsync("/api/v1/backtest/start", new { frequencyMinutes = 60, rangeMinutes = 1440, botIds = Array.Empty<int>() });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("at least one selected bot", body.GetProperty("detail").GetString());
    }

    [Fact]
    public async Task StartLoadsTheStandInHistoryThenABusyStartIsRefusedAndStopAndKillSellsTheHoldingsAndArchives()
    {
        await using var run = await RunningApp.StartAsync();
        string main = run.Db.Connection("main"), session = run.Db.Connection("session");
        MelriVelSettings.Save(new MelriVelSettings { Market = "binance", CurrentTradingMode = "Stopped" }, main);
        var bot = new TradeBot { Name = "walker", InitialQty = 1000m, InitialSymbol = "USDT", MinDecisionRounds = 3, FrequencyRounds = 10 };
        var grid = new TradeBot { Name = "grid", InitialQty = 1000m, InitialSymbol = "USDT", StrategyMode = (long)TradeBot.eStrategyMode.Grid, GridLines = 30, GridSymbol = "BTCUSDT" };
        TradeBot.Save(bot, main);
        TradeBot.Save(grid, main);
        TradeBotIndicator.Save(new TradeBotIndicator { BotId = bot.Id, IndicatorId = 5, IndicatorFactor = "1000" }, main);
        foreach (var symbol in new[] { "BTCUSDT", "ETHUSDT" })
            WatchedSymbol.Save(new WatchedSymbol { Symbol = symbol, Factor = "1", Market = "binance" }, main);
        var end = new DateTime(2025, 3, 11, 0, 0, 0, DateTimeKind.Utc); // the stand-in's walk is fixed for a fixed window
        var request = new { frequencyMinutes = 60, startTimeUtc = end.AddDays(-8), endTimeUtc = end, botIds = new[] { (int)bot.Id, (int)grid.Id },
            botAmounts = new[] { new { botId = bot.Id, initialQty = 500m } } };

        var (status, body) = await run.PostAsync("/api/v1/backtest/start", request);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Committed", body.GetProperty("state").GetString());
        Assert.Equal("Backtesting", MelriVelSettings.Get(main).CurrentTradingMode);
        Assert.Equal(["BTCUSDT", "ETHUSDT"], BacktestRunCandle.GetSymbols(session).Order());
        // 192 hourly rounds to replay after the warm-up the DMI indicator needs (14 + 3 candles).
        var feedTimes = BacktestRunCandle.GetTimeline(session);
        // 8 days × 24 h = 192 timeline entries at or after the start time. The warm-up candles lie
        // before it.
        Assert.Equal(192, feedTimes.Count(t => t >= new DateTimeOffset(end.AddDays(-8)).ToUnixTimeMilliseconds()));
        Assert.True(feedTimes.Length - 192 >= 17);
        Assert.Equal(500m, TradeBot.GetById(bot.Id, main).InitialQty);

        (status, body) = await run.PostAsync("/api/v1/backtest/start", request);
        // Repeating the same start while the first run is still going is refused as busy, not
        // queued.
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("BACKTEST_SESSION_BUSY", body.GetProperty("code").GetString());

        // Stop once the grid holds a position the rounds bought.
        for (var t = DateTime.UtcNow; TradeBot.GetById(grid.Id, main).GetStakedPurchaseQty() <= 0m; await Task.Delay(20))
            Assert.True(DateTime.UtcNow - t < TimeSpan.FromMinutes(1) && MelriVelSettings.Get(main).CurrentTradingMode == "Backtesting");
        (status, _) = await run.PostAsync("/api/v1/backtest/stop", new { StopAndKill = true });
        // The wait above fails early if the mode leaves Backtesting before the grid has bought.
        // StopAndKill then sells the grid's holding with reason SessionStopped, archives the
        // session and clears the run's candles, as the asserts below check.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Stopped", MelriVelSettings.Get(main).CurrentTradingMode);
        var archived = Program.melriVel!.AnalyzerEngine!.GetSessionData(Program.melriVel.AnalyzerEngine.LastArchivedSessionFile);
        var info = archived.sessionInfo.Single(i => i.BotId == bot.Id);
        // IsBacktest 1, 60-minute frequency, and the 500 from botAmounts rather than the bot's
        // original 1000.
        Assert.Equal((1L, 60L, 500m), (info.IsBacktest, info.FrequencyMinutes, info.InitialFunds));
        Assert.Contains(archived.tradeBotHistory, h => h.TradeBotId == grid.Id && h.SellReason == (long)TradeBotHistory.eSellReason.SessionStopped);
        // The grid ends with nothing staked and its state reset to 0.
        Assert.Equal((0m, 0L), (TradeBot.GetById(grid.Id, main).GetStakedPurchaseQty(), TradeBot.GetById(grid.Id, main).CurrentState));
        Assert.Empty(BacktestRunCandle.GetSymbols(session));
    }

    /// <summary>Waits for the round loop to archive the session (mode back to Stopped).</summary>
    static async Task<string> ArchiveAsync(string main)
    {
        // All three must hold at once within 3 minutes: mode Stopped, an archive file name, and
        // the coordinator out of Running and Committing.
        await RunningApp.UntilAsync(() => MelriVelSettings.Get(main).CurrentTradingMode == "Stopped"
            && Program.melriVel!.AnalyzerEngine!.LastArchivedSessionFile is { Length: > 0 }
            && Program.melriVel.SessionCoordinator!.Current?.State is not (LifecycleCommandState.Running or LifecycleCommandState.Committing), TimeSpan.FromMinutes(3), "The backtest did not reach its archive.");
        return Program.melriVel!.AnalyzerEngine!.LastArchivedSessionFile;
    }

    [Fact]
    public async Task AStartedBacktestRunsToItsArchiveWithTheGridBotsTrades()
    {
        await using var run = await RunningApp.StartAsync();
        string main = run.Db.Connection("main");
        MelriVelSettings.Save(new MelriVelSettings { Market = "binance", CurrentTradingMode = "Stopped" }, main);
        WatchedSymbol.Save(new WatchedSymbol { Symbol = "BTCUSDT", Factor = "1", Market = "binance" }, main);
        WatchedSymbol.Save(new WatchedSymbol { Symbol = "BTCUSDT", Factor = "1", Market = "" }, main); // also a shared row
        var walker = new TradeBot { Name = "walker", InitialQty = 1000m, InitialSymbol = "USDT", MinDecisionRounds = 3, FrequencyRounds = 10 };
        var grid = new TradeBot { Name = "grid", InitialQty = 1000m, InitialSymbol = "USDT", StrategyMode = (long)TradeBot.eStrategyMode.Grid, GridLines = 30, GridSymbol = "BTCUSDT" };
        TradeBot.Save(walker, main);
        TradeBot.Save(grid, main);
        TradeBotIndicator.Save(new TradeBotIndicator { BotId = walker.Id, IndicatorId = 5, IndicatorFactor = "1000" }, main);
        var end = new DateTime(2025, 3, 6, 0, 0, 0, DateTimeKind.Utc);
        var (status, _) = await run.PostAsync("/api/v1/backtest/start", new { frequencyMinutes = 60, startTimeUtc = end.AddDays(-3), endTimeUtc = end,
            botIds = new[] { (int)walker.Id, (int)grid.Id } });
        Assert.Equal(HttpStatusCode.OK, status);

        var archived = Program.melriVel!.AnalyzerEngine!.GetSessionData(await ArchiveAsync(main));
        // One session row for each of the two selected bots.
        Assert.Equal(2, archived.sessionInfo.Count);
        var trades = archived.tradeBotHistory.Where(h => h.TradeBotId == grid.Id).Select(h => (TradeBotHistory.eAction)h.Action).ToList();
        Assert.Contains(TradeBotHistory.eAction.Purchase, trades);
        Assert.Contains(TradeBotHistory.eAction.Sell, trades);
        Assert.Contains(archived.tradeBotHistory, h => h.TradeBotId == walker.Id);
        // Once the archive is written the analyzer is back to Idle, ready for another start.
        Assert.Equal(Analyzer.StatusType.Idle, Program.melriVel.AnalyzerEngine.CurrentStatus);
    }

    [Fact]
    public async Task TwoBacktestsArchivedInOneMinuteBothEndStoppedInOneFile()
    {
        await using var run = await RunningApp.StartAsync();
        string main = run.Db.Connection("main");
        MelriVelSettings.Save(new MelriVelSettings { Market = "binance", CurrentTradingMode = "Stopped" }, main);
        WatchedSymbol.Save(new WatchedSymbol { Symbol = "BTCUSDT", Factor = "1", Market = "binance" }, main);
        var walker = new TradeBot { Name = "walker", InitialQty = 1000m, InitialSymbol = "USDT", MinDecisionRounds = 3, FrequencyRounds = 1 };
        TradeBot.Save(walker, main);
        TradeBotIndicator.Save(new TradeBotIndicator { BotId = walker.Id, IndicatorId = 5, IndicatorFactor = "1000" }, main);
        var end = new DateTime(2025, 3, 2, 0, 0, 0, DateTimeKind.Utc);
        var request = new { frequencyMinutes = 60, startTimeUtc = end.AddDays(-1), endTimeUtc = end, botIds = new[] { (int)walker.Id } };
        // Archives are named by the local minute: both runs start early in one.
        await RunningApp.UntilAsync(() => DateTime.Now.Second < 30, TimeSpan.FromMinutes(1), "No minute began.");

        var files = new List<string>();
        for (var i = 0; i < 2; i++)
        {
            // Each start waits for the previous archive, so the second start is not refused as
            // busy.
            Assert.Equal(HttpStatusCode.OK, (await run.PostAsync("/api/v1/backtest/start", request)).Status);
            files.Add(await ArchiveAsync(main));
        }
        // Archive names go by the local minute, so both runs land in one file, which then holds
        // one session row per run for the walker.
        Assert.Equal(files[0], files[1]);
        Assert.Equal(2, Program.melriVel!.AnalyzerEngine!.GetSessionData(files[0]).sessionInfo.Count(s => s.BotId == walker.Id));
    }

    [Fact]
    public async Task AProgramStartedInTradingSimulatedRunsARoundAgainstTheStandIn()
    {
        long botId = 0;
        await using var run = await RunningApp.StartAsync(main =>
        {
            // seedMain runs before the program builds its tables, so they are created here before
            // the rows go in.
            TradeBot.Init(main);
            TradeBotIndicator.Init(main);
            WatchedSymbol.Init(main);
            MelriVelSettings.Save(new MelriVelSettings { Market = "binance", CurrentTradingMode = "TradingSimulated", CurrentTradingInterval = 60 }, main);
            WatchedSymbol.Save(new WatchedSymbol { Symbol = "BTCUSDT", Factor = "1", Market = "binance" }, main);
            var bot = new TradeBot { Name = "walker", InitialQty = 1000m, InitialSymbol = "USDT", MinDecisionRounds = 3, FrequencyRounds = 10, CurrentState = 1 };
            TradeBot.Save(bot, main);
            TradeBotIndicator.Save(new TradeBotIndicator { BotId = bot.Id, IndicatorId = 5, IndicatorFactor = "1000" }, main);
            botId = bot.Id;
        });
        // A decision in the session database proves a round ran in TradingSimulated mode without
        // any start request.
        await RunningApp.UntilAsync(() => TradeBotHistory.GetAllForBot(botId, run.Db.Connection("session")).Count > 0, TimeSpan.FromMinutes(1), "no decision recorded");
        Assert.True(SymbolHistory.FindLatestByCode("BTCUSDT", 1000, run.Db.Connection("main")).Count > 100);
    }

    [Fact]
    public async Task TradingRoundsWithLiveOrdersBookARebalanceBuyAndReleaseItsSlot()
    {
        long cloneId = 0;
        await using var run = await RunningApp.StartAsync(main =>
        {
            TradeBot.Init(main);
            TradeBotWeight.Init(main);
            WatchedSymbol.Init(main);
            MelriVelSettings.Save(new MelriVelSettings { Market = "binance", CurrentTradingMode = "Trading", CurrentTradingInterval = 1,
                MarketAPI = "key", MarketAPISec = "secret" }, main);
            WatchedSymbol.Save(new WatchedSymbol { Symbol = "BTCUSDT", Factor = "1", Market = "binance" }, main);
            var parent = new TradeBot { Name = "parent", InitialQty = 1000m, InitialSymbol = "USDT", StrategyMode = (long)TradeBot.eStrategyMode.Rebalance };
            TradeBot.Save(parent, main);
            // 99.95 % of the funds: the buy overspends unless the order is sized for the fee and a fill above the round's price.
            TradeBotWeight.Save(new TradeBotWeight { BotId = parent.Id, Symbol = "BTCUSDT", WeightBps = 9995 }, main);
            var clone = new TradeBot { Name = "clone", InitialQty = 1000m, CurrentQty = 1000m, InitialSymbol = "USDT", CurrentState = 90,
                StrategyMode = (long)TradeBot.eStrategyMode.Rebalance, ParentBotId = parent.Id, PinnedSymbol = "BTCUSDT", RebalanceMinRounds = 0 };
            TradeBot.Save(clone, main);
            cloneId = clone.Id;
            // A previous process bought part and stopped before booking it: the round books it by reconciliation first,
            // then buys the rest with what that booking left.
            var lost = new MarketConnectionBinance(NullLogger.Instance).CreateOrder(MarketConnection.OrderSide.Buy, "BTCUSDT", 0.008m, 0m, 0f,
                new MelriVelSettings { MarketAPI = "key", MarketAPISec = "secret" }).GetAwaiter().GetResult();
            OrderReceipt.Init(main);
            LiveOrderIntentClaim.Init(main);
            LiveOrderIntentRepository.ReserveIntent(main, new OrderReceipt { Symbol = "BTCUSDT", OrderSide = "Buy", BotId = clone.Id,
                Market = "binance", IntentId = "rebalance-buy:lost", IntentKind = "rebalance-buy", OrderId = lost.OrderId, Status = "NEW" });
        });
        string main = run.Db.Connection("main");
        // At least 2 booked receipts, the lost buy and the round's own buy.
        await RunningApp.UntilAsync(() => OrderReceipt.GetAll(main).Count(r => r.BotId == cloneId && r.ReconciliationComplete) >= 2, TimeSpan.FromMinutes(1),
            "the lost buy and the round's buy were not both booked");
        foreach (var receipt in OrderReceipt.GetAll(main).Where(r => r.BotId == cloneId))
        {
            Assert.Equal(("FILLED", true), (receipt.Status, receipt.AppliedToBot));
            // Booking releases the intent's claim, freeing the slot for later orders.
            Assert.False(LiveOrderIntentClaim.GetByIntent(receipt.IntentId, main).Active);
        }
        var bot = TradeBot.GetById(cloneId, main);
        Assert.Equal("BTCUSDT", bot.StakedSymbol);
        // A current quantity of 0 or more shows the round's buy did not spend beyond what the lost
        // buy's booking left.
        Assert.True(bot.GetStakedPurchaseQty() > 0m && bot.GetCurrentQty() >= 0m);
    }
}
