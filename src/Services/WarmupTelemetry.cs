/*
 * Formats analyzer startup and warmup events as single-line, space-separated Key=Value log
 * messages, each starting with one of the event-name constants. Every method is a pure formatter
 * over its arguments; the class holds no state. Methods taking an event object reject null with
 * ArgumentNullException. Three private helpers keep fields parseable: Value writes "none" for
 * blank text, Timestamp writes round-trip ISO text or "none", and Quote wraps free text in double
 * quotes so spaces stay inside one field.
 */
using System;

namespace MelriVel.Services;

public static class WarmupTelemetry
{
    /// <summary>
    /// Event names open each message; changing one changes what log searches for that event will
    /// match.
    /// </summary>
    public const string EVENT_RESOLVED = "AnalyzerWarmupResolved";
    public const string EVENT_BOT_REQUIREMENT = "AnalyzerWarmupBotRequirement";
    public const string EVENT_CONFIGURATION_OVERRIDE = "AnalyzerWarmupConfigurationOverride";
    public const string EVENT_WINDOW_PLANNED = "AnalyzerWarmupWindowPlanned";
    public const string EVENT_BUDGET = "AnalyzerWarmupBudget";
    public const string EVENT_FETCH_COMPLETED = "AnalyzerWarmupFetchCompleted";
    public const string EVENT_SYMBOL_QUALIFIED = "AnalyzerWarmupSymbolQualified";
    public const string EVENT_SYMBOL_EXCLUDED = "AnalyzerSymbolExcluded";
    public const string EVENT_PLANNED = "AnalyzerWarmupPlanned";
    public const string EVENT_BOUNDARY_ENTERED = "AnalyzerTradingBoundaryEntered";
    public const string EVENT_BOUNDARY_RESUMED = "AnalyzerTradingBoundaryResumed";
    public const string EVENT_STARTUP_PHASE = "AnalyzerStartupPhase";
    public const string EVENT_ROUND_ONE_HISTORY = "AnalyzerRoundOneHistory";
    public const string EVENT_BOT_HISTORY_WINDOW = "AnalyzerBotHistoryWindow";

    public static string StartupPhase(RunStartupProgress e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Detail is quoted because it is free text that can contain spaces.
        return $"{EVENT_STARTUP_PHASE} RunId={Value(e.RunId)} Mode={e.Mode} Phase={e.Phase} " +
               $"Completed={e.Completed} Total={e.Total} Unit={Value(e.Unit)} " +
               $"Detail={Quote(e.Detail)} ElapsedMs={e.ElapsedMs}";
    }

    public static string Planned(WarmupPlannedEvent e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // A negative count means unset and falls back to the required count: qualification -1 with
        // required 200 logs 200.
        int qualification = e.QualificationWarmupCandles >= 0 ? e.QualificationWarmupCandles : e.RequiredWarmupCandles;
        int seed = e.SessionSeedCandles >= 0 ? e.SessionSeedCandles : e.RequiredWarmupCandles;
        return $"{EVENT_PLANNED} RunId={Value(e.RunId)} Mode={e.Mode} " +
               $"RequestedStartUtc={e.RequestedStartUtc:o} " +
               $"RequestedEndUtc={(e.RequestedEndUtc.HasValue ? e.RequestedEndUtc.Value.ToString("o") : "open")} " +
               $"FrequencyMinutes={e.FrequencyMinutes} RequiredWarmupCandles={e.RequiredWarmupCandles} " +
               $"QualificationWarmupCandles={qualification} SessionSeedCandles={seed} " +
               $"DominantRequirement={Quote(e.Dominant.Describe())} DominantBotId={e.DominantBotId} " +
               $"WarmupFetchStartUtc={e.WarmupFetchStartUtc:o} " +
               $"RequestedSymbolCount={e.RequestedSymbolCount} EffectiveSymbolCount={e.EffectiveSymbolCount} " +
               $"ExcludedSymbolCount={e.ExcludedSymbolCount}";
    }

    public static string Resolved(
        AnalyzerRunMode mode,
        int frequencyMinutes,
        AnalyzerWarmupPlan plan,
        int sessionSeedCandles = -1)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The default of -1 makes the seed equal plan.RequiredCandles.
        int sessionSeed = sessionSeedCandles >= 0 ? sessionSeedCandles : plan.RequiredCandles;
        return $"{EVENT_RESOLVED} Mode={mode} FrequencyMinutes={frequencyMinutes} " +
               $"RequiredWarmupCandles={plan.RequiredCandles} " +
               $"QualificationWarmupCandles={plan.RequiredCandles} SessionSeedCandles={sessionSeed} " +
               $"DominantRequirement={Quote(plan.Dominant.Describe())} " +
               $"Bots={plan.BotRequirements.Count}";
    }

    public static string RoundOneHistory(RoundOneHistoryEvent e)
    {
        ArgumentNullException.ThrowIfNull(e);
        return $"{EVENT_ROUND_ONE_HISTORY} RunId={Value(e.RunId)} Mode={e.Mode} " +
               $"ServedFromStore={e.ServedFromStore} Decision={Value(e.Decision)} " +
               $"ExpectedSeedCandles={e.ExpectedSeedCandles} MinimumStoredCandles={e.MinimumStoredCandles} " +
               $"EarliestStoredUtc={Timestamp(e.EarliestStoredUtc)} LatestStoredUtc={Timestamp(e.LatestStoredUtc)} " +
               $"StoreSymbolCount={e.StoreSymbolCount} FallbackSymbolCount={e.FallbackSymbolCount} " +
               $"FallbackSymbols={Quote(string.Join(",", e.FallbackSymbolDetails ?? Array.Empty<string>()))}";
    }

    public static string BotHistoryWindow(AnalyzerRunMode mode, BotHistoryWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        return $"{EVENT_BOT_HISTORY_WINDOW} Mode={mode} BotId={window.BotId} " +
               $"BotName={Quote(window.BotName)} RequiredCandles={window.RequiredCandles} " +
               $"SufficientCandles={(window.SufficientCandles.HasValue ? window.SufficientCandles.Value.ToString() : "unbounded")} " +
               $"EffectiveHistoryCandles={window.EffectiveCandles} Kind={window.Kind} " +
               $"Reason={Quote(window.Reason)}";
    }

    public static string BotRequirement(AnalyzerRunMode mode, BotWarmupRequirement bot)
    {
        // Shares BotRequirementDetail, so the per-bot fields here match the text used elsewhere.
        return $"{EVENT_BOT_REQUIREMENT} Mode={mode} {BotRequirementDetail(bot)}";
    }

    public static string ConfigurationOverrideWarning(AnalyzerRunMode mode, BotWarmupRequirement bot)
    {
        ArgumentNullException.ThrowIfNull(bot);

        System.Text.StringBuilder overrides = new System.Text.StringBuilder();
        // Each override becomes one entry, for example "Period=10 raised to 20 for Name (reason)".
        foreach (WarmupRequirement requirement in bot.ConfigurationOverrides)
        {
            WarmupConfigurationOverride warning = requirement.ConfigurationOverride;
            // The separator goes only between entries, so a single override has none.
            if (overrides.Length > 0)
            {
                overrides.Append("; ");
            }

            overrides.Append(
                $"{warning.ConfiguredField}={warning.ConfiguredValue} raised to " +
                $"{warning.EffectiveValue} " +
                $"for {requirement.Name} ({warning.Reason})");
        }

        return $"{EVENT_CONFIGURATION_OVERRIDE} Mode={mode} BotId={bot.BotId} " +
               $"BotName={Quote(bot.BotName)} Overrides={Quote(overrides.ToString())}";
    }

    public static string BotRequirementDetail(BotWarmupRequirement bot)
    {
        ArgumentNullException.ThrowIfNull(bot);
        System.Text.StringBuilder breakdown = new System.Text.StringBuilder();
        // Example: two requirements render as "Name1(Kind)=50; Name2(Kind)=30" before quoting.
        for (int i = 0; i < bot.Breakdown.Count; i++)
        {
            if (i > 0)
            {
                breakdown.Append("; ");
            }

            WarmupRequirement requirement = bot.Breakdown[i];
            breakdown.Append($"{requirement.Name}({requirement.Kind})={requirement.Candles}");
        }

        return $"BotId={bot.BotId} BotName={Quote(bot.BotName)} " +
               $"StrategyMode={bot.StrategyMode} RequiredCandles={bot.RequiredCandles} " +
               $"DominantRequirement={Quote(bot.Dominant.Describe())} " +
               $"Breakdown={Quote(breakdown.ToString())}";
    }

    public static string WindowPlanned(AnalyzerRunMode mode, WarmupWindowPlan window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Satisfied comes from the window plan itself rather than being computed here.
        return $"{EVENT_WINDOW_PLANNED} Mode={mode} {window.Describe()} Satisfied={window.IsSatisfied}";
    }

    public static string Budget(
        AnalyzerRunMode mode,
        int frequencyMinutes,
        int fetchIntervalMinutes,
        int effectiveWindowCandles,
        int requiredWarmupCandles)
    {
        return $"{EVENT_BUDGET} Mode={mode} FrequencyMinutes={frequencyMinutes} " +
               $"FetchIntervalMinutes={fetchIntervalMinutes} EffectiveWindowCandles={effectiveWindowCandles} " +
               $"RequiredWarmupCandles={requiredWarmupCandles} " +
               $"Satisfied={(effectiveWindowCandles >= requiredWarmupCandles).ToString()}";
    }

    public static string FetchCompleted(AnalyzerRunMode mode, WarmupFetchStats stats, long elapsedMs)
    {
        ArgumentNullException.ThrowIfNull(stats);
        return $"{EVENT_FETCH_COMPLETED} Mode={mode} RequestedSymbols={stats.RequestedSymbols} " +
               $"FetchIntervalMinutes={stats.FetchIntervalMinutes} " +
               $"RequestedFrequencyMinutes={stats.RequestedFrequencyMinutes} " +
               $"NativeCandlesReturned={(stats.TracksNativeCandles ? stats.NativeCandlesReturned.ToString() : "n/a")} " +
               $"RequestedFrequencyCandles={stats.RequestedFrequencyCandles} " +
               $"RetainedCandles={stats.RetainedCandles} SymbolsFailed={stats.SymbolsFailed} " +
               $"SymbolsExcluded={stats.SymbolsExcluded} ElapsedMs={elapsedMs}";
    }

    public static string SymbolQualified(
        AnalyzerRunMode mode,
        string symbol,
        int warmupCandles,
        int tradingCandles,
        DateTime? earliestUtc,
        DateTime? latestUtc)
    {
        return $"{EVENT_SYMBOL_QUALIFIED} Mode={mode} Symbol={Value(symbol)} " +
               $"WarmupCandles={warmupCandles} TradingCandles={tradingCandles} " +
               $"EarliestUtc={Timestamp(earliestUtc)} LatestUtc={Timestamp(latestUtc)}";
    }

    public static string SymbolExcluded(AnalyzerRunMode mode, ExcludedRunSymbol excluded)
    {
        ArgumentNullException.ThrowIfNull(excluded);
        return $"{EVENT_SYMBOL_EXCLUDED} Mode={mode} Symbol={Value(excluded.Symbol)} " +
               $"ReasonCode={Value(excluded.ReasonCode)} Reason={Quote(excluded.Reason)} " +
               $"RequiredCandles={excluded.RequiredCandles} LoadedCandles={excluded.LoadedCandles} " +
               $"EarliestLoadedUtc={Timestamp(excluded.EarliestLoadedUtc)} " +
               $"LatestLoadedUtc={Timestamp(excluded.LatestLoadedUtc)}";
    }

    public static string TradingBoundaryEntered(TradingBoundaryEvent e)
    {
        ArgumentNullException.ThrowIfNull(e);
        return $"{EVENT_BOUNDARY_ENTERED} RunId={Value(e.RunId)} Mode={e.Mode} " +
               $"DecisionTimeUtc={e.DecisionTimeUtc:o} " +
               $"FirstTradingCandleUtc={Timestamp(e.FirstTradingCandleUtc)} Iteration={e.Iteration} " +
               $"EffectiveSymbolCount={e.EffectiveSymbolCount} " +
               $"TrailingCandlesBySymbolMin={e.TrailingCandlesBySymbolMin} " +
               $"MinTrailingSymbol={Value(e.MinTrailingSymbol)} CanTrade={e.CanTrade}";
    }

    public static string TradingBoundaryResumed(
        string runId,
        AnalyzerRunMode mode,
        long iteration,
        int tradingStartIndex,
        int cursorIndex)
    {
        return $"{EVENT_BOUNDARY_RESUMED} RunId={Value(runId)} Mode={mode} Iteration={iteration} " +
               $"TradingStartIndex={tradingStartIndex} CursorIndex={cursorIndex}";
    }

    /// <summary>
    /// Whitespace-only text also becomes "none", so an empty field never appears after a key.
    /// </summary>
    private static string Value(string? raw) => string.IsNullOrWhiteSpace(raw) ? "none" : raw!;
    /// <summary>
    /// The "o" format keeps full precision and the Kind marker, so logged times can be parsed back
    /// exactly.
    /// </summary>
    private static string Timestamp(DateTime? value) => value.HasValue ? value.Value.ToString("o") : "none";

    /// <summary>
    /// Null or empty prints a pair of empty quotes; inner quotes are backslash-escaped, so say "hi"
    /// becomes "say \"hi\"".
    /// </summary>
    private static string Quote(string? raw) => string.IsNullOrEmpty(raw)
        ? "\"\""
        : "\"" + raw.Replace("\"", "\\\"") + "\"";
}
