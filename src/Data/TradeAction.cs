namespace MelriVel.Data
{
    /// <summary>
    /// A simulated trade's action, numbered as SimulatedTradesLog.Action stores it (eAction: Buy 0,
    /// Sell 1, Hold 2).
    /// </summary>
    public enum TradeAction { BUY_STAKE, SELL_STAKE, HOLD }
}
