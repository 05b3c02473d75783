// Stand-in for the Microsoft.ML.TimeSeries package, which is not served here: only the members MelriVel calls, computed plainly from the input column.
using System.Numerics;
using Microsoft.ML.Transforms.TimeSeries;

namespace Microsoft.ML.TimeSeries
{
    /// <summary>
    /// The computations behind the stand-in estimators. Each detector gives one row per input value.
    /// </summary>
    internal static class Series
    {
        /// <summary>
        /// Least-squares line over the last max(3, 2*windowSize) values, extrapolated horizon steps;
        /// the band is the normal prediction interval of that line at the given confidence.
        /// </summary>
        internal static (float[] Mean, float[] Lower, float[] Upper) Forecast(double[] x, int windowSize, int horizon, float confidenceLevel)
        {
            int n = Math.Min(x.Length, Math.Max(3, 2 * windowSize));
            if (n == 0) horizon = 0;
            var y = x.Skip(x.Length - n).ToArray();
            double tMean = (n - 1) / 2.0, yMean = n > 0 ? y.Average() : 0, sxx = 0, sxy = 0;
            for (int t = 0; t < n; t++)
            {
                sxx += (t - tMean) * (t - tMean);
                sxy += (t - tMean) * (y[t] - yMean);
            }
            double slope = sxx > 0 ? sxy / sxx : 0, sse = 0;
            for (int t = 0; t < n; t++) sse += Math.Pow(y[t] - yMean - slope * (t - tMean), 2);
            double s = n > 2 ? Math.Sqrt(sse / (n - 2)) : 0, z = Quantile((1 - confidenceLevel) / 2);
            var (mean, lower, upper) = (new float[horizon], new float[horizon], new float[horizon]);
            for (int k = 0; k < horizon; k++)
            {
                double t = n + k, f = yMean + slope * (t - tMean);
                double half = z * s * Math.Sqrt(1 + 1.0 / n + (sxx > 0 ? (t - tMean) * (t - tMean) / sxx : 0));
                (mean[k], lower[k], upper[k]) = ((float)f, (float)(f - half), (float)(f + half));
            }
            return (mean, lower, upper);
        }

        /// <summary>
        /// Error = value minus the mean of the seasonalityWindowSize values before it; its p-value is read against the
        /// errors of the last pvalueHistoryLength rows on the given side. Rows are [alert, error, p-value].
        /// </summary>
        internal static double[][] Spikes(double[] x, double confidence, int history, int window, AnomalySide side)
        {
            var e = new double[x.Length];
            for (int i = 1; i < x.Length; i++) e[i] = x[i] - Mean(x, Math.Max(0, i - Math.Max(1, window)), i);
            return e.Select((v, i) =>
            {
                double z = Z(e, i, history), p = side == AnomalySide.Positive ? Tail(z) : Tail(-z);
                return new[] { p < 1 - confidence / 100 ? 1.0 : 0, v, p };
            }).ToArray();
        }

        /// <summary>
        /// Score = mean of the last k values minus the mean of the k before (k = seasonalityWindowSize); two-sided p-value
        /// against the scores of the last changeHistoryLength rows; power martingale over those p-values, alert when it
        /// passes 1/(1 - confidence/100). Rows are [alert, score, p-value, martingale].
        /// </summary>
        internal static double[][] ChangePoints(double[] x, double confidence, int history, int window, double eps)
        {
            int k = Math.Max(1, window), h = Math.Max(1, history);
            var score = new double[x.Length];
            var logFactor = new double[x.Length];
            var rows = new double[x.Length][];
            double logMartingale = 0, logThreshold = Math.Log(1 / (1 - confidence / 100));
            for (int i = 0; i < x.Length; i++)
            {
                if (i > 0) score[i] = Mean(x, Math.Max(0, i + 1 - k), i + 1) - Mean(x, Math.Max(0, i + 1 - 2 * k), Math.Max(1, i + 1 - k));
                double p = Math.Clamp(2 * Tail(Math.Abs(Z(score, i, h))), 1e-12, 1);
                logFactor[i] = Math.Log(eps) + (eps - 1) * Math.Log(p);
                logMartingale += logFactor[i] - (i >= h ? logFactor[i - h] : 0);
                rows[i] = [logMartingale > logThreshold ? 1 : 0, score[i], p, Math.Exp(logMartingale)];
            }
            return rows;
        }

        /// <summary>
        /// Spectral residual over the last windowSize values, extended by backAddWindowSize values extrapolated from the
        /// mean slope over lookaheadWindowSize values: log amplitude minus its averagingWindowSize moving mean gives the
        /// saliency; score = saliency of the newest value against the mean of the judgementWindowSize before it.
        /// Rows are [anomaly, score, saliency].
        /// </summary>
        internal static double[][] SrCnn(double[] x, int windowSize, int backAdd, int lookahead, int averaging, int judgement, double threshold)
        {
            var rows = new double[x.Length][];
            for (int i = 0; i < x.Length; i++)
            {
                int start = Math.Max(0, i + 1 - Math.Max(2, windowSize)), m = i + 1 - start;
                if (m < 2)
                {
                    rows[i] = [0, 0, 0];
                    continue;
                }
                int la = Math.Min(Math.Max(1, lookahead), m - 1), size = 1;
                double slope = 0;
                for (int j = 1; j <= la; j++) slope += (x[i] - x[i - j]) / j / la;
                while (size < m + Math.Max(1, backAdd)) size *= 2;
                var v = new Complex[size];
                for (int j = 0; j < size; j++) v[j] = j < m ? x[start + j] : x[i] + slope;
                var spectrum = Fft(v, -1);
                var logAmp = spectrum.Select(c => Math.Log(Math.Max(c.Magnitude, 1e-12))).ToArray();
                for (int f = 0; f < size; f++)
                {
                    double residual = logAmp[f] - Mean(logAmp, Math.Max(0, f + 1 - Math.Max(1, averaging)), f + 1);
                    spectrum[f] = spectrum[f].Magnitude > 0 ? spectrum[f] / spectrum[f].Magnitude * Math.Exp(residual) : 0;
                }
                var saliency = Fft(spectrum, 1).Select(c => c.Magnitude).ToArray();
                double baseline = Mean(saliency, Math.Max(0, m - 1 - Math.Max(1, judgement)), m - 1);
                double score = baseline > 0 ? (saliency[m - 1] - baseline) / baseline : 0;
                rows[i] = [score > threshold ? 1 : 0, score, saliency[m - 1]];
            }
            return rows;
        }

        private static double Mean(double[] v, int from, int to) => to > from ? v.Skip(from).Take(to - from).Average() : 0;

        /// <summary>Standard score of v[i] against the (up to) h values before it; infinite when they have no spread.</summary>
        private static double Z(double[] v, int i, int h)
        {
            int from = Math.Max(0, i - Math.Max(2, h)), m = i - from;
            if (m < 2) return 0;
            double mean = Mean(v, from, i), d = v[i] - mean;
            double sd = Math.Sqrt(v.Skip(from).Take(m).Sum(a => (a - mean) * (a - mean)) / (m - 1));
            return d == 0 ? 0 : d / sd;
        }

        /// <summary>P(Z &gt; z) for a standard normal Z (Abramowitz and Stegun 7.1.26).</summary>
        private static double Tail(double z)
        {
            double a = Math.Abs(z) / Math.Sqrt(2), t = 1 / (1 + 0.3275911 * a);
            double q = 0.5 * t * (0.254829592 + t * (-0.284496736 + t * (1.421413741 + t * (-1.453152027 + t * 1.061405429)))) * Math.Exp(-a * a);
            return z >= 0 ? q : 1 - q;
        }

        /// <summary>z with P(Z &gt; z) = p, for 0 &lt; p &lt;= 0.5 (Abramowitz and Stegun 26.2.23).</summary>
        private static double Quantile(double p)
        {
            double t = Math.Sqrt(-2 * Math.Log(p));
            return t - (2.515517 + t * (0.802853 + t * 0.010328)) / (1 + t * (1.432788 + t * (0.189269 + t * 0.001308)));
        }

        /// <summary>Radix-2 discrete Fourier transform (sign -1 forward, +1 inverse without the 1/n scale).</summary>
        private static Complex[] Fft(Complex[] a, int sign)
        {
            int n = a.Length;
            if (n == 1) return [a[0]];
            var (even, odd) = (new Complex[n / 2], new Complex[n / 2]);
            for (int j = 0; j < n / 2; j++) (even[j], odd[j]) = (a[2 * j], a[2 * j + 1]);
            (even, odd) = (Fft(even, sign), Fft(odd, sign));
            var r = new Complex[n];
            for (int k = 0; k < n / 2; k++)
            {
                var t = Complex.FromPolarCoordinates(1, sign * 2 * Math.PI * k / n) * odd[k];
                (r[k], r[k + n / 2]) = (even[k] + t, even[k] - t);
            }
            return r;
        }
    }
}
