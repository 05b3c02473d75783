using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using MelriVel.Data;
using Microsoft.AspNetCore.Builder;

namespace MelriVel.Tests;

/// <summary>The backtest routes on the started program (a bearer token from the sign-in stand-in), history from the market stand-in.</summary>
[Collection("RunningApp")]
public class BacktestRouteTests : IClassFixture<MarketStandInFixture>
{
    public BacktestRouteTests(MarketStandInFixture _) { }

    internal sealed class RunningApp : IAsyncDisposable
    {
        public readonly TestDatabase Db = new();
        public WebApplication App = null!;
        public HttpClient Http = null!;

        public static async Task<RunningApp> StartAsync()
        {
            var run = new RunningApp();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            run.App = Program.Build(["--urls", url, "--Logging:LogLevel:Default=Warning",
                "--ConnectionStrings:Main=" + run.Db.Connection("main"), "--ConnectionStrings:Session=" + run.Db.Connection("session"),
                "--ConnectionStrings:Alerts=" + run.Db.Connection("alerts")]);
            await run.App.StartAsync();
            run.Http = new HttpClient { BaseAddress = new Uri(url) };
            run.Http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", SignInToken.Issue(run.Db.Connection("main"), "tester", TimeSpan.FromMinutes(10)));
            return run;
        }

        public async Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(string route, object body)
        {
            using var response = await Http.PostAsJsonAsync(route, body);
            return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
        }

        public async ValueTask DisposeAsync()
        {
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
        Assert.Equal(152, options.GetProperty("frequencies").GetArrayLength());
        Assert.Equal(1_000_000, options.GetProperty("maxDataPoints").GetInt32());
        Assert.Equal([60, 120, 365], options.GetProperty("presets").EnumerateArray().Select(p => p.GetProperty("rangeDays").GetInt32()));

        using var anonymous = new HttpClient { BaseAddress = run.Http.BaseAddress };
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/v1/backtest/options")).StatusCode);
    }

    [Fact]
    public async Task StartRejectsAnUnsupportedFrequencyAndAnEmptyBotSelection()
    {
        await using var run = await RunningApp.StartAsync();
        var (status, body) = await run.PostAsync("/api/v1/backtest/start", new { frequencyMinutes = 61, rangeMinutes = 1440, botIds = new[] { 1 } });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("BACKTEST_REQUEST_INVALID", body.GetProperty("code").GetString());
        Assert.Contains("not a supported candle frequency", body.GetProperty("detail").GetString());

        (status, body) = await run.PostAsync("/api/v1/backtest/start", new { frequencyMinutes = 60, rangeMinutes = 1440, botIds = Array.Empty<int>() });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("at least one selected bot", body.GetProperty("detail").GetString());
    }

    [Fact]
    public async Task StartLoadsTheStandInHistoryThenABusyStartIsRefusedAndStopArchivesTheSession()
    {
        await using var run = await RunningApp.StartAsync();
        string main = run.Db.Connection("main"), session = run.Db.Connection("session");
        MelriVelSettings.Save(new MelriVelSettings { Market = "binance", CurrentTradingMode = "Stopped" }, main);
        var bot = new TradeBot { Name = "walker", InitialQty = 1000m, InitialSymbol = "USDT", MinDecisionRounds = 3, FrequencyRounds = 10 };
        TradeBot.Save(bot, main);
        TradeBotIndicator.Save(new TradeBotIndicator { BotId = bot.Id, IndicatorId = 5, IndicatorFactor = "1000" }, main);
        foreach (var symbol in new[] { "BTCUSDT", "ETHUSDT" })
            WatchedSymbol.Save(new WatchedSymbol { Symbol = symbol, Factor = "1", Market = "binance" }, main);
        var end = DateTime.UtcNow.Date.AddDays(-1);
        var request = new { frequencyMinutes = 60, startTimeUtc = end.AddDays(-2), endTimeUtc = end, botIds = new[] { (int)bot.Id },
            botAmounts = new[] { new { botId = bot.Id, initialQty = 500m } } };

        var (status, body) = await run.PostAsync("/api/v1/backtest/start", request);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Committed", body.GetProperty("state").GetString());
        Assert.Equal("Backtesting", MelriVelSettings.Get(main).CurrentTradingMode);
        Assert.Equal(["BTCUSDT", "ETHUSDT"], BacktestRunCandle.GetSymbols(session).Order());
        // 48 hourly rounds to replay after the warm-up the DMI indicator needs (14 + 3 candles).
        var feedTimes = BacktestRunCandle.GetTimeline(session);
        Assert.Equal(48, feedTimes.Count(t => t >= new DateTimeOffset(end.AddDays(-2)).ToUnixTimeMilliseconds()));
        Assert.True(feedTimes.Length - 48 >= 17);
        Assert.Equal(500m, TradeBot.GetById(bot.Id, main).InitialQty);

        (status, body) = await run.PostAsync("/api/v1/backtest/start", request);
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("BACKTEST_SESSION_BUSY", body.GetProperty("code").GetString());

        (status, _) = await run.PostAsync("/api/v1/backtest/stop", new { StopAndKill = true });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Stopped", MelriVelSettings.Get(main).CurrentTradingMode);
        var archived = Program.melriVel!.AnalyzerEngine!.GetSessionData(Program.melriVel.AnalyzerEngine.LastArchivedSessionFile);
        var info = Assert.Single(archived.sessionInfo);
        Assert.Equal((bot.Id, 1L, 60L, 500m), (info.BotId, info.IsBacktest, info.FrequencyMinutes, info.InitialFunds));
        Assert.Empty(BacktestRunCandle.GetSymbols(session));
    }
}
