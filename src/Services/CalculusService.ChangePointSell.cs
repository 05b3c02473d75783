/*
 * Turns a list of SymbolHistory rows into a projected next price using ML.NET's SSA change-point
 * detector over the lastPrice series. GetML_SSAChangePointSell wraps Calc_SSAChangePointSell. That
 * method maps each row to a TrainingDataPoint and fits and applies the detector. It then pairs the
 * newest detector rows with the newest history rows, newest first, and hands them to
 * EvaluateChangePointSell for a multiplier on the last price. The nested classes are row and
 * output schemas for ML.NET, and their property names and VectorType sizes decide which columns
 * are read and written.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MelriVel.Data;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.TimeSeries;
using Microsoft.ML.Transforms.TimeSeries;
using Microsoft.ML.Trainers.FastTree;
using Microsoft.ML.Trainers.LightGbm;

namespace MelriVel.Services
{
    /// <summary>
    /// Emits SSA change-point sell projections from accumulated SymbolHistory rows.
    /// </summary>
    public partial class CalculusService
    {
        /// <summary>
        /// Builds the prediction record from two things: a price from Calc_SSAChangePointSell with
        /// at least 3 decision rounds, and a timestamp one bar ahead of the last row. history must
        /// hold at least one row, because Last() throws on an empty list.
        /// </summary>
        public BotTickerPrediction GetML_SSAChangePointSell(MLContext ml, ILGPU.Runtime.Accelerator accel, string symbol, int frequencyRounds, List<SymbolHistory> history)
        {
            float projectedPrice = Calc_SSAChangePointSell(ml, Math.Max(frequencyRounds, 3), history);
            // The gap between the two newest openTime values is added to the last one, so
            // openTimes 1000 and 1600 give an OpenTimeTicks of 2200. With a single row both
            // entries are that row, diff is 0, and the projection repeats the last openTime.
            var arrDate = history.TakeLast(2).Select(d => d.openTime).ToList();
            float lastPrice = (float)history.Last().lastPrice;
            long diff = arrDate.Last() - arrDate.First();

            return new BotTickerPrediction()
            {
                Prediction = (decimal)projectedPrice,
                Symbol = symbol,
                OpenTimeTicks = arrDate.Last() + diff,
                Current = (decimal)lastPrice,
                Id = 0
            };
        }

        /// <summary>
        /// Fits the detector on the whole history, so the training window is Count − 1 and the
        /// change history grows with the data. For example, with 100 rows and minDecisionRounds 3,
        /// trainingWindow is 99 and changeHistory is max(3, 100/24 = 4) = 4, under the cap of (99 −
        /// 1)/2 = 49. The seasonality window is then max(2, 4/4) = 2.
        /// </summary>
        public float Calc_SSAChangePointSell(MLContext ml, int minDecisionRounds, List<SymbolHistory> history)
        {
            int trainingWindow = history.Count - 1;
            int changeHistory = Math.Max(minDecisionRounds, history.Count / 24);
            // Caps the change history just under half the training window and floors it at 1. With
            // 5 rows the window is 4, and the cap (4 − 1)/2 = 1 overrides the minimum of 3.
            changeHistory = Math.Max(1, Math.Min(changeHistory, (trainingWindow - 1) / 2));

            // Output column "Prediction" is read back by ChangePointPrediction, and input column
            // "Price" is TrainingDataPoint.Price. The remaining arguments are confidence 93,
            // change history, training window, a seasonality window of at least 2,
            // signed-difference error, power martingale, and epsilon 0.1.
            var estimator = ml.Transforms.DetectChangePointBySsa(
                "Prediction",
                "Price",
                93d,
                changeHistory,
                trainingWindow,
                Math.Max(2, changeHistory / 4),
                ErrorFunction.SignedDifference,
                MartingaleType.Power,
                0.1);

            IDataView dataView = ml.Data.LoadFromEnumerable(history.Select(h => TrainingDataPoint.FromTradeHistory(h)));
            // Fit and Transform run on the same view, so each input row gets one output row in the
            // same order, which the tail pairing below relies on.
            IDataView transformed = estimator.Fit(dataView).Transform(dataView);

            // At least two rounds are compared; calls through GetML_SSAChangePointSell always pass
            // 3 or more.
            int rounds = minDecisionRounds < 2 ? 2 : minDecisionRounds;
            // reuseRowObject false yields a fresh object per row, which the list needs in order to
            // keep distinct rows. The last rounds rows are reversed so the newest comes first.
            var predictions = ml.Data.CreateEnumerable<ChangePointPrediction>(transformed, reuseRowObject: false)
                .ToList()
                .TakeLast(rounds)
                .Reverse();
            // History gets the same tail-and-reverse, so Zip pairs each detector output with the
            // row that produced it.
            var recent = history.TakeLast(rounds).Reverse();
            var pairs = predictions.Zip(recent);

            // The result is the last price times the returned factor; a last price of 50 and a
            // factor of 1.02 give 51.
            float factor = EvaluateChangePointSell(rounds, pairs);
            return (float)history.Last().lastPrice * factor;
        }

        public class TrainingDataPoint
        {
            public DateTime Date { get; set; }
            public float Price { get; set; }

            /// <summary>
            /// ML.NET expects each Features array to have exactly the declared 10 elements, which
            /// the constructor provides.
            /// </summary>
            [VectorType(10)]
            public float[] Features { get; set; }
            public float Weight { get; set; }

            public TrainingDataPoint()
            {
                Features = new float[10];
                Features[0] = 0;
                Features[1] = 0;
                Features[2] = 0;
                Features[3] = 0;
                Features[4] = 0;
                Features[5] = 0;
                Features[6] = 0;
                Features[7] = 0;
                Features[8] = 0;
                Features[9] = 0;
            }
            /// <summary>
            /// Price is lastPrice, slots 0–4 hold open, volume, quote volume, high and low, and
            /// slots 5–9 hold calendar parts of Date. Date comes from the DateTime tick-count
            /// constructor applied to openTime.
            /// </summary>
            public static TrainingDataPoint FromTradeHistory(SymbolHistory th)
            {
                try
                {
                    var x = new TrainingDataPoint()
                    {
                        Date = new DateTime(th.openTime),
                        Price = (float)th.lastPrice
                    };


                    x.Features[0] = (float)th.openPrice;
                    x.Features[1] = (float)th.volume;
                    x.Features[2] = (float)th.quoteVolume;
                    x.Features[3] = (float)th.highPrice;
                    x.Features[4] = (float)th.lowPrice;

                    // day of year, month, day, hour, minute features
                    x.Features[5] = (float)x.Date.DayOfYear;
                    x.Features[6] = (float)x.Date.Month;
                    x.Features[7] = (float)x.Date.Day;
                    x.Features[8] = (float)x.Date.Hour;
                    x.Features[9] = (float)x.Date.Minute;

                    return x;
                }
                catch (Exception)
                {
                    throw;
                }
            }
            /// <summary>
            /// Uses the same layout but with volume as the modeled Price and lastPrice moved into
            /// slot 1, so the detector setup would follow volume instead.
            /// </summary>
            public static TrainingDataPoint FromTradeHistoryVolume(SymbolHistory th)
            {
                try
                {
                    var x = new TrainingDataPoint()
                    {
                        Date = new DateTime(th.openTime),
                        Price = (float)th.volume
                    };
                    x.Features[0] = (float)th.openPrice;
                    x.Features[1] = (float)th.lastPrice;
                    x.Features[2] = (float)th.quoteVolume;
                    x.Features[3] = (float)th.highPrice;
                    x.Features[4] = (float)th.lowPrice;

                    // day of year, month, day, hour, minute features
                    x.Features[5] = x.Date.DayOfYear;
                    x.Features[6] = (float)x.Date.Month;
                    x.Features[7] = (float)x.Date.Day;
                    x.Features[8] = (float)x.Date.Hour;
                    x.Features[9] = (float)x.Date.Minute;

                    return x;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public class Prediction
        {
            public float[] Price { get; set; }
            public float[] LowerBoundConfidence { get; set; }
            public float[] UpperBoundConfidence { get; set; }
        }

        /// <summary>
        /// Good is true when priceChange is positive. Features holds eleven values: lastPrice
        /// first, then the ten values TrainingDataPoint uses, in the same order.
        /// </summary>
        public class FastTreeTrainingDataPoint
        {
            /// <summary>
            /// Label to predict. The sample is good if its price change is positive.
            /// </summary>
            public bool Good { get; set; }

            /// <summary>
            /// Numeric version of the Label field. This is required if using the FastTree regression trainer.
            /// </summary>
            public Single Label { get; set; }

            /// <summary>
            /// Features that are used to train the model.
            /// </summary>
            [VectorType(11)]
            public Single[] Features { get; set; }

            public FastTreeTrainingDataPoint()
            {
                Features = new Single[11];
                Features[0] = 0;
                Features[1] = 0;
                Features[2] = 0;
                Features[3] = 0;
                Features[4] = 0;
                Features[5] = 0;
                Features[6] = 0;
                Features[7] = 0;
                Features[8] = 0;
                Features[9] = 0;
                Features[10] = 0;
            }
            public static FastTreeTrainingDataPoint FromTradeHistory(SymbolHistory th)
            {
                var x = new FastTreeTrainingDataPoint()
                {
                    Good = (Single)th.priceChange > 0
                };

                DateTime tdsWhen = new DateTime(th.openTime);
                int index = 0;
                x.Features[index++] = (float)th.lastPrice;
                x.Features[index++] = (float)th.openPrice;
                x.Features[index++] = (float)th.volume;
                x.Features[index++] = (float)th.quoteVolume;
                x.Features[index++] = (float)th.highPrice;
                x.Features[index++] = (float)th.lowPrice;

                // day of year, month, day, hour, minute features
                x.Features[index++] = (float)tdsWhen.DayOfYear;
                x.Features[index++] = (float)tdsWhen.Month;
                x.Features[index++] = (float)tdsWhen.Day;
                x.Features[index++] = (float)tdsWhen.Hour;
                x.Features[index++] = (float)tdsWhen.Minute;

                return x;
            }

            /// <summary>
            /// Builds the eleven-slot layout from raw values, leaving Good and Label at their
            /// defaults. The slot order must match FromTradeHistory, or a model trained on one
            /// would read the other's features from the wrong slots.
            /// </summary>
            public static FastTreeTrainingDataPoint Create(float lastPrice, float openPrice, float volume, float quoteVolume, float highPrice, float lowPrice, DateTime tdsWhen)
            {
                var x = new FastTreeTrainingDataPoint();
                int index = 0;
                x.Features[index++] = lastPrice;
                x.Features[index++] = openPrice;
                x.Features[index++] = volume;
                x.Features[index++] = quoteVolume;
                x.Features[index++] = highPrice;
                x.Features[index++] = lowPrice;

                // day of year, month, day, hour, minute features
                x.Features[index++] = (float)tdsWhen.DayOfYear;
                x.Features[index++] = (float)tdsWhen.Month;
                x.Features[index++] = (float)tdsWhen.Day;
                x.Features[index++] = (float)tdsWhen.Hour;
                x.Features[index++] = (float)tdsWhen.Minute;

                return x;
            }
        }

        public class SpikePrediction
        {
            [VectorType(3)]
            public double[] Spike { get; set; }
        }
        public class FastTreeRegressionPrediction
        {
            public float Score { get; set; }
        }
        /// <summary>
        /// Stacking meta row: the three regression ensemble outputs as features.
        /// </summary>
        public class StackingMetaDataPoint
        {
            public float Label { get; set; }

            [VectorType(3)]
            public float[] Features { get; set; } = new float[3];
        }

        /// <summary>
        /// Holds three base transformers, a meta transformer that takes their three scores as
        /// features, and the row count they were trained at.
        /// </summary>
        private sealed class CachedStackModel
        {
            public ITransformer FastTree { get; set; }
            public ITransformer LightGbm { get; set; }
            public ITransformer Sdca { get; set; }
            public ITransformer Meta { get; set; }
            public int TrainedAtRowCount { get; set; }
        }

        public class GamClassifierPrediction
        {
            public bool PredictedLabel { get; set; }
            public float Probability { get; set; }
            public float Score { get; set; }
        }
        public class SrCnnPrediction
        {
            [VectorType(3)]
            public double[] Prediction { get; set; }
        }
        /// <summary>
        /// The property name matches the detector's output column, and its four elements are the
        /// alert flag, raw score, p-value and martingale value.
        /// </summary>
        public class ChangePointPrediction
        {
            [VectorType(4)]
            public double[] Prediction { get; set; }
        }
    }
}
