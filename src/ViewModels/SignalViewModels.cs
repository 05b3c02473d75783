/*
 * Plain data shapes for the combined and per-indicator signals of one prediction step, and for
 * indicator recommendations; they carry values only and compute nothing.
 */
namespace MelriVel.ViewModels;

/// <summary>One prediction step: the combined signal and each indicator's part in it.</summary>
public class StepSignalViewModel
{
    public int combinedSignal { get; set; }
    public float combinedChange { get; set; }
    public float confidence { get; set; }
    /// <summary>
    /// Starts as an empty list, so a step with no indicator parts has an empty list rather than
    /// null.
    /// </summary>
    public List<IndicatorSignalViewModel> indicators { get; set; } = new();
}

public class IndicatorSignalViewModel
{
    /// <summary>
    /// An int here, while BotDNAViewModel.indicatorId holds indicator ids as long.
    /// </summary>
    public int indicatorId { get; set; }
    public int signal { get; set; }
    public float change { get; set; }
    public float weight { get; set; }
}

public class IndicatorRecommendationResultViewModel
{
    public List<RecommendedIndicatorViewModel> RecommendedIndicators { get; set; } = new();
    public string RecommendationMessage { get; set; } = string.Empty;
}

public class RecommendedIndicatorViewModel
{
    public int IndicatorId { get; set; }
    public string IndicatorName { get; set; } = string.Empty;
    public decimal HistoricalFitScore { get; set; }
    public string Rationale { get; set; } = string.Empty;
    public string Family { get; set; } = string.Empty;
}
