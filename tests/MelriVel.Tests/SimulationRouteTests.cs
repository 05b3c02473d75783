/*
 * Drives the started program over HTTP to check the data validation, sample run, funnel tracking,
 * signal breakdown, beta check, live confirmation and pre-live health check routes. Most tests
 * first save an SMA bot and run a 120-candle BTCUSDT sample for it through SimulateSavedBotAsync.
 * They then call a route with the returned session id and compare the response with the trade logs
 * in the session database. Each test starts its own RunningApp. The collection attribute keeps
 * these tests from running in parallel with other tests in the RunningApp collection, and the
 * class fixture gives the health check a reachable market.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MelriVel.Data;
using RunningApp = MelriVel.Tests.BacktestRouteTests.RunningApp;

namespace MelriVel.Tests;

/// <summary>The simulation and deployment routes on the started program: scenario candles from the shipped CSVs, the health check against the market stand-in.</summary>
[Collection("RunningApp")]
public class SimulationRouteTests : IClassFixture<MarketStandInFixture>
{
    public SimulationRouteTests(MarketStandInFixture _) { }

    /// <summary>Saves an SMA bot and runs the BTC sample for it; returns the bot and the session.</summary>
    static async Task<(TradeBot Bot, string SessionId)> SimulateSavedBotAsync(RunningApp run)
    {
        // Bots and indicators are saved to the main database, while trade logs are read back from
        // the session database.
        var main = run.Db.Connection("main");
        var bot = new TradeBot { Name = "sma", InitialQty = 1000m, InitialSymbol = "USDT", MinDecisionRounds = 3, FrequencyRounds = 10 };
        TradeBot.Save(bot, main);
        // The bot's only indicator is SMA with factor 1000. The signal-breakdown test later checks
        // that SMA is not among the recommended indicators.
        TradeBotIndicator.Save(new TradeBotIndicator { BotId = bot.Id, IndicatorId = TradeBotIndicatorType.InTy_SimpleMovingAverage, IndicatorFactor = "1000" }, main);
        // The bot is reread from the database and hashed in the Simulation context. The deployment
        // tests hash the same bot again in the LiveBot context.
        var (status, body) = await run.PostAsync("/api/v1/simulate/run-sample", new { symbol = "BTCUSDT", durationCandles = 120, botId = bot.Id,
            botConfigHash = TradeBot.ComputeConfigHash(TradeBot.GetById(bot.Id, main), ConfigHashSourceContext.Simulation), marketRegime = "Bull" });
        // The body is passed as the failure message, so a non-OK response shows what the route
        // returned.
        Assert.True(status == HttpStatusCode.OK, body.ToString());
        return (bot, body.GetProperty("sessionId").GetString()!);
    }

    [Fact]
    public async Task ValidateDataPassesForAShippedSymbolAndFailsForAnUnknownOne()
    {
        await using var run = await RunningApp.StartAsync();
        // SOLUSDT has shipped sample data covering 60 candles. FOOUSDT has none, so the same
        // request fails with a lookback code.
        var (status, body) = await run.GetAsync("/api/v1/simulate/validate-data?symbol=SOLUSDT&durationCandles=60");
        Assert.Equal((HttpStatusCode.OK, "PASS"), (status, body.GetProperty("status").GetString()));

        (status, body) = await run.GetAsync("/api/v1/simulate/validate-data?symbol=FOOUSDT&durationCandles=60");
        Assert.Equal((HttpStatusCode.BadRequest, "FAIL"), (status, body.GetProperty("status").GetString()));
        Assert.Equal("INSUFFICIENT_DATA_LOOKBACK", body.GetProperty("failureCode").GetString());
    }

    [Fact]
    public async Task RunSampleLogsTheTradesOfItsSessionAndRefusesTooFewCandles()
    {
        await using var run = await RunningApp.StartAsync();
        // This request sends no bot id and no regime. The response's regime is still expected to
        // be Sideways, compared ignoring case.
        var (status, body) = await run.PostAsync("/api/v1/simulate/run-sample", new { symbol = "ETHUSDT", durationCandles = 120, isWizardRun = true });
        Assert.Equal(HttpStatusCode.OK, status);
        var logs = SimulatedTradesLog.GetAllForSession(body.GetProperty("sessionId").GetString()!, run.Db.Connection("session"));
        // Every log row that is not a Hold counts as a trade, and the count has to equal
        // totalTrades.
        var trades = logs.Count(l => l.Action != (long)SimulatedTradesLog.eAction.Hold);
        Assert.True(trades > 0);
        Assert.Equal(trades, body.GetProperty("totalTrades").GetInt32());
        // totalPnl has to equal the logs' PnL sum rounded to 8 decimals, so the route's total is
        // rounded the same way.
        Assert.Equal(decimal.Round(logs.Sum(l => l.PnlAmount), 8), body.GetProperty("totalPnl").GetDecimal());
        Assert.Equal("Sideways", body.GetProperty("marketRegime").GetString(), ignoreCase: true);

        (status, body) = await run.PostAsync("/api/v1/simulate/run-sample", new { symbol = "ETHUSDT", durationCandles = 30, marketRegime = "Bear" });
        // 30 candles is too few for ETHUSDT even when a regime is given, so the route answers 400
        // with INSUFFICIENT_DATA_LOOKBACK.
        Assert.Equal((HttpStatusCode.BadRequest, "INSUFFICIENT_DATA_LOOKBACK"), (status, body.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task TrackFunnelStepRecordsAStepWithoutATokenAndRefusesAMissingStep()
    {
        await using var run = await RunningApp.StartAsync();
        // This client is built from the base address alone and carries none of run.Http's default
        // headers. That shows the route works without a token.
        using var anonymous = new HttpClient { BaseAddress = run.Http.BaseAddress };
        using var response = await anonymous.PostAsJsonAsync("/api/v1/track-funnel-step",
            new { sessionId = "s-1", funnel_stage = "READINESS_VIEW", funnel_step = "CTA_CLICKED", is_success = true });
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        // The first step recorded for a new session id reports is_new_session as true.
        Assert.Equal(("TRACKED", true), (body.GetProperty("status").GetString(), body.GetProperty("is_new_session").GetBoolean()));
        Assert.Single(EngineeringBiFunnelDailyRecord.GetBySessionId("s-1", run.Db.Connection("session")));

        // With funnel_step and is_success left out, the request is refused with a 400.
        using var refused = await anonymous.PostAsJsonAsync("/api/v1/track-funnel-step", new { sessionId = "s-1", funnel_stage = "READINESS_VIEW" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    [Fact]
    public async Task SignalBreakdownSumsTheSessionAndRecommendsUnusedIndicatorsFromAnAnalysisOfTheBot()
    {
        await using var run = await RunningApp.StartAsync();
        var (bot, sessionId) = await SimulateSavedBotAsync(run);
        var (status, body) = await run.GetAsync($"/api/v1/simulation/signal-breakdown/{sessionId}?botId={bot.Id}&durationCandles=12");
        Assert.Equal(HttpStatusCode.OK, status);
        var logs = SimulatedTradesLog.GetAllForSession(sessionId, run.Db.Connection("session"));
        // The breakdown's pnlAmount values have to sum to the PnL of the session's Sell rows
        // alone.
        Assert.Equal(logs.Where(l => l.Action == (long)SimulatedTradesLog.eAction.Sell).Sum(l => l.PnlAmount),
            body.GetProperty("signalBreakdown").EnumerateArray().Sum(r => r.GetProperty("pnlAmount").GetDecimal()));
        var recommended = body.GetProperty("recommendedIndicators").EnumerateArray().Select(r => r.GetProperty("indicatorId").GetInt32()).ToList();
        // Between one and three indicators are recommended, and the bot's own SMA is never one of
        // them.
        Assert.True(recommended.Count is >= 1 and <= 3, body.ToString());
        Assert.DoesNotContain(TradeBotIndicatorType.InTy_SimpleMovingAverage, recommended);

        (status, body) = await run.GetAsync("/api/v1/simulation/signal-breakdown/no-such-session");
        // An unknown session id gives 404 with SESSION_NOT_FOUND; this call sends no botId.
        Assert.Equal((HttpStatusCode.NotFound, "SESSION_NOT_FOUND"), (status, body.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task SignalContributionDetailListsTheBuysAndSellsOfTheSession()
    {
        await using var run = await RunningApp.StartAsync();
        var (_, sessionId) = await SimulateSavedBotAsync(run);
        var (status, body) = await run.GetAsync($"/api/v1/simulation/signal-contribution-detail/{sessionId}");
        Assert.Equal(HttpStatusCode.OK, status);
        var logs = SimulatedTradesLog.GetAllForSession(sessionId, run.Db.Connection("session"));
        // Every non-Hold row, buy or sell, appears in trades, so the array length equals that
        // count.
        Assert.Equal(logs.Count(l => l.Action != (long)SimulatedTradesLog.eAction.Hold), body.GetProperty("trades").GetArrayLength());

        (status, body) = await run.GetAsync("/api/v1/simulation/signal-contribution-detail/no-such-session");
        Assert.Equal((HttpStatusCode.NotFound, "SESSION_NOT_FOUND"), (status, body.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task BetaCheckPassesASimulatedLowRiskBotOnAHealthyAnalyzerAndMissesAnUnknownSession()
    {
        await using var run = await RunningApp.StartAsync();
        var (bot, sessionId) = await SimulateSavedBotAsync(run);
        var (status, body) = await run.GetAsync($"/api/v1/deployment/beta-check/{sessionId}");
        // A freshly simulated SMA bot is expected to be beta-eligible; the body is the failure
        // message.
        Assert.True(status == HttpStatusCode.OK && body.GetProperty("isBetaEligible").GetBoolean(), body.ToString());

        (status, body) = await run.GetAsync("/api/v1/deployment/beta-check/no-such-session");
        // Even the 404 body carries isBetaEligible, set to false.
        Assert.Equal((HttpStatusCode.NotFound, false), (status, body.GetProperty("isBetaEligible").GetBoolean()));
    }

    [Fact]
    public async Task ConfirmLiveChecksTheHashIssuesATokenAndReportsIt()
    {
        await using var run = await RunningApp.StartAsync();
        var (bot, sessionId) = await SimulateSavedBotAsync(run);
        var hash = TradeBot.ComputeConfigHash(TradeBot.GetById(bot.Id, run.Db.Connection("main")), ConfigHashSourceContext.LiveBot);
        // Builds a confirm-live request for this bot and session with the given scope and hash, so
        // each call below varies only those two.
        object Request(string scope, string configHash) => new { botId = bot.Id, sessionId, scope, simulationBotConfigHash = configHash };

        // Prefixing "0" makes a hash that cannot equal the bot's, so the route answers
        // CREDENTIAL_MISMATCH.
        var (status, body) = await run.PostAsync("/api/v1/deployment/confirm-live", Request("HASH_ONLY", "0" + hash));
        Assert.Equal((HttpStatusCode.BadRequest, "CREDENTIAL_MISMATCH"), (status, body.GetProperty("code").GetString()));
        (status, body) = await run.PostAsync("/api/v1/deployment/confirm-live", Request("HASH_ONLY", hash));
        Assert.Equal((HttpStatusCode.OK, "HASH_VERIFIED"), (status, body.GetProperty("status").GetString()));
        (status, body) = await run.PostAsync("/api/v1/deployment/confirm-live", Request("TOKEN_ONLY", hash));
        // Before any FULL request has issued a token, TOKEN_ONLY answers 503 TOKEN_EXPIRED.
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "TOKEN_EXPIRED"), (status, body.GetProperty("status").GetString()));

        (status, body) = await run.PostAsync("/api/v1/deployment/confirm-live", Request("FULL", hash));
        Assert.True(status == HttpStatusCode.OK && body.GetProperty("status").GetString() == "DEPLOYMENT_READY", body.ToString());
        // The FULL scope issues the activation token. A TOKEN_ONLY call afterwards reports
        // TOKEN_VALID and returns the same token.
        var token = body.GetProperty("activationToken").GetString();
        (status, body) = await run.PostAsync("/api/v1/deployment/confirm-live", Request("TOKEN_ONLY", hash));
        Assert.Equal(("TOKEN_VALID", token), (body.GetProperty("status").GetString(), body.GetProperty("activationToken").GetString()));
    }

    [Fact]
    public async Task PreLiveHealthCheckReachesTheStandInMarketOnlyWithTheIssuedToken()
    {
        await using var run = await RunningApp.StartAsync();
        var (bot, sessionId) = await SimulateSavedBotAsync(run);
        var hash = TradeBot.ComputeConfigHash(TradeBot.GetById(bot.Id, run.Db.Connection("main")), ConfigHashSourceContext.LiveBot);
        // No scope is sent here, yet the response is read for an activation token that the
        // health-check calls below use.
        var (_, body) = await run.PostAsync("/api/v1/deployment/confirm-live", new { botId = bot.Id, sessionId, simulationBotConfigHash = hash });
        var token = body.GetProperty("activationToken").GetString()!;

        // A token with one extra character is refused outright with 400.
        var (status, refused) = await run.PostAsync("/api/v1/deployment/pre-live-health-check", new { activationToken = token + "x", sessionId, botId = bot.Id });
        Assert.Equal((HttpStatusCode.BadRequest, "HEALTH_CHECK_TOKEN_INVALID"), (status, refused.GetProperty("code").GetString()));

        (status, body) = await run.PostAsync("/api/v1/deployment/pre-live-health-check", new { activationToken = token, sessionId, botId = bot.Id });
        Assert.True(status == HttpStatusCode.OK && body.GetProperty("status").GetString() == "OK", body.ToString());
        // The passed checks must be exactly MarketTime then TradingSymbols, in that order; any
        // other check listed must have failed.
        Assert.Equal(["MarketTime", "TradingSymbols"], body.GetProperty("checks").EnumerateArray()
            .Where(c => c.GetProperty("passed").GetBoolean()).Select(c => c.GetProperty("name").GetString()));
    }
}
