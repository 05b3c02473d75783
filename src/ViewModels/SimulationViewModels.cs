/*
 * Data shapes for simulation runs and the steps around deploying a bot. They cover the run's
 * parameters, its result summary and trade records, and a readiness summary with deployment gate
 * status and connection diagnosis. They also cover the request bodies for beta checks, funnel
 * tracking, deployment confirmation and pre-live health checks. None of them holds logic.
 */
namespace MelriVel.ViewModels;

public class SimulationParametersViewModel
{
    public string symbol { get; set; } = string.Empty;
    public int durationCandles { get; set; }
    public bool isWizardRun { get; set; }
    public long botId { get; set; }
    public string botConfigHash { get; set; } = string.Empty;
    public string marketRegime { get; set; } = string.Empty;
}

public class SimulationSummaryViewModel
{
    public string sessionId { get; set; } = string.Empty;
    public string symbol { get; set; } = string.Empty;
    public string status { get; set; } = string.Empty;
    /// <summary>
    /// Counts are kept as separate fields; nothing here ties totalTrades to buys, sells and holds.
    /// </summary>
    public int totalTrades { get; set; }
    public int buys { get; set; }
    public int sells { get; set; }
    public int holds { get; set; }
    public decimal totalPnl { get; set; }
    public decimal winRate { get; set; }
    public double loggingOverheadMs { get; set; }
    /// <summary>
    /// Starts empty, so a summary with no trades has an empty list rather than null.
    /// </summary>
    public List<SimulationTradeRecord> trades { get; set; } = new();
}

public class SimulationTradeRecord
{
    public string action { get; set; } = string.Empty;
    public decimal entryPrice { get; set; }
    public decimal exitPrice { get; set; }
    public decimal quantity { get; set; }
    public decimal pnlAmount { get; set; }
    public string reason { get; set; } = string.Empty;
    public string signalName { get; set; } = string.Empty;
    public decimal signalConfidence { get; set; }
    public long timestamp { get; set; }
}

public class SimulationReadinessSummaryViewModel
{
    public string sessionId { get; set; } = string.Empty;
    public string symbol { get; set; } = string.Empty;
    public string status { get; set; } = string.Empty;
    public string marketRegime { get; set; } = string.Empty;
    public string botConfigHash { get; set; } = string.Empty;
    public decimal totalPnl { get; set; }
    public decimal winRate { get; set; }
    public decimal signalImpactScore { get; set; }
    public int totalTrades { get; set; }
    /// <summary>
    /// Created along with the summary, so it is not null unless a caller sets it so; its strings
    /// start empty.
    /// </summary>
    public DeploymentGateStatusViewModel deploymentGateStatus { get; set; } = new();
    public List<string> nextActionItems { get; set; } = new();
}

/// <summary>
/// Each check is a pair of strings, a status and its details, for the hash, the connection health
/// and the token.
/// </summary>
public class DeploymentGateStatusViewModel
{
    public string simulationBotConfigHash { get; set; } = string.Empty;
    public string hashCheckStatus { get; set; } = string.Empty;
    public string hashCheckDetails { get; set; } = string.Empty;
    public string connectionHealthStatus { get; set; } = string.Empty;
    public string connectionHealthDetails { get; set; } = string.Empty;
    public string tokenStatus { get; set; } = string.Empty;
    public string tokenDetails { get; set; } = string.Empty;
    /// <summary>Set only when an activation token exists for the session.</summary>
    public string? expiresAtUtc { get; set; }
    /// <summary>
    /// Null when no diagnosis is attached.
    /// </summary>
    public ConnectionErrorDiagnosisViewModel? diagnosis { get; set; }
}

public class ConnectionErrorDiagnosisViewModel
{
    public string code { get; set; } = string.Empty;
    public string userTitle { get; set; } = string.Empty;
    public string userMessage { get; set; } = string.Empty;
    /// <summary>Set only for failures that could not be classified.</summary>
    public string? warning { get; set; }
    /// <summary>Set only when the connection is rate limited.</summary>
    public int? suggestedWaitSeconds { get; set; }
    public List<string> nextSteps { get; set; } = new();
}

public class BetaCheckResponseViewModel
{
    public bool IsBetaEligible { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class TrackFunnelStepRequestViewModel
{
    public string sessionId { get; set; } = string.Empty;
    /// <summary>
    /// Property names with underscores are kept as written, so a serializer that uses property
    /// names emits them that way.
    /// </summary>
    public string funnel_stage { get; set; } = string.Empty;
    public string funnel_step { get; set; } = string.Empty;
    public bool is_success { get; set; }
}

public class DeploymentConfirmRequestViewModel
{
    public long botId { get; set; }
    public string sessionId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so scope, simulationBotConfigHash and blueprintId can be absent, while sessionId
    /// defaults to an empty string.
    /// </summary>
    public string? scope { get; set; }
    public string? simulationBotConfigHash { get; set; }
    public string? blueprintId { get; set; }
}

public class PreLiveHealthCheckRequestViewModel
{
    /// <summary>
    /// activationToken and sessionId default to empty strings, not null.
    /// </summary>
    public string activationToken { get; set; } = string.Empty;
    public string sessionId { get; set; } = string.Empty;
    public long botId { get; set; }
}
