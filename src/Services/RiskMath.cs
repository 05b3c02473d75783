using MelriVel.Data;

namespace MelriVel.Services
{
    public static class RiskMath
    {
        /// <summary>
        /// The drawdown from the peak that triggers the catastrophic stop: three average true ranges
        /// relative to the last close, kept within 5%..25%.
        /// </summary>
        public static float ComputeVolatilityStopFraction(IEnumerable<SymbolHistory> history)
        {
            decimal rangeSum = 0m, prevClose = 0m;
            int count = 0;
            foreach (var bar in history)
            {
                decimal range = bar.highPrice - bar.lowPrice;
                if (prevClose > 0m) range = Math.Max(range, Math.Max(Math.Abs(bar.highPrice - prevClose), Math.Abs(bar.lowPrice - prevClose)));
                rangeSum += range;
                count++;
                prevClose = bar.lastPrice;
            }
            float atrRatio = count > 0 && prevClose > 0m ? (float)(rangeSum / count / prevClose) : 0f;
            return Math.Clamp(3f * atrRatio, 0.05f, 0.25f);
        }
    }
}
