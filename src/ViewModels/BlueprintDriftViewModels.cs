/*
 * Models for comparing a live bot's configuration with a draft one, and for carrying drift alerts
 * and draft-save requests. BlueprintComparisonResult.Compare renders each tracked TradeBot setting
 * of both bots as invariant-culture text through Inv. Entry then compares the two texts and tags
 * any mismatch with a drift code. The result counts as drifted when any entry does. The two config
 * hashes are copied through without being compared.
 */
using System.Globalization;

namespace MelriVel.ViewModels;

/// <summary>
/// One row of a live-versus-draft comparison. driftCode stays empty unless isDrifted is true.
/// </summary>
public class ParameterComparisonEntry
{
    /// <summary>
    /// Holds the TradeBot property name produced by nameof, such as BuyFactor, while displayName
    /// holds the label shown for it.
    /// </summary>
    public string parameterName { get; init; } = string.Empty;
    public string displayName { get; init; } = string.Empty;
    public string liveValue { get; init; } = string.Empty;
    public string draftValue { get; init; } = string.Empty;
    public bool isDrifted { get; init; }
    public string driftCode { get; init; } = string.Empty;
}

public class BlueprintComparisonResult
{
    public long botId { get; init; }
    public string blueprintId { get; init; } = string.Empty;
    public string liveConfigHash { get; init; } = string.Empty;
    public string draftConfigHash { get; init; } = string.Empty;
    public List<ParameterComparisonEntry> parameters { get; init; } = new();
    public bool overallDrifted { get; init; }

    /// <summary>
    /// Builds thirteen entries in a fixed order. Each pairs a live and a draft value with the code
    /// to use if they differ, and factors, toggles and round counts each have their own code.
    /// botId, blueprintId and both hashes are only copied onto the result.
    /// </summary>
    public static BlueprintComparisonResult Compare(
        MelriVel.Data.TradeBot liveBot,
        MelriVel.Data.TradeBot draftBot,
        long botId,
        string blueprintId,
        string liveConfigHash,
        string draftConfigHash)
    {
        // Values are compared as text, so settings that differ only in formatting still count as
        // drift. For example, if a setting is a decimal, 1.50 and 1.5 give different strings.
        var entries = new List<ParameterComparisonEntry>
        {
            Entry(nameof(liveBot.BuyFactor),                "Buy Factor",              Inv(liveBot.BuyFactor),                Inv(draftBot.BuyFactor),                "DRIFT_FACTOR_MISMATCH"),
            Entry(nameof(liveBot.SellFactor),               "Sell Factor",             Inv(liveBot.SellFactor),               Inv(draftBot.SellFactor),               "DRIFT_FACTOR_MISMATCH"),
            Entry(nameof(liveBot.AccuracyFactor),           "Accuracy Factor",         Inv(liveBot.AccuracyFactor),           Inv(draftBot.AccuracyFactor),           "DRIFT_FACTOR_MISMATCH"),
            Entry(nameof(liveBot.AccuracyEnabled),          "Accuracy Filter Enabled", Inv(liveBot.AccuracyEnabled),          Inv(draftBot.AccuracyEnabled),          "DRIFT_TOGGLE_MISMATCH"),
            Entry(nameof(liveBot.MinHoldingRounds),         "Min Holding Rounds",      Inv(liveBot.MinHoldingRounds),         Inv(draftBot.MinHoldingRounds),         "DRIFT_ROUNDS_MISMATCH"),
            Entry(nameof(liveBot.MinDecisionRounds),        "Min Decision Rounds",     Inv(liveBot.MinDecisionRounds),        Inv(draftBot.MinDecisionRounds),        "DRIFT_ROUNDS_MISMATCH"),
            Entry(nameof(liveBot.FrequencyRounds),          "Frequency Rounds",        Inv(liveBot.FrequencyRounds),          Inv(draftBot.FrequencyRounds),          "DRIFT_ROUNDS_MISMATCH"),
            Entry(nameof(liveBot.DropPercentage),           "Drop % Stop-Loss",        Inv(liveBot.DropPercentage),           Inv(draftBot.DropPercentage),           "DRIFT_FACTOR_MISMATCH"),
            Entry(nameof(liveBot.DropPercentageEnabled),    "Drop Stop-Loss Enabled",  Inv(liveBot.DropPercentageEnabled),    Inv(draftBot.DropPercentageEnabled),    "DRIFT_TOGGLE_MISMATCH"),
            Entry(nameof(liveBot.VolumeConfirmationEnabled),"Volume Confirmation Enabled", Inv(liveBot.VolumeConfirmationEnabled), Inv(draftBot.VolumeConfirmationEnabled), "DRIFT_TOGGLE_MISMATCH"),
            Entry(nameof(liveBot.CooldownEnabled),          "Loss Cooldown Enabled",   Inv(liveBot.CooldownEnabled),          Inv(draftBot.CooldownEnabled),          "DRIFT_TOGGLE_MISMATCH"),
            Entry(nameof(liveBot.PreserveGainsFactor),      "Preserve Gains Factor",   Inv(liveBot.PreserveGainsFactor),      Inv(draftBot.PreserveGainsFactor),      "DRIFT_FACTOR_MISMATCH"),
            Entry(nameof(liveBot.PreserveGainsEnabled),     "Preserve Gains Enabled",  Inv(liveBot.PreserveGainsEnabled),     Inv(draftBot.PreserveGainsEnabled),     "DRIFT_TOGGLE_MISMATCH"),
        };

        // overallDrifted depends only on the entries, so matching values with different hashes
        // still give false.
        return new BlueprintComparisonResult
        {
            botId = botId,
            blueprintId = blueprintId,
            overallDrifted = entries.Any(e => e.isDrifted),
            liveConfigHash = liveConfigHash,
            draftConfigHash = draftConfigHash,
            parameters = entries,
        };
    }

    /// <summary>
    /// Formatting with the invariant culture keeps live and draft strings comparable whatever the
    /// server culture: numbers use "." as the decimal separator and booleans become True or False.
    /// </summary>
    private static string Inv<T>(T value) where T : IConvertible
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    private static ParameterComparisonEntry Entry(
        string parameterName,
        string displayName,
        string liveValue,
        string draftValue,
        string driftCode)
    {
        // Ordinal comparison is exact and case-sensitive. For example, a live "True" against a
        // draft "False" sets isDrifted and keeps the supplied driftCode.
        var isDrifted = !string.Equals(liveValue, draftValue, StringComparison.Ordinal);
        return new ParameterComparisonEntry
        {
            parameterName = parameterName,
            displayName = displayName,
            liveValue = liveValue,
            draftValue = draftValue,
            isDrifted = isDrifted,
            driftCode = isDrifted ? driftCode : string.Empty,
        };
    }
}

/// <summary>
/// Carries the same drift fields that SendDriftAlertAsync takes, and the reason code and detail may
/// be null.
/// </summary>
public class BlueprintDriftWebhookPayload
{
    public string blueprintId { get; set; } = string.Empty;
    public long botId { get; set; }
    public string botConfigHash { get; set; } = string.Empty;
    public string detectedAtUtc { get; set; } = string.Empty;
    public string? driftReasonCode { get; set; }
    public string? driftReasonDetail { get; set; }
}

/// <summary>
/// Holds a simulation run's results: symbol, timeframe, total profit and loss, win rate and trade
/// count.
/// </summary>
public class SaveDraftBlueprintSummaryViewModel
{
    public string symbol { get; set; } = string.Empty;
    public string timeframe { get; set; } = string.Empty;
    public decimal totalPnl { get; set; }
    public decimal winRate { get; set; }
    public int totalTrades { get; set; }
}

/// <summary>
/// Request to save a draft blueprint. botId and simulationSummary are optional and stay null when
/// absent.
/// </summary>
public class SaveDraftBlueprintRequestViewModel
{
    public string sessionId { get; set; } = string.Empty;
    public string botConfigHash { get; set; } = string.Empty;
    public int? botId { get; set; }
    /// <summary>
    /// Defaults to false when the request leaves it out.
    /// </summary>
    public bool userAcknowledgedImmutability { get; set; }
    public SaveDraftBlueprintSummaryViewModel? simulationSummary { get; set; }
}
