namespace MelriVel.ViewModels;

/// <summary>An entry of the market, theme or math co-processor option lists the Analyzer hands out.</summary>
public class MelriVelOptionsViewModel
{
}

/// <summary>
/// A settings update. Each secret has an operation: "preserve", "replace" or "clear"; with none, a
/// non-empty value means replace. An empty market or preference means no change.
/// </summary>
public class MelriVelSettingsViewModel
{
    public string market { get; set; } = string.Empty;
    public string marketWallet { get; set; } = string.Empty;
    public string marketWalletOp { get; set; } = string.Empty;
    public string marketAPISec { get; set; } = string.Empty;
    public string marketAPISecOp { get; set; } = string.Empty;
    public string dataAPI { get; set; } = string.Empty;
    public string dataAPIOp { get; set; } = string.Empty;
    public string dataAPISec { get; set; } = string.Empty;
    public string dataAPISecOp { get; set; } = string.Empty;
    public string preferredMathProcessor { get; set; } = string.Empty;
    public string preferredTheme { get; set; } = string.Empty;
    public bool confirmClearCredentials { get; set; }
}
