namespace MelriVel.Data
{
    /// <summary>The direction an indicator calls, stored in BotTickerPrediction.Signal.</summary>
    public enum BotTickerPredictionSignal { Neutral = 0, Buy = 1, Sell = 2 }
}
