/*
 * Admits and arms a backtest replay for the analyzer. StartBacktest first checks the request, any
 * pending market purge, the trading mode, the time range, cost settings, selected bots and watched
 * symbols before touching shared state. It then plans how far back history must be fetched so
 * every selected indicator has its warm-up candles, and checks that depth against the provider's
 * history limit for both the requested range and the warm-up start. Only after the histories load,
 * and the feed confirms enough trading and warm-up candles, does it commit: bot states, settings,
 * the run context and many per-run fields are reset, a checkpoint is saved and the analyzer loop
 * is woken. Each refusal is returned as a formatted error string, and refusals after history
 * loading clear the session database first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelriVel.Data;
using MelriVel.Services;
using MelriVel.Services.Backtest;
using MelriVel.ViewModels;
using Microsoft.Extensions.Logging;

namespace MelriVel;

public partial class Analyzer
{
    // Validates the request, plans the indicator warm-up window against the
    // provider's history depth, loads the replay history and arms the
    // backtest session. Returns an empty string on success, otherwise a
    // formatted backtest error.
    public async Task<string> StartBacktest(
        BacktestStartViewModel req,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is honoured before any check runs, so a cancelled caller gets an exception
        // rather than an error string.
        cancellationToken.ThrowIfCancellationRequested();
        if (req == null)
        {
            return FormatBacktestError(BACKTEST_REQUEST_INVALID_CODE, "Backtest request is required.");
        }

        // This comes before the frequency purge below, so cached data from a market change is
        // settled before any candles are cleared for the new frequency.
        if (!DrainPendingMarketPurge())
        {
            return FormatBacktestError(
                SETTINGS_PURGE_INCOMPLETE_CODE,
                "A previous market change is still clearing cached data.");
        }

        // The frequency must come from the candle ladder; anything else is refused before the cap
        // and window calculations that take it as input.
        if (!CandleFrequencyLadder.IsSupported(req.frequencyMinutes))
        {
            return FormatBacktestError(
                BACKTEST_REQUEST_INVALID_CODE,
                $"Backtest frequency {req.frequencyMinutes} is not a supported candle frequency. " +
                $"Supported frequencies are {CandleFrequencyLadder.SupportedRangeDescription}.");
        }

        // The mode is read from stored settings first, then from the in-memory settings, and is
        // treated as Stopped when both are missing; any other mode blocks the backtest.
        string activeMode =
            MelriVelSettings.Get(dbConnectionString)?.CurrentTradingMode ??
            settings?.CurrentTradingMode ??
            MelriVelSettings.TradingMode.Stopped.ToString();
        if (activeMode != MelriVelSettings.TradingMode.Stopped.ToString())
        {
            return FormatBacktestError(
                BACKTEST_SESSION_BUSY_CODE,
                $"A {activeMode} session is already running. Stop it before starting a backtest.");
        }

        // Candles stored for a different frequency are cleared before the new run; if the purge
        // fails, the run stops rather than continuing with candles from the previous frequency.
        if (!PurgeSymbolHistoryOnFrequencyChange(req.frequencyMinutes))
        {
            return FormatBacktestError(
                SETTINGS_PURGE_INCOMPLETE_CODE,
                "Could not clear candles from the previous session frequency.");
        }

        DateTime? requestedStartUtc = null;
        DateTime? requestedEndUtc = null;
        // An explicit window is used only when both ends are given; if either is missing, the
        // request's own rangeMinutes is kept and the window is later anchored at the current time.
        if (req.startTimeUtc.HasValue && req.endTimeUtc.HasValue)
        {
            requestedStartUtc = NormalizeToUtc(req.startTimeUtc.Value);
            requestedEndUtc = NormalizeToUtc(req.endTimeUtc.Value);
            DateTime nowUtc = DateTime.UtcNow;
            // An end time in the future is pulled back to now, so the range only covers candles
            // that can already exist.
            if (requestedEndUtc.Value > nowUtc)
            {
                requestedEndUtc = nowUtc;
            }

            if (requestedEndUtc.Value <= requestedStartUtc.Value)
            {
                return FormatBacktestError(
                    BACKTEST_REQUEST_INVALID_CODE,
                    "Backtest end time must be after the start time.");
            }

            // The range is rounded up to whole minutes: 10:00:00 to 10:02:30 is 2.5 minutes and
            // becomes a rangeMinutes of 3. This overwrites any rangeMinutes the caller sent.
            req.rangeMinutes = (long)Math.Ceiling(
                (requestedEndUtc.Value - requestedStartUtc.Value).TotalMinutes);
        }

        // Applies to both paths: a caller-supplied range, or one derived above, which is at least
        // 1 because the end is strictly after the start.
        if (req.rangeMinutes <= 0L)
        {
            return FormatBacktestError(
                BACKTEST_REQUEST_INVALID_CODE,
                "Backtest range must be greater than zero minutes.");
        }

        // An absent window is allowed and falls back to a default later; only an explicit zero or
        // negative value is rejected.
        if (req.windowCandles.HasValue && req.windowCandles.Value <= 0)
        {
            return FormatBacktestError(
                BACKTEST_REQUEST_INVALID_CODE,
                "Backtest window must be greater than zero candles.");
        }

        // Missing costs default to 10 basis points of fees and 5 of slippage; defaults and
        // explicit values go through the same range check.
        int feeBps = req.feeBps ?? 10;
        int slippageBps = req.slippageBps ?? 5;
        if (!BacktestExecutionCostModel.IsValidBps(feeBps))
        {
            return FormatBacktestError(
                BACKTEST_REQUEST_INVALID_CODE,
                $"Backtest feeBps must be between 0 and {BacktestExecutionCostModel.MaxBps}.");
        }

        if (!BacktestExecutionCostModel.IsValidBps(slippageBps))
        {
            return FormatBacktestError(
                BACKTEST_REQUEST_INVALID_CODE,
                $"Backtest slippageBps must be between 0 and {BacktestExecutionCostModel.MaxBps}.");
        }

        // The stored settings are read again and kept as storedSettings. They later supply the
        // market name, replace the in-memory settings and become the base of the saved backtest
        // settings; the mode check here mirrors the one above.
        MelriVelSettings? storedSettings = MelriVelSettings.Get(dbConnectionString);
        string currentMode =
            storedSettings?.CurrentTradingMode ??
            settings?.CurrentTradingMode ??
            MelriVelSettings.TradingMode.Stopped.ToString();
        if (currentMode != MelriVelSettings.TradingMode.Stopped.ToString())
        {
            return FormatBacktestError(
                BACKTEST_SESSION_BUSY_CODE,
                $"A {currentMode} session is already running. Stop it before starting a backtest.");
        }

        // Range errors thrown by the granularity or market helpers inside this block become
        // invalid-request errors instead of escaping to the caller.
        try
        {
            // The cap limits how many candles the range may yield at the chosen frequency, so an
            // oversized range stops before any history is requested.
            if (!BacktestGranularity.IsWithinCap(req.rangeMinutes, req.frequencyMinutes))
            {
                return FormatBacktestError(
                    BACKTEST_RANGE_EXCEEDS_CAP_CODE,
                    $"Backtest range exceeds the {BacktestGranularity.MaxDataPoints:N0}-candle cap for a {req.frequencyMinutes}-minute interval.");
            }

            MarketConnection rangeMarket = GetMarketConnection();
            // A null limit means the provider's depth is unbounded, and the check is skipped.
            int? maxHistoryCandles = rangeMarket.GetMaxHistoryCandles();
            if (maxHistoryCandles.HasValue)
            {
                int fetchIntervalMinutes = ResolveBacktestFetchIntervalMinutes(
                    req.frequencyMinutes,
                    rangeMarket.GetSupportedCandleIntervalsMinutes());
                // Depth is counted from now back to the range start, not just over the range
                // length, because the provider only serves its most recent candles. For example, a
                // range starting 2,880 minutes ago at a 5-minute fetch interval reaches back 576
                // candles, which fails against a limit of 500.
                DateTime rangeStartUtc =
                    requestedStartUtc ?? DateTime.UtcNow.AddMinutes(-req.rangeMinutes);
                long reachBackCandles = (long)Math.Ceiling(
                    Math.Max(0d, (DateTime.UtcNow - rangeStartUtc).TotalMinutes) / fetchIntervalMinutes);
                if (reachBackCandles > maxHistoryCandles.Value)
                {
                    return FormatBacktestError(
                        BACKTEST_HISTORY_DEPTH_EXCEEDED_CODE,
                        $"{rangeMarket.Market} only provides the most recent {maxHistoryCandles.Value:N0} candles at {ResolveBacktestInterval(fetchIntervalMinutes)} " +
                        $"(the requested range reaches back {reachBackCandles:N0}) — shorten the range or pick a coarser frequency.");
                }
            }
        }
        catch (ArgumentOutOfRangeException ex)
        {
            return FormatBacktestError(BACKTEST_REQUEST_INVALID_CODE, ex.Message);
        }

        // Duplicate ids are removed and a null list becomes empty, so selecting the same bot twice
        // counts once.
        int[] selectedBotIds = (req.botIds ?? Array.Empty<int>()).Distinct().ToArray();
        if (selectedBotIds.Length == 0)
        {
            return FormatBacktestError(
                BACKTEST_REQUEST_INVALID_CODE,
                "Backtest requires at least one selected bot.");
        }

        List<TradeBot> allBots = TradeBot.GetAll(dbConnectionString) ?? new List<TradeBot>();
        List<TradeBot> selectedBots = allBots
            .Where(b => selectedBotIds.Any(id => id == b.Id))
            .ToList();
        // Because ids were de-duplicated, a count mismatch means the stored bots don't match the
        // selection one for one. For example, ids 3, 3, 7 become 3 and 7; if only bot 3 exists,
        // the counts 1 and 2 differ.
        if (selectedBots.Count != selectedBotIds.Length)
        {
            return FormatBacktestError(
                BACKTEST_REQUEST_INVALID_CODE,
                "Backtest could not find every selected bot.");
        }

        string? gridError = ValidateGridBots(selectedBots, null);
        if (gridError != null)
        {
            return FormatBacktestError(BACKTEST_REQUEST_INVALID_CODE, gridError);
        }

        Dictionary<long, List<TradeBotIndicator>> indicatorsByBotId;
        AnalyzerWarmupRequirementResolution warmupRequirement;
        try
        {
            // Indicators are loaded per bot and keyed by bot id; the same map feeds both the
            // warm-up resolver and the history window resolver below.
            indicatorsByBotId = selectedBots.ToDictionary(
                b => b.Id,
                b => TradeBotIndicator.GetAllForBot(b.Id, dbConnectionString));
            // An invalid indicator configuration surfaces here as ArgumentOutOfRangeException and
            // is reported under its own warm-up error code.
            warmupRequirement = AnalyzerWarmupRequirementResolver.Resolve(
                selectedBots,
                indicatorsByBotId,
                null);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            return FormatBacktestError("ANALYZER_WARMUP_REQUIREMENT_INVALID", ex.Message);
        }

        // The admission floor is what every selected indicator needs; the
        // desired count may reach further to fill the history window.
        int requiredCandles = Math.Max(1, warmupRequirement.RequiredCandles);
        MarketConnection market = GetMarketConnection();
        // The fetch interval is resolved from the provider's supported intervals and, together
        // with the trailing page size, sets the live window that the history planner fills.
        int fetchInterval = CandleAggregation.ResolveFetchIntervalMinutes(
            req.frequencyMinutes,
            market.GetSupportedCandleIntervalsMinutes());
        int liveWindowCandles = MarketConnection.ResolveLiveWindowCandles(
            req.frequencyMinutes,
            fetchInterval,
            BACKTEST_HISTORY_TRAILING_REFRESH_PAGE_CANDLES);
        var historyWindow = AnalyzerHistoryWindowResolver.Resolve(
            warmupRequirement,
            selectedBots,
            indicatorsByBotId,
            liveWindowCandles);
        // The desired count is never below the admission floor. With a floor of 50, a round fetch
        // of 200 plans 200 candles, while a round fetch of 30 still plans 50.
        int desiredCandles = Math.Max(requiredCandles, historyWindow.RoundFetchCandles);
        LogWarmupRequirement(AnalyzerRunMode.Backtest, req.frequencyMinutes, warmupRequirement, desiredCandles);
        LogHistoryWindowPlan(AnalyzerRunMode.Backtest, historyWindow);

        // At least one scored point must fall inside the range at this frequency before any
        // history is loaded.
        long pointCount = BacktestGranularity.ResolvePointCount(req.rangeMinutes, req.frequencyMinutes);
        long minimumScoredCandles = 1L;
        if (pointCount < minimumScoredCandles)
        {
            return FormatBacktestError(
                BACKTEST_INSUFFICIENT_LOOKBACK_CODE,
                $"Backtest requires at least {minimumScoredCandles} scored candle(s), but the selected range provides {pointCount}.");
        }

        // The replay window must hold one more candle than the desired history and never fewer
        // than the granularity minimum. For example, 200 desired candles give a floor of 201, and
        // the requested or default window is clamped between that floor and the maximum.
        int minimumWindowCandles = Math.Max(desiredCandles + 1, BacktestGranularity.MinWindowCandles);
        int windowCandles = Math.Clamp(
            req.windowCandles ?? BACKTEST_HISTORY_TRAILING_REFRESH_PAGE_CANDLES,
            minimumWindowCandles,
            BacktestGranularity.MaxWindowCandles);

        // The market name comes from stored settings when present, then from the in-memory
        // settings, and is otherwise an empty string.
        string marketName = storedSettings?.Market ?? settings?.Market ?? string.Empty;
        if (storedSettings != null)
        {
            // From here on the in-memory settings follow the stored copy, so later reads see the
            // database values.
            settings = storedSettings;
        }

        // Ordering by symbol fixes the symbol order that the feed and backtestSymbolOrder use for
        // every round.
        List<WatchedSymbol> watched = (await ResolveWatchedSymbolsAsync(
                WatchedSymbol.GetAllForMarket(marketName, dbConnectionString),
                marketName,
                cancellationToken,
                "StartBacktest"))
            .OrderBy(w => w.Symbol)
            .ToList();
        if (watched.Count == 0)
        {
            return FormatBacktestError(
                BACKTEST_REQUEST_INVALID_CODE,
                "Backtest requires at least one watched symbol.");
        }

        // Per-bot starting quantities are applied to the loaded bot objects before validation. Ids
        // with no matching bot are ignored, and a change only reaches the database if that bot is
        // saved later.
        if (req.botAmounts != null)
        {
            foreach (BotAmount amount in req.botAmounts)
            {
                TradeBot? bot = allBots.FirstOrDefault(b => b.Id == amount.botId);
                if (bot != null)
                {
                    bot.InitialQty = amount.initialQty;
                }
            }
        }

        // Rebalance bots are checked against the full bot list, the selection and the watched
        // symbols before any history is fetched.
        string? rebalanceError = ValidateRebalanceSelection(allBots, selectedBotIds, watched);
        if (rebalanceError != null)
        {
            return FormatBacktestError(BACKTEST_REQUEST_INVALID_CODE, rebalanceError);
        }

        var interval = ResolveBacktestInterval(req.frequencyMinutes);
        // Without an explicit window, the trading range ends now and starts rangeMinutes earlier.
        DateTime endUtc = requestedEndUtc ?? DateTime.UtcNow;
        DateTime startUtc = requestedStartUtc ?? endUtc.AddMinutes(-req.rangeMinutes);

        MarketConnection warmupMarket = GetMarketConnection();
        WarmupWindowPlan admissionWindow;
        WarmupWindowPlan targetWindow;
        try
        {
            // Session-based markets plan warm-up from provider session times, bounded by the
            // resolved depth; other markets are planned without session data.
            if (warmupMarket.IsSessionBased)
            {
                var depthBound = ResolveWarmupDepthBound(warmupMarket, req.frequencyMinutes);
                admissionWindow = await AnalyzerWarmupWindowPlanner.PlanSessionAwareAsync(
                    startUtc,
                    requiredCandles,
                    req.frequencyMinutes,
                    (fromUtc, toUtc, ct) => warmupMarket.GetMarketSessionsAsync(fromUtc, toUtc, ct),
                    depthBound,
                    cancellationToken);
                // When the desired count equals the floor, the admission plan is reused instead of
                // being planned a second time.
                targetWindow = desiredCandles == requiredCandles
                    ? admissionWindow
                    : await AnalyzerWarmupWindowPlanner.PlanSessionAwareAsync(
                        startUtc,
                        desiredCandles,
                        req.frequencyMinutes,
                        (fromUtc, toUtc, ct) => warmupMarket.GetMarketSessionsAsync(fromUtc, toUtc, ct),
                        depthBound,
                        cancellationToken);
            }
            else
            {
                admissionWindow = AnalyzerWarmupWindowPlanner.PlanContinuous(
                    startUtc,
                    requiredCandles,
                    req.frequencyMinutes);
                targetWindow = desiredCandles == requiredCandles
                    ? admissionWindow
                    : AnalyzerWarmupWindowPlanner.PlanContinuous(startUtc, desiredCandles, req.frequencyMinutes);
            }
        }
        catch (ArgumentOutOfRangeException ex)
        {
            return FormatBacktestError(BACKTEST_REQUEST_INVALID_CODE, ex.Message);
        }

        LogWarmupWindow(AnalyzerRunMode.Backtest, targetWindow);
        // The admission floor must be fully reachable and failing it is fatal, unlike the desired
        // target, which may fall short.
        if (!admissionWindow.IsSatisfied)
        {
            return FormatBacktestError(
                "ANALYZER_WARMUP_PROVIDER_DEPTH_EXCEEDED",
                $"The selected bots require {requiredCandles} admission candle(s) at {req.frequencyMinutes} minute(s) " +
                $"({warmupRequirement.Dominant.Describe()}), but only {admissionWindow.EligibleBucketsFound} are reachable before {startUtc:yyyy-MM-dd HH:mm} UTC. Choose a later start, a coarser frequency, or a smaller indicator window.");
        }

        // The deeper target start is used when the target plan is satisfied or found at least as
        // many buckets as the floor; otherwise the fetch falls back to the admission start, so the
        // floor is still met.
        DateTime warmupFetchStartUtc =
            targetWindow.IsSatisfied || targetWindow.EligibleBucketsFound >= requiredCandles
                ? targetWindow.WarmupFetchStartUtc
                : admissionWindow.WarmupFetchStartUtc;

        int? providerMaxCandles = warmupMarket.GetMaxHistoryCandles();
        if (providerMaxCandles.HasValue)
        {
            int providerInterval = ResolveBacktestFetchIntervalMinutes(
                req.frequencyMinutes,
                warmupMarket.GetSupportedCandleIntervalsMinutes());
            DateTime nowUtc = DateTime.UtcNow;
            // Reach is measured from now in provider-interval candles, so it grows the earlier the
            // admission start lies, not with the range length.
            long admissionReach = (long)Math.Ceiling(
                Math.Max(0d, (nowUtc - admissionWindow.WarmupFetchStartUtc).TotalMinutes) / providerInterval);
            if (admissionReach > providerMaxCandles.Value)
            {
                return FormatBacktestError(
                    "ANALYZER_WARMUP_PROVIDER_DEPTH_EXCEEDED",
                    $"{warmupMarket.Market} only provides the most recent {providerMaxCandles.Value:N0} candles at {ResolveBacktestInterval(providerInterval)}, but the required {requiredCandles}-candle qualification floor " +
                    $"({warmupRequirement.Dominant.Describe()}) pushes the fetch back {admissionReach:N0} — choose a later start, " +
                    "a coarser frequency, or a smaller indicator window.");
            }

            // The admission floor is reachable; only the desired history is
            // trimmed to what the provider still serves.
            if ((long)Math.Ceiling(
                    Math.Max(0d, (nowUtc - warmupFetchStartUtc).TotalMinutes) / providerInterval) >
                providerMaxCandles.Value)
            {
                // The fetch start moves to the oldest candle the provider still serves, so 1,000
                // candles at 5 minutes is 5,000 minutes before now; the later of that point and
                // the planned start is kept.
                DateTime providerDepthStartUtc =
                    nowUtc.AddMinutes(-(double)providerMaxCandles.Value * providerInterval);
                warmupFetchStartUtc = providerDepthStartUtc > warmupFetchStartUtc
                    ? providerDepthStartUtc
                    : warmupFetchStartUtc;
                logger.LogInformation(
                    "Backtest history target of {DesiredCandles} candle(s) was capped by provider depth; continuing with best-effort history because the {RequiredCandles}-candle admission floor is reachable.",
                    desiredCandles,
                    requiredCandles);
            }
        }

        // Session data and per-run fields are cleared before loading, so nothing from a previous
        // run mixes with the new histories.
        ClearSessionDB();
        backtestSkippedSymbols = new List<BacktestSkippedSymbol>();
        backtestRunId = string.Empty;
        sessionSeedCandles = 0;
        currentWarmupPlan = null;
        startupReporter.Clear();

        List<BacktestSkippedSymbol> skipped;
        try
        {
            // These fields mark the analyzer as loading history; the finally block below restores
            // them whatever the outcome.
            loadingBacktestHistory = true;
            currentStatus = StatusType.GettingSymbols;
            currentComms = CommStatusType.NetReading;
            skipped = await FetchBacktestHistoriesForWatchedSymbols(
                watched,
                warmupFetchStartUtc,
                startUtc,
                endUtc,
                interval,
                requiredCandles,
                desiredCandles,
                req.frequencyMinutes,
                cancellationToken);
            // A cancellation that arrives just as the fetch completes is still honoured before the
            // results are used.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // On cancellation, the partly loaded session and the run identity are cleared and the
            // exception is rethrown to the caller.
            ClearSessionDB();
            backtestSkippedSymbols = new List<BacktestSkippedSymbol>();
            backtestRunId = string.Empty;
            throw;
        }
        catch (DataIntegrityException ex)
        {
            // A data validation failure clears the stored run candles and is returned as an error,
            // using the exception's code when it has one and FAILED_DATA_VALIDATION otherwise.
            BacktestRunCandle.Clear(dbSessionConnectionString);
            logger.LogError(ex, "StartBacktest validation failed: " + ex.Message);
            return FormatBacktestError(
                string.IsNullOrWhiteSpace(ex.ValidationFailureCode)
                    ? "FAILED_DATA_VALIDATION"
                    : ex.ValidationFailureCode,
                ex.Message);
        }
        finally
        {
            loadingBacktestHistory = false;
            currentComms = CommStatusType.NoIO;
            // The status returns to Idle only if loading left it at GettingSymbols, so any other
            // status set during the fetch is kept.
            if (currentStatus == StatusType.GettingSymbols)
            {
                currentStatus = StatusType.Idle;
            }
        }

        // Loaded symbols are the watched ones whose exact symbol string has no skip entry.
        List<WatchedSymbol> loadedSymbols = watched
            .Where(w => !skipped.Any(s => s.Symbol == w.Symbol))
            .ToList();
        if (loadedSymbols.Count == 0)
        {
            ClearSessionDB();
            string skippedSummary = string.Join("; ", skipped.Select(s => s.Symbol + " (" + s.Reason + ")"));
            // The warm-up code is chosen when any skip reason mentions a required warm-up candle,
            // ignoring case; otherwise the general history-unavailable code is used. The message
            // lists every skipped symbol with its reason.
            return FormatBacktestError(
                skipped.Any(s => s.Reason.Contains("required warm-up candle", StringComparison.OrdinalIgnoreCase))
                    ? "ANALYZER_WARMUP_HISTORY_UNAVAILABLE"
                    : BACKTEST_HISTORY_UNAVAILABLE_CODE,
                $"No watched symbol has historical data in the selected window ({startUtc:yyyy-MM-dd HH:mm}–{endUtc:yyyy-MM-dd HH:mm} UTC). Skipped: {skippedSummary}. Choose a later window or shorten the range.");
        }

        // Even with some symbols loaded, the selected bots are still checked against the skipped
        // list, and any error clears the session.
        string? skippedError = ValidateSelectedBotsAgainstSkipped(allBots, selectedBotIds, watched, skipped);
        if (skippedError != null)
        {
            ClearSessionDB();
            return FormatBacktestError(BACKTEST_HISTORY_UNAVAILABLE_CODE, skippedError);
        }

        ReportSymbolRetrievalProgress(new SymbolRetrievalProgress(
            SymbolRetrievalPhase.BuildingFeed,
            loadedSymbols.Count,
            loadedSymbols.Count,
            0,
            skipped.Count,
            string.Empty,
            0L));
        // The feed is built from the stored session candles for the loaded symbols only, using the
        // replay window size chosen above.
        BacktestFeed feed = BacktestFeed.FromCheckpoint(
            dbSessionConnectionString,
            windowCandles,
            loadedSymbols.Select(w => w.Symbol).ToArray(),
            true);
        // SpecifyKind marks the start as UTC before conversion, so the DateTimeOffset does not
        // apply the local offset.
        long tradingStartMs = new DateTimeOffset(DateTime.SpecifyKind(startUtc, DateTimeKind.Utc))
            .ToUnixTimeMilliseconds();
        // The returned count is the number of warm-up candles before the trading start;
        // TotalCandles is then checked for candles inside the window.
        int warmupCandlesLoaded = feed.SetTradingStart(tradingStartMs);
        if (feed.TotalCandles < minimumScoredCandles)
        {
            ClearSessionDB();
            return FormatBacktestError(
                BACKTEST_INSUFFICIENT_LOOKBACK_CODE,
                $"Backtest requires at least {minimumScoredCandles} candle(s) inside the selected trading window, " +
                $"but only {feed.TotalCandles} were loaded (plus {warmupCandlesLoaded} warm-up candle(s) before it).");
        }

        // The floor is checked again against what actually loaded, since planning only showed that
        // the candles were reachable.
        if (warmupCandlesLoaded < requiredCandles)
        {
            ClearSessionDB();
            return FormatBacktestError(
                "ANALYZER_WARMUP_HISTORY_UNAVAILABLE",
                $"The selected bots need {requiredCandles} warm-up candle(s) before {startUtc:yyyy-MM-dd HH:mm} UTC " +
                $"({warmupRequirement.Dominant.Describe()}), but only {warmupCandlesLoaded} were available.");
        }

        // This is the last cancellation check before the commit phase; past this point the method
        // changes bots and settings without checking the token again.
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            ClearSessionDB();
            backtestSkippedSymbols = new List<BacktestSkippedSymbol>();
            backtestRunId = string.Empty;
            throw;
        }

        EnterLifecycleCommitPhase();
        backtestSkippedSymbols = skipped;
        // The run id joins the current UTC ticks in hex to the first 8 hex digits of a new GUID.
        backtestRunId = $"{DateTime.UtcNow.Ticks:x}-{Guid.NewGuid().ToString("N").Substring(0, 8)}";
        if (skipped.Count > 0)
        {
            foreach (BacktestSkippedSymbol skippedSymbol in skipped)
            {
                logger.LogWarning(
                    "Backtest skipped watched symbol " + skippedSymbol.Symbol + ": " + skippedSymbol.Reason);
            }

            logger.LogWarning(
                $"Backtest started with {loadedSymbols.Count} of {watched.Count} watched symbols; skipped {skipped.Count}: {string.Join(", ", skipped.Select(s => s.Symbol))}.");
        }

        // The planned-warm-up event carries the new run id, the floor, the desired count, the
        // fetch start and the symbol counts.
        logger.LogInformation(WarmupTelemetry.Planned(new WarmupPlannedEvent(
            backtestRunId,
            AnalyzerRunMode.Backtest,
            DateTime.SpecifyKind(startUtc, DateTimeKind.Utc),
            DateTime.SpecifyKind(endUtc, DateTimeKind.Utc),
            req.frequencyMinutes,
            requiredCandles,
            warmupRequirement.Dominant,
            ResolveDominantWarmupBotId(warmupRequirement),
            DateTime.SpecifyKind(warmupFetchStartUtc, DateTimeKind.Utc),
            watched.Count,
            loadedSymbols.Count,
            skipped.Count,
            -1,
            desiredCandles)));

        // Selected bots move to state 1 and all others to 0. A selected bot is reset to its
        // initial values and saved unless its previous state was 90; other bots are saved only
        // when their state changed.
        foreach (TradeBot bot in allBots)
        {
            long previousState = bot.CurrentState;
            if (selectedBotIds.Any(id => id == bot.Id))
            {
                bot.CurrentState = 1L;
            }
            else
            {
                bot.CurrentState = 0L;
            }

            if (bot.CurrentState == 1L && previousState != 90L)
            {
                bot.ResetToInitial();
                TradeBot.Save(bot, dbConnectionString);
            }
            else if (previousState != bot.CurrentState)
            {
                TradeBot.Save(bot, dbConnectionString);
            }
        }

        // A replication error returns after bot states were saved but before the settings switch
        // to Backtesting mode.
        string? replicateError = ReplicateRebalanceBots(allBots, selectedBotIds, loadedSymbols, true);
        if (replicateError != null)
        {
            return FormatBacktestError(BACKTEST_REQUEST_INVALID_CODE, replicateError);
        }

        ConfigureSessionBuyHoldBenchmark(allBots, selectedBotIds, loadedSymbols);
        // The session store tracks only bots in state 1 or 90.
        var sessionStore = new BacktestSessionStore(500, dbSessionConnectionString);
        sessionStore.TrackBots(allBots.Where(b => b.CurrentState == 1L || b.CurrentState == 90L));

        // Without stored settings a new settings object is created; either way the mode, interval
        // and run period are saved and become the in-memory settings.
        MelriVelSettings backtestSettings = storedSettings ?? new MelriVelSettings();
        backtestSettings.CurrentTradingMode = MelriVelSettings.TradingMode.Backtesting.ToString();
        backtestSettings.CurrentTradingInterval = req.frequencyMinutes;
        backtestSettings.CurrentTradingRunPeriod = req.rangeMinutes;
        MelriVelSettings.Save(backtestSettings, dbConnectionString);
        settings = backtestSettings;

        // The context carries the feed, the window, the UTC times, the cost settings, the session
        // store, the fetch start and the history window plan that the replay rounds read.
        backtestRunContext = new BacktestRunContext(
            feed,
            requiredCandles,
            windowCandles,
            req.frequencyMinutes,
            interval,
            DateTime.SpecifyKind(startUtc, DateTimeKind.Utc),
            DateTime.SpecifyKind(endUtc, DateTimeKind.Utc),
            TimeSpan.FromMinutes(req.frequencyMinutes),
            sessionStore,
            feeBps,
            slippageBps,
            DateTime.SpecifyKind(warmupFetchStartUtc, DateTimeKind.Utc),
            requiredCandles,
            historyWindow,
            true);
        // Per-run counters, caches and per-bot maps are reset so the first replay round starts
        // from a clean state.
        currentWarmupPlan = warmupRequirement;
        iteration = 0L;
        lastRun = DateTime.Now;
        sessionStartedAt = DateTime.Now;
        backtestSymbolOrder = loadedSymbols.Select(w => w.Symbol).ToList();
        regimeUniverse = RegimeSymbolUniverse.FromWatched(watched);
        lastArchivedSessionFile = string.Empty;
        monitorRoundCount = 0L;
        monitorRoundAttemptSequence = 0L;
        currentMonitorAttemptDiscriminator = string.Empty;
        ForceResetStopRequest();
        predictionWorkCounters.Reset();
        predictionWarmupStore.Clear();
        missingHistorySymbols = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        tradingBoundaryLogged = false;
        rebalanceLastTradeRoundByBotId.Clear();
        gridResolvedRangeByBotId.Clear();
        botEngines.Clear();
        lastEquitySnapshotByBotId.Clear();
        historyWindowFallbackLogged.Clear();
        mlContext = null;
        ConfigureBenchmarkCaptureResolution(backtestRunContext);
        // The checkpoint is saved after the context and the benchmark resolution are set, so it
        // reflects the armed run.
        SaveBacktestCheckpoint(backtestRunContext);

        startupReporter.SetRun(backtestRunId, AnalyzerRunMode.Backtest);
        string startupDetail = loadedSymbols.Count == 1
            ? "1 qualified symbol ready; preparing the first replay round."
            : $"{loadedSymbols.Count} qualified symbols ready; preparing the first replay round.";
        startupReporter.BeginPhase(RunStartupPhase.PreparingBacktest, 0, "", startupDetail);
        // Waking the analyzer lets its loop start replay rounds, and the empty string tells the
        // caller the backtest was armed.
        SignalAnalyzerWake();
        return "";
    }
}
