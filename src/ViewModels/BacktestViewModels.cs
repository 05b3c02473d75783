/*
 * Request and option shapes for backtests and session stops. They carry values only and check no
 * ranges, so limits such as MinWindowCandles and MaxWindowCandles are not applied here.
 */
namespace MelriVel.ViewModels;

/// <summary>
/// SessionCoordinator.StartBacktestAsync passes this request unchanged to the analyzer's
/// StartBacktest.
/// </summary>
public class BacktestStartViewModel
{
    public string? commandId { get; set; }
    public int frequencyMinutes { get; set; }
    /// <summary>Replaced by the start/end span when both are given.</summary>
    public long rangeMinutes { get; set; }
    public DateTime? startTimeUtc { get; set; }
    public DateTime? endTimeUtc { get; set; }
    /// <summary>
    /// Nullable, so an omitted window, fee or slippage stays null and can be told apart from zero.
    /// </summary>
    public int? windowCandles { get; set; }
    public int? feeBps { get; set; }
    public int? slippageBps { get; set; }
    /// <summary>
    /// Bot ids are int here, while BotAmount.botId is long.
    /// </summary>
    public int[]? botIds { get; set; }
    public List<BotAmount>? botAmounts { get; set; }
}

public class BotAmount
{
    public long botId { get; set; }
    public decimal initialQty { get; set; }
}

public class StopSessionViewModel
{
    public bool StopAndKill { get; set; }
}

public class BacktestOptionsViewModel
{
    public int MaxDataPoints { get; set; }
    public int DefaultWindowCandles { get; set; }
    public int MinWindowCandles { get; set; }
    public int MaxWindowCandles { get; set; }
    public List<int> SupportedFrequencyMinutes { get; set; } = new();
    /// <summary>
    /// Each frequency option carries its own lookback and data-point limits beside the top-level
    /// MaxDataPoints.
    /// </summary>
    public List<BacktestFrequencyOptionViewModel> Frequencies { get; set; } = new();
    public List<BacktestPresetOptionViewModel> Presets { get; set; } = new();
}

public class BacktestFrequencyOptionViewModel
{
    public int FrequencyMinutes { get; set; }
    public string Label { get; set; } = string.Empty;
    public long MaxLookbackMinutes { get; set; }
    public long MaxLookbackDays { get; set; }
    public int MaxDataPoints { get; set; }
    public bool IsNativeInterval { get; set; }
}

public class BacktestPresetOptionViewModel
{
    public int RangeDays { get; set; }
    public long RangeMinutes { get; set; }
    public string Label { get; set; } = string.Empty;
    public List<int> ValidFrequencyMinutes { get; set; } = new();
}
