/*
 * A plain data shape with one list per kind of record in an archived session file, plus the file
 * name, market, interval and buy-and-hold benchmark fields.
 */
using MelriVel.Data;

namespace MelriVel.ViewModels;

/// <summary>The contents of one archived session file, as Analyzer.GetSessionData reads it.</summary>
public class SessionDataViewModel
{
    public string fileName { get; set; } = string.Empty;
    public string market { get; set; } = string.Empty;
    public List<SessionInformation> sessionInfo { get; set; } = new();
    public List<BotTickerPrediction> predictions { get; set; } = new();
    public List<TradeBotHistory> tradeBotHistory { get; set; } = new();
    public List<TradeBotIndicator> indicators { get; set; } = new();
    public List<string> effectiveWatchedSymbols { get; set; } = new();
    public int sessionIntervalMinutes { get; set; }
    /// <summary>
    /// Uses the editable bot form, whose factors are ten times the stored values and whose flags
    /// are bools rather than 0/1 columns.
    /// </summary>
    public List<MelriVelBotViewModel> bots { get; set; } = new();
    public List<TradeBotWeight> weights { get; set; } = new();
    public List<SessionBuyHoldBenchmarkPoint> buyHoldBenchmarkPoints { get; set; } = new();
    public List<string> buyHoldBenchmarkSymbols { get; set; } = new();
    public string buyHoldBenchmarkMode { get; set; } = string.Empty;
    public bool buyHoldBenchmarkCapped { get; set; }
}
