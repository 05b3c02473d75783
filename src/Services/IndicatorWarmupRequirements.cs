using System;
using System.Collections.Generic;
using System.Linq;

namespace MelriVel.Services
{
    /// <summary>
    /// The completed historical candle depth each registered indicator needs before its output is
    /// available, and, where a measured floor exists, before its output is stabilized.
    ///
    /// All 39 registered indicator IDs are declared. Each entry states its own function of the two
    /// parameters the scheduler exposes: the minimum decision window <c>M</c> and the supervised
    /// training frequency <c>F</c>.
    ///
    /// Two requirements are owned by this type:
    ///   producibility  = <see cref="RequiredCandlesFor"/> — candle depth for a FIRST non-null output.
    ///   sufficiency    = <see cref="SufficientCandlesFor"/> — candle depth for a STABILIZED output,
    ///                    or null when no finite depth is known.
    ///
    /// The measured sufficiency floors are: HT Trendline Slope and Price vs HT Trendline [750];
    /// HT Trendline Volume Slope and Volume vs HT Trendline [512]; Directional Movement Index [64];
    /// MACD [64]; SSA Spike Detection (Sell) [512]; SSA Spike Detection Volume (Buy) [51];
    /// SSA Change Point (Buy) [360]. All other bounded indicators use their producibility depth,
    /// with the derivation recorded per-entry in <see cref="IndicatorWarmupRule.Derivation"/>.
    /// </summary>
    public static class IndicatorWarmupRequirements
    {
        /// <summary>
        /// Records which configured window drives an indicator's depth; it does not itself change
        /// any computed value.
        /// </summary>
        public enum WindowSource
        {
            /// <summary>
            /// The indicator's configured period is the minimum decision window, so depth is a function of it.
            /// </summary>
            MinDecisionRounds,

            /// <summary>
            /// The indicator's configured period is the training frequency window.
            /// </summary>
            FrequencyRounds,

            /// <summary>
            /// The indicator trains on the full available history.
            /// </summary>
            FullHistory
        }

        /// <summary>
        /// Decides whether a rule gets a sufficiency function: Hard and Quality rules do, Unbounded
        /// rules get null.
        /// </summary>
        public enum WarmupBoundKind
        {
            /// <summary>
            /// The stated kernel/estimator precondition, unusable prefix, or configured-window constraint
            /// must be satisfied. The value is a hard floor.
            /// </summary>
            Hard,

            /// <summary>
            /// The wrapper raises a shorter configured history to its checked minimum before making the
            /// kernel call and still returns a value.
            /// </summary>
            Quality,

            /// <summary>
            /// Measurement found no finite output-stability depth through 1,000 candles.
            /// </summary>
            Unbounded
        }

        /// <summary>
        /// A single indicator's declared warm-up requirement.
        /// </summary>
        /// <param name="IndicatorId">The indicator ID the automation schedules.</param>
        /// <param name="Name">The indicator's display name.</param>
        /// <param name="Source">Which configured window sizes the kernel.</param>
        /// <param name="RequiredCandles">
        /// Producibility: completed candles needed for the first non-null output, as a function of
        /// (MinDecisionRounds, TrainingFrequencyRounds).
        /// </param>
        /// <param name="BoundKind">Whether the requirement is a Hard floor, a Quality floor or Unbounded.</param>
        /// <param name="SufficientCandles">
        /// Sufficiency: completed candles needed for a STABILIZED output, as a function of
        /// (MinDecisionRounds, TrainingFrequencyRounds). Null means the indicator has no finite output-stability depth through 1,000 candles.
        /// </param>
        /// <param name="Derivation">
        /// How the depth is derived, followed by the classification evidence.
        /// </param>
        public sealed record IndicatorWarmupRule(
            int IndicatorId,
            string Name,
            WindowSource Source,
            System.Func<int, int, int> RequiredCandles,
            WarmupBoundKind BoundKind,
            System.Func<int, int, int>? SufficientCandles,
            string Derivation);

        /// <summary>Slow EMA period of MACD.</summary>
        public const int MACD_SLOW_PERIOD = 26;

        /// <summary>Signal-line EMA period of MACD.</summary>
        public const int MACD_SIGNAL_PERIOD = 9;

        /// <summary>Lower bound of the RSI period.</summary>
        public const int RSI_WINDOW = 14;

        /// <summary>
        /// Fixed 14-bar Wilder smoothing window of the DMI, also the lower bound of the ADX window.
        /// </summary>
        public const int DMI_WINDOW = 14;

        /// <summary>Bollinger/VWAP lower clamp: the period is raised to at least 20.</summary>
        public const int BOLLINGER_VWAP_MIN_PERIOD = 20;

        /// <summary>
        /// Number of leading ADX samples that carry no value.
        /// </summary>
        public const int ADX_WINDOW = 100;

        /// <summary>
        /// HT Trendline zeroes every value at or below a 60-candle prefix.
        /// </summary>
        public const int HT_TRENDLINE_LOOKBACK = 60;

        /// <summary>
        /// Minimum window every moving-average style wrapper uses: <c>Math.Max(3, m)</c>.
        /// </summary>
        public const int MOVING_AVERAGE_MIN_WINDOW = 3;

        /// <summary>
        /// Weighted linear-trend forecasting raises the requested lookback to at least 120 bars.
        /// </summary>
        public const int POLYNOMIAL_MIN_LOOKBACK = 120;

        /// <summary>
        /// Every supervised-ML averaging mode needs at least 50 historical training rows.
        /// </summary>
        public const int SUPERVISED_ML_MIN_TRAINING_ROWS = 50;

        /// <summary>
        /// The market-regime detector's minimum window in candles.
        /// </summary>
        public const int REGIME_WINDOW = 96;

        /// <summary>
        /// The market-regime window is a hard minimum.
        /// </summary>
        public const WarmupBoundKind REGIME_BOUND_KIND = WarmupBoundKind.Hard;

        /// <summary>
        /// Factor by which <see cref="Widen"/> scales a window.
        /// </summary>
        public const int WIDE_WINDOW_MULTIPLIER = 4;

        /// <summary>
        /// Built once in the static initializer; a duplicate ID in BuildRules makes ToDictionary
        /// throw, which surfaces as a TypeInitializationException on first use of this class.
        /// </summary>
        private static readonly Dictionary<int, IndicatorWarmupRule> Rules = BuildRules();

        /// <summary>
        /// Indicator IDs the declaration covers.
        /// </summary>
        public static IReadOnlyCollection<int> DeclaredIndicatorIds => Rules.Keys;

        /// <summary>
        /// True only for IDs listed in BuildRules; RequiredCandlesFor and SufficientCandlesFor
        /// throw for any other ID.
        /// </summary>
        public static bool IsDeclared(int indicatorId)
        {
            return Rules.ContainsKey(indicatorId);
        }

        /// <summary>
        /// Returns null rather than throwing for an undeclared ID.
        /// </summary>
        public static IndicatorWarmupRule? Find(int indicatorId)
        {
            return Rules.TryGetValue(indicatorId, out IndicatorWarmupRule? rule) ? rule : null;
        }

        /// <summary>
        /// Producibility: completed candles required for an indicator's first non-null output, as a
        /// function of the two schedule parameters.
        /// </summary>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// The indicator has no declared warm-up requirement. A stale or new indicator must be added
        /// to the declaration before it can be used in a run.
        /// </exception>
        public static int RequiredCandlesFor(int indicatorId, long minDecisionRounds, long frequencyRounds)
        {
            IndicatorWarmupRule? rule = Find(indicatorId) ??
                throw new System.ArgumentOutOfRangeException(nameof(indicatorId), indicatorId,
                    $"Indicator {indicatorId} has no declared warm-up requirement. A stale or new indicator " +
                    "must be added to IndicatorWarmupRequirements before it can be used in a run.");

            // Both parameters are clamped to 1..4,194,303 first, so zero or negative schedule
            // values behave as 1 and a huge long never truncates into a negative int.
            int windowRounds = ToWindow(minDecisionRounds);
            int frequencyWindow = ToWindow(frequencyRounds);
            // Every rule wraps its arithmetic in checked, so a combination that overflows int
            // throws OverflowException rather than returning a wrapped depth.
            return rule.RequiredCandles(windowRounds, frequencyWindow);
        }

        /// <summary>
        /// Sufficiency: the depth for a stabilized output. <c>null</c> when the indicator has no
        /// finite output-stability depth through 1,000 candles.
        /// </summary>
        public static int? SufficientCandlesFor(int indicatorId, long minDecisionRounds, long frequencyRounds)
        {
            IndicatorWarmupRule? rule = Find(indicatorId) ??
                throw new System.ArgumentOutOfRangeException(nameof(indicatorId), indicatorId,
                    $"Indicator {indicatorId} has no declared warm-up requirement.");
            // Null means Unbounded: callers must treat it as "no finite depth known", not as zero
            // candles.
            if (rule.SufficientCandles == null)
            {
                return null;
            }

            int windowRounds = ToWindow(minDecisionRounds);
            int frequencyWindow = ToWindow(frequencyRounds);
            // For an ID with a measured floor this is max(producibility, floor); for example, MACD
            // with M=10 gives max(26+9+10, 64) = 64.
            return rule.SufficientCandles(windowRounds, frequencyWindow);
        }

        private static int ToWindow(long configured)
        {
            // Zero and negative configured windows are treated as a window of 1 rather than
            // rejected.
            if (configured < 1)
            {
                return 1;
            }

            // 4,194,303 is 2^22 - 1, so the largest depth here, Widen at four times this cap,
            // stays below int.MaxValue.
            return configured > 4_194_303 ? 4_194_303 : (int)configured;
        }

        private static int Widen(int window)
        {
            // checked makes an out-of-range product throw rather than wrap; inputs clamped by
            // ToWindow stay in range.
            return checked(window * WIDE_WINDOW_MULTIPLIER);
        }

        /// <summary>
        /// Every wrapper sizes its kernel with <c>Math.Max(3, m)</c>, so the effective minimum window
        /// is 3. Kernels that throw below 3 samples (<c>Calc_WeightedMovingAverage</c>) make this floor
        /// necessary, not cosmetic.
        /// </summary>
        private static int MaMin(int m)
        {
            // Example: M=1 gives 3, and M=10 gives 10.
            return Math.Max(MOVING_AVERAGE_MIN_WINDOW, m);
        }

        private static Dictionary<int, IndicatorWarmupRule> BuildRules()
        {
            // IDs are listed by family, not in numeric order; ToDictionary keys them by ID, so
            // list order has no effect.
            var list = new List<IndicatorWarmupRule>
            {
                // ---------------------------------------------------------------------
                // HT-trendline family: indicators 1, 2, 3, 4.
                // Calc_HTTrendline zeroes indices at or below 60, then max(3,M) trailing
                // samples are read, +1 to clear the strict '<=' guard.
                // ---------------------------------------------------------------------
                Rule(1, "HT Trendline Slope", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(HT_TRENDLINE_LOOKBACK + MaMin(m) + 1),
                    "K=HT_TRENDLINE_LOOKBACK (Calc_HTTrendline zeros at or below 60) + T=max(3,M) trailing slope samples, +1 to clear the strict '<=' guard."),
                Rule(2, "HT Trendline Volume Slope", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(HT_TRENDLINE_LOOKBACK + MaMin(m) + 1),
                    "Same recurrence as the price slope variant, run over the volume series."),
                Rule(3, "Price vs HT Trendline", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(HT_TRENDLINE_LOOKBACK + MaMin(m) + 1),
                    "Same 60-bar recurrence; the wrapper reads .Last() but shares the family rule."),
                Rule(4, "Volume vs HT Trendline", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(HT_TRENDLINE_LOOKBACK + MaMin(m) + 1),
                    "Same 60-bar recurrence over the volume series."),

                // ---------------------------------------------------------------------
                // DMI / ADX:
                //     DMI: K = DMI_WINDOW + max(3, M).
                //     ADX: K = max(ADX_WINDOW, 2 * max(DMI_WINDOW, M)) + max(3, M).
                // ---------------------------------------------------------------------
                Rule(5, "Directional Movement Index", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(DMI_WINDOW + MaMin(m)),
                    "K=DMI_WINDOW (fixed 14-bar Wilder smoothing) + T=max(3,M) trailing samples the wrapper differences."),
                Rule(6, "Average Directional Index", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(Math.Max(ADX_WINDOW, Math.Max(DMI_WINDOW, m) * 2) + MaMin(m)),
                    "K=max(ADX_WINDOW,2*max(DMI_WINDOW,M)) for the two sequential Wilder smooths + T=max(3,M) trailing samples the wrapper differences."),

                // ---------------------------------------------------------------------
                // RSI / volume RSI. The wrapper reads the last value only:
                //     K = max(RSI_WINDOW, M) + 1.
                // ---------------------------------------------------------------------
                Rule(7, "Relative Strength Index", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(Math.Max(RSI_WINDOW, m) + 1),
                    "K=max(RSI_WINDOW, M) + T=1 (the wrapper reads rsi.Last() only)."),
                Rule(8, "RSI of Volume", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(Math.Max(RSI_WINDOW, m) + 1),
                    "Same kernel over the volume series."),

                // ---------------------------------------------------------------------
                // SMA / EMA / WMA and their volume variants: w = max(3,M).
                // The kernel needs w samples and the wrapper reads TakeLast(w) and compares
                // first to last, so the depth is 2 * max(3,M).
                // ---------------------------------------------------------------------
                Rule(9, "Simple Moving Average", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(MaMin(m) * 2),
                    "K=w and T=w with w=max(3,M): the kernel emits partial averages below w, and the wrapper compares the first and last of TakeLast(w)."),
                Rule(10, "SMA of Volume", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(MaMin(m) * 2),
                    "Same kernel over the volume series."),
                Rule(11, "Exponential Moving Average", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(MaMin(m) * 2),
                    "Recursive EMA seeded from the series head; K=w, T=w with w=max(3,M)."),
                Rule(12, "EMA of Volume", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(MaMin(m) * 2),
                    "Same kernel over the volume series."),
                Rule(13, "Weighted Moving Average", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(MaMin(m) * 2),
                    "K=w, T=w with w=max(3,M); Calc_WeightedMovingAverage also throws below 3 samples."),
                Rule(14, "WMA of Volume", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(MaMin(m) * 2),
                    "Same kernel over the volume series."),

                // ---------------------------------------------------------------------
                // MACD. The 26-bar slow EMA plus the 9-bar signal EMA, then the wrapper
                // reads the last max(3,M) histogram samples:
                //     K = 35 + max(3,M).
                // ---------------------------------------------------------------------
                Rule(24, "MACD", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(MACD_SLOW_PERIOD + MACD_SIGNAL_PERIOD + MaMin(m)),
                    "Calc_MACD throws below the 26-bar slow EMA; the signal line adds a 9-bar EMA on top, then the wrapper reads max(3,M) trailing histogram samples."),

                // ---------------------------------------------------------------------
                // Weighted volatility-window kernel sized by w = max(3,M): K = w, T = w.
                // ---------------------------------------------------------------------
                Rule(15, "Elevator Ride", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(MaMin(m) * 2),
                    "Windowed OHLCV/time weighting sized by max(3,M); K=w, T=w."),

                // ---------------------------------------------------------------------
                // Bollinger Bands and VWAP raise their period to at least 20; Rate of
                // Change and On-Balance Volume use w = max(3,M).
                // ---------------------------------------------------------------------
                Rule(25, "Bollinger Bands", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(Math.Max(BOLLINGER_VWAP_MIN_PERIOD, m) * 2),
                    "Built on Calc_SimpleMovingAverage with a period raised to at least 20; same K=w, T=w shape."),
                Rule(26, "Rate of Change", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(MaMin(m) + 1),
                    "Reads price[n-1-w] against price[n-1] with w=max(3,M), so it needs w+1 samples."),
                Rule(27, "On-Balance Volume", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(MaMin(m) * 2),
                    "Cumulative volume flow compared against its own max(3,M) moving average; K=w, T=w."),
                Rule(28, "VWAP", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(Math.Max(BOLLINGER_VWAP_MIN_PERIOD, m) + 1),
                    "Rolling VWAP over a period raised to at least 20; the wrapper reads the last value only."),

                // ---------------------------------------------------------------------
                // Weighted linear-trend forecasting (indicator IDs 22/23). Both wrappers
                // raise M to at least POLYNOMIAL_MIN_LOOKBACK; +1 keeps a separate
                // current/extrapolated bar:
                //     K = max(120, M) + 1.
                // ---------------------------------------------------------------------
                Rule(22, "Weighted Linear Trend Forecast", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(Math.Max(POLYNOMIAL_MIN_LOOKBACK, m) + 1),
                    "The wrapper requests max(M,120) regression samples; +1 preserves a separate current/extrapolated bar instead of silently shrinking the fit."),
                Rule(23, "Weighted Linear Trend Volume Forecast", WindowSource.MinDecisionRounds, (m, f) =>
                    checked(Math.Max(POLYNOMIAL_MIN_LOOKBACK, m) + 1),
                    "Same regression over the volume series."),

                // ---------------------------------------------------------------------
                // SSA family, F = frequency. ForecastBySsa enforces
                // trainSize > 2 * windowSize with trainSize = n - 1, i.e. n > 2F + 1:
                //     K = 2*F + 2.
                // ---------------------------------------------------------------------
                Rule(17, "SSA Forecast", WindowSource.FrequencyRounds, (m, f) =>
                    checked(f * 2 + 2),
                    "ForecastBySsa requires trainSize > 2*windowSize; with trainSize = n-1 the configured window F survives only when n >= 2F+2."),
                Rule(39, "SSA Confidence-Band Forecast", WindowSource.FrequencyRounds, (m, f) =>
                    checked(f * 2 + 2),
                    "Same SSA estimator, additionally reading its confidence bounds."),
                Rule(20, "SSA Spike Detection (Buy)", WindowSource.FrequencyRounds, (m, f) =>
                    checked(f * 2 + 2),
                    "SSA spike detection shares the trainSize > 2*windowSize constraint."),
                Rule(18, "SSA Spike Detection (Sell)", WindowSource.FrequencyRounds, (m, f) =>
                    checked(f * 2 + 2),
                    "SSA spike detection shares the trainSize > 2*windowSize constraint."),
                Rule(21, "SSA Spike Detection Volume (Buy)", WindowSource.FrequencyRounds, (m, f) =>
                    checked(f * 2 + 2),
                    "Same estimator over the volume series."),
                Rule(19, "SSA Spike Detection Volume (Sell)", WindowSource.FrequencyRounds, (m, f) =>
                    checked(f * 2 + 2),
                    "Same estimator over the volume series."),
                Rule(31, "SSA Change Point (Buy)", WindowSource.FrequencyRounds, (m, f) =>
                    checked(f * 2 + 2),
                    "SSA change-point detection shares the trainSize > 2*windowSize constraint."),
                Rule(32, "SSA Change Point (Sell)", WindowSource.FrequencyRounds, (m, f) =>
                    checked(f * 2 + 2),
                    "SSA change-point detection shares the trainSize > 2*windowSize constraint."),

                // ---------------------------------------------------------------------
                // SR-CNN: windowSize = max(F, n / 24) with side windows of windowSize/3:
                //     K = 2*F + 2.
                // ---------------------------------------------------------------------
                Rule(29, "SR-CNN Anomaly (Buy)", WindowSource.FrequencyRounds, (m, f) =>
                    checked(f * 2 + 2),
                    "windowSize=max(F, n/24) with backAdd and lookahead windows of windowSize/3 each; 2F+2 covers the window plus both side windows for the configured F."),
                Rule(30, "SR-CNN Anomaly (Sell)", WindowSource.FrequencyRounds, (m, f) =>
                    checked(f * 2 + 2),
                    "Same detector, sell direction."),

                // ---------------------------------------------------------------------
                // Supervised-ML averaging modes. Training uses history.Count - 1 rows and
                // needs at least 50 of them:
                //     K = 51 candles.
                // ---------------------------------------------------------------------
                Rule(16, "ML FastTree", WindowSource.FullHistory, (m, f) =>
                    checked(SUPERVISED_ML_MIN_TRAINING_ROWS + 1),
                    "Trains on history.Count-1 rows; minimumExampleCountPerLeaf is max(1, rows/50), so below 50 rows a 20-leaf tree fits noise."),
                Rule(33, "ML FastTree Tweedie", WindowSource.FullHistory, (m, f) =>
                    checked(SUPERVISED_ML_MIN_TRAINING_ROWS + 1),
                    "Same training-row shape as FastTree with a Tweedie loss."),
                Rule(34, "ML FastForest", WindowSource.FullHistory, (m, f) =>
                    checked(SUPERVISED_ML_MIN_TRAINING_ROWS + 1),
                    "Random forest over the same training rows."),
                Rule(35, "ML LightGBM", WindowSource.FullHistory, (m, f) =>
                    checked(SUPERVISED_ML_MIN_TRAINING_ROWS + 1),
                    "Histogram-based boosting over the same training rows."),
                Rule(36, "ML SDCA", WindowSource.FullHistory, (m, f) =>
                    checked(SUPERVISED_ML_MIN_TRAINING_ROWS + 1),
                    "Linear regression over the same training rows."),
                Rule(37, "ML GAM Classifier", WindowSource.FullHistory, (m, f) =>
                    checked(SUPERVISED_ML_MIN_TRAINING_ROWS + 1),
                    "Directional classifier over the same training rows."),
                Rule(38, "ML Stacking Ensemble", WindowSource.FullHistory, (m, f) =>
                    checked(SUPERVISED_ML_MIN_TRAINING_ROWS + 1),
                    "Trains three base models plus a meta-model on the same training rows.")
            };

            // An ID listed twice throws ArgumentException here, so each ID must appear exactly
            // once.
            return list.ToDictionary(r => r.IndicatorId);
        }

        /// <summary>
        /// Declares a rule and attaches its classification evidence.
        /// </summary>
        private static IndicatorWarmupRule Rule(
            int id,
            string name,
            WindowSource source,
            Func<int, int, int> required,
            string derivation)
        {
            // Classify throws for an ID missing from its switch, so every ID added to the list
            // must also be added there.
            WarmupBoundKind boundKind = Classify(id);
            // Sufficiency depends on the class: Unbounded gets null even if a measured floor is
            // listed for that ID.
            Func<int, int, int>? sufficient = SufficiencyFor(id, boundKind, required);
            return new IndicatorWarmupRule(id, name, source, required, boundKind, sufficient,
                derivation + " " + ClassificationEvidence(boundKind));
        }

        /// <summary>
        /// The text is appended to each rule's Derivation, so it becomes part of the Derivation
        /// string callers read.
        /// </summary>
        private static string ClassificationEvidence(WarmupBoundKind boundKind) => boundKind switch
        {
            WarmupBoundKind.Hard =>
                "Classified Hard because the stated kernel/estimator precondition, unusable prefix, or configured-window constraint must be satisfied.",
            WarmupBoundKind.Quality =>
                "Classified Quality because the wrapper still returns a value after raising a shorter configured period internally.",
            WarmupBoundKind.Unbounded =>
                "Classified Unbounded because Cycle 82 measurement found no finite output-stability depth through 1,000 candles in the published four-scenario matrix.",
            _ => throw new ArgumentOutOfRangeException(nameof(boundKind), boundKind, null)
        };

        /// <summary>
        /// Every registered ID receives exactly one class. A new or stale ID fails rather than
        /// silently inheriting a class.
        /// </summary>
        private static WarmupBoundKind Classify(int indicatorId)
        {
            // Every ID in BuildRules must appear in exactly one arm; the switch arms have to stay
            // in step with the rule list.
            return indicatorId switch
            {
                // The wrapper raises a shorter configured period internally.
                22 or 23 or 25 or 28 => WarmupBoundKind.Quality,

                // No finite output-stability depth through 1,000 candles.
                15 or 16 or 17 or 20 or 27 or 33 or 34 or 35 or 36 or 37 or 38 or 39 => WarmupBoundKind.Unbounded,

                // Remaining methods have a hard window, prefix or estimator precondition.
                1 or 2 or 3 or 4 or 5 or 6 or 7 or 8 or 9 or 10 or 11 or 12
                or 13 or 14 or 18 or 19 or 21 or 24 or 26 or 29 or 30 or 31 or 32
                    => WarmupBoundKind.Hard,
                _ => throw new InvalidOperationException($"Indicator {indicatorId} has no Cycle 82 warm-up-bound classification.")
            };
        }

        /// <summary>
        /// Returns no sufficiency for Unbounded indicators. Otherwise returns the producibility depth,
        /// raised to the measured floor where one exists.
        /// </summary>
        private static Func<int, int, int>? SufficiencyFor(
            int indicatorId, WarmupBoundKind boundKind, Func<int, int, int> required)
        {
            if (boundKind == WarmupBoundKind.Unbounded)
            {
                return null;
            }

            // 0 means no measured floor, so the producibility function is reused unchanged.
            int measuredTail = indicatorId switch
            {
                1 or 3 => 750,
                2 or 4 => 512,
                5 => 64,
                24 => 64,
                18 => 512,
                21 => 51,
                31 => 360,
                _ => 0
            };
            // The floor is a minimum only: once M or F pushes producibility above it, the larger
            // value wins. For example, ID 21 with F=40 gives max(82, 51) = 82.
            return measuredTail == 0
                ? required
                : (m, f) => Math.Max(required(m, f), measuredTail);
        }
    }
}
