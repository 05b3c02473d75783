namespace MelriVel.Services
{
    public static class PredictionWarmupPlanner
    {
        /// <summary>Settled predictions a symbol needs before it is ranked: one per decision round, at least one.</summary>
        public static int RequiredSettledPredictions(long minDecisionRounds) => (int)Math.Clamp(minDecisionRounds, 1, int.MaxValue);
    }
}
