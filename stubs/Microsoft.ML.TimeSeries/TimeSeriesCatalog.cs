// Stand-in for the Microsoft.ML.TimeSeries package, which is not served here: only the members MelriVel calls, computed plainly from the input column.
using Microsoft.ML.TimeSeries;
using Microsoft.ML.Transforms.TimeSeries;

namespace Microsoft.ML
{
    /// <summary>
    /// The catalog extensions CalculusService calls. Parameter names follow the package, because the callers use named arguments.
    /// </summary>
    public static class TimeSeriesCatalog
    {
        /// <summary>
        /// Unlike the package, which uses singular spectrum analysis, this fits a straight line,
        /// and seriesLength, trainSize and isAdaptive are ignored.
        /// </summary>
        public static SsaForecastingEstimator ForecastBySsa(this ForecastingCatalog catalog, string outputColumnName, string inputColumnName,
            int windowSize, int seriesLength, int trainSize, int horizon, bool isAdaptive = false,
            string? confidenceLowerBoundColumn = null, string? confidenceUpperBoundColumn = null, float confidenceLevel = 0.95f)
            => new SsaForecastingEstimator(outputColumnName, inputColumnName, windowSize, horizon,
                confidenceLowerBoundColumn, confidenceUpperBoundColumn, confidenceLevel);

        /// <summary>
        /// trainingWindowSize and errorFunction are ignored here and in DetectChangePointBySsa,
        /// which also ignores martingale, whereas the package trains an SSA model with them.
        /// </summary>
        public static SeriesDetectorEstimator DetectSpikeBySsa(this TransformsCatalog catalog, string outputColumnName, string inputColumnName,
            double confidence, int pvalueHistoryLength, int trainingWindowSize, int seasonalityWindowSize,
            AnomalySide side, ErrorFunction errorFunction)
            => new SeriesDetectorEstimator(outputColumnName, inputColumnName, 3,
                x => Series.Spikes(x, confidence, pvalueHistoryLength, seasonalityWindowSize, side));

        public static SeriesDetectorEstimator DetectAnomalyBySrCnn(this TransformsCatalog catalog, string outputColumnName, string inputColumnName,
            int windowSize, int backAddWindowSize, int lookaheadWindowSize, int averagingWindowSize, int judgementWindowSize, double threshold)
            => new SeriesDetectorEstimator(outputColumnName, inputColumnName, 3,
                x => Series.SrCnn(x, windowSize, backAddWindowSize, lookaheadWindowSize, averagingWindowSize, judgementWindowSize, threshold));

        public static SeriesDetectorEstimator DetectChangePointBySsa(this TransformsCatalog catalog, string outputColumnName, string inputColumnName,
            double confidence, int changeHistoryLength, int trainingWindowSize, int seasonalityWindowSize,
            ErrorFunction errorFunction, MartingaleType martingale, double eps)
            => new SeriesDetectorEstimator(outputColumnName, inputColumnName, 4,
                x => Series.ChangePoints(x, confidence, changeHistoryLength, seasonalityWindowSize, eps));
    }
}
