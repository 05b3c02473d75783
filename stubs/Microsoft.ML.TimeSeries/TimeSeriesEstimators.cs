// Stand-in for the Microsoft.ML.TimeSeries package, which is not served here: only the members MelriVel calls, computed plainly from the input column.
using Microsoft.ML.Data;
using Microsoft.ML.TimeSeries;

namespace Microsoft.ML.Transforms.TimeSeries
{
    public enum AnomalySide { Positive, Negative }

    /// <summary>
    /// The package defines more error functions; only this one exists here.
    /// </summary>
    public enum ErrorFunction { SignedDifference }

    public enum MartingaleType { None, Power }

    /// <summary>
    /// Forecasts by a least-squares line over the last 2*windowSize points, with a normal prediction band.
    /// </summary>
    public sealed class SsaForecastingEstimator
    {
        internal readonly string Output, Input;
        internal readonly string? Lower, Upper;
        internal readonly int WindowSize, Horizon;
        internal readonly float ConfidenceLevel;

        internal SsaForecastingEstimator(string output, string input, int windowSize, int horizon, string? lower, string? upper, float confidenceLevel)
        {
            (Output, Input, WindowSize, Horizon, Lower, Upper, ConfidenceLevel) = (output, input, windowSize, horizon, lower, upper, confidenceLevel);
        }

        /// <summary>
        /// Unlike the package, Fit trains nothing here: it only copies the input column, and
        /// Predict fits the line afresh on each call.
        /// </summary>
        public SsaForecastingTransformer Fit(IDataView input)
            => new SsaForecastingTransformer(this, input.GetColumn<float>(Input).Select(v => (double)v).ToArray());
    }

    public sealed class SsaForecastingTransformer
    {
        internal readonly SsaForecastingEstimator Options;
        internal readonly double[] Values;

        internal SsaForecastingTransformer(SsaForecastingEstimator options, double[] values)
        {
            Options = options;
            Values = values;
        }
    }

    public sealed class TimeSeriesPredictionEngine<TSrc, TDst> : IDisposable
        where TSrc : class
        where TDst : class, new()
    {
        private readonly SsaForecastingTransformer _model;

        internal TimeSeriesPredictionEngine(SsaForecastingTransformer model) => _model = model;

        /// <summary>
        /// Fills the forecast column and the two bound columns of TDst, each with one value per step of the horizon.
        /// </summary>
        public TDst Predict(int? horizon = null)
        {
            var o = _model.Options;
            var (mean, lower, upper) = Series.Forecast(_model.Values, o.WindowSize, horizon ?? o.Horizon, o.ConfidenceLevel);
            var result = new TDst();
            Set(result, o.Output, mean);
            Set(result, o.Lower, lower);
            Set(result, o.Upper, upper);
            return result;
        }

        private static void Set(object target, string? name, float[] value)
        {
            if (name != null) target.GetType().GetProperty(name)?.SetValue(target, value);
        }

        public void Dispose()
        {
        }
    }

    public static class TimeSeriesPredictionEngineExtensions
    {
        public static TimeSeriesPredictionEngine<TSrc, TDst> CreateTimeSeriesEngine<TSrc, TDst>(this SsaForecastingTransformer transformer, MLContext env)
            where TSrc : class
            where TDst : class, new()
            => new TimeSeriesPredictionEngine<TSrc, TDst>(transformer);
    }

    /// <summary>
    /// The spike, SR-CNN and change-point detectors: Fit keeps the settings, Transform gives one row per input row
    /// holding a double vector in the output column.
    /// </summary>
    public sealed class SeriesDetectorEstimator
    {
        private readonly SeriesDetectorTransformer _transformer;

        internal SeriesDetectorEstimator(string output, string input, int width, Func<double[], double[][]> detect)
            => _transformer = new SeriesDetectorTransformer(output, input, width, detect);

        /// <summary>
        /// Returns the same transformer for any data, without training, unlike the package.
        /// </summary>
        public SeriesDetectorTransformer Fit(IDataView input) => _transformer;
    }

    public sealed class SeriesDetectorTransformer
    {
        private static readonly MLContext Ml = new MLContext();
        private readonly string _output, _input;
        private readonly int _width;
        private readonly Func<double[], double[][]> _detect;

        internal SeriesDetectorTransformer(string output, string input, int width, Func<double[], double[][]> detect)
            => (_output, _input, _width, _detect) = (output, input, width, detect);

        /// <summary>
        /// Each call scores the whole column from scratch, so no state carries between calls,
        /// unlike the package's streaming transforms.
        /// </summary>
        public IDataView Transform(IDataView input)
        {
            var rows = _detect(input.GetColumn<float>(_input).Select(v => (double)v).ToArray());
            var schema = SchemaDefinition.Create(typeof(VectorRow));
            schema[0].ColumnName = _output;
            schema[0].ColumnType = new VectorDataViewType(NumberDataViewType.Double, _width);
            return Ml.Data.LoadFromEnumerable(rows.Select(r => new VectorRow { Value = r }), schema);
        }

        internal sealed class VectorRow
        {
            public double[] Value { get; set; } = [];
        }
    }
}
