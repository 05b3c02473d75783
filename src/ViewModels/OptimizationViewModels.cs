// OptimizationSweepService (MelriVel.Services.Backtest) has no using for MelriVel.ViewModels, so these
// two live in its namespace.
namespace MelriVel.Services.Backtest;

public class OptimizationRequestViewModel
{
    public long botId { get; set; }
    public int frequencyMinutes { get; set; }
    public long rangeMinutes { get; set; }
    public int foldCount { get; set; }
    public int? feeBps { get; set; }
    public int? slippageBps { get; set; }
    public List<OptimizationParameterRangeViewModel>? parameters { get; set; }
}

public class OptimizationParameterRangeViewModel
{
    public string name { get; set; } = string.Empty;
    public decimal min { get; set; }
    public decimal max { get; set; }
    public decimal step { get; set; }
    public bool isToggle { get; set; }
}
