using MelriVel.Data;
using ILGPU.Runtime;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Transforms.TimeSeries;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelriVel.Services
{
    /// <summary>
    /// Machine-learning inference helpers that predict the next price of a symbol.
    /// </summary>
    public partial class CalculusService
    {
        /// <summary>
        /// Binary classifier that scores whether the next bar is likely above or below the current
        /// price. The returned heuristic price adjusts the last close by a small bounded premium/discount.
        /// </summary>
        public float Calc_GamClassifierPrediction(MLContext ml, int minDecisionRounds, List<SymbolHistory> history)
        {
            // Each row is labelled with whether the following bar closed higher, so the final bar
            // has no label and is left out. A history of n bars gives n-1 rows.
            var orderedData = new List<FastTreeTrainingDataPoint>();
            for (var x = 0; x < history.Count - 1; x++)
            {
                var item = FastTreeTrainingDataPoint.FromTradeHistory(history[x]);
                item.Good = (float)history[x + 1].lastPrice > (float)history[x].lastPrice;
                orderedData.Add(item);
            }

            var lastPrice = (float)history.Last().lastPrice;

            // The GAM binary trainer needs examples of both classes. Fewer than four rows, or a
            // series that only rose or only fell, returns the last price unchanged instead of
            // training.
            var hasPositive = orderedData.Any(d => d.Good);
            var hasNegative = orderedData.Any(d => !d.Good);
            if (orderedData.Count < 4 || !hasPositive || !hasNegative)
            {
                return lastPrice;
            }

            var inMemoryData = ml.Data.LoadFromEnumerable(orderedData);
            var model = ml.Transforms.NormalizeMinMax("Features")!
                .Append(ml.BinaryClassification.Trainers.Gam(
                    labelColumnName: "Good",
                    featureColumnName: "Features",
                    numberOfIterations: ADX_WINDOW_SIZE,
                    maximumBinCountPerFeature: 255,
                    learningRate: 0.002))
                .Fit(inMemoryData);

            var predictionFunction = ml.Model
                .CreatePredictionEngine<FastTreeTrainingDataPoint, GamClassifierPrediction>(model);
            var lastBar = FastTreeTrainingDataPoint.FromTradeHistory(history.Last());
            var prediction = predictionFunction.Predict(lastBar);
            // A NaN probability is treated as no signal (0.5), which gives a zero premium and
            // returns the last price.
            var probability = float.IsNaN(prediction.Probability)
                ? 0.5f
                : Math.Clamp(prediction.Probability, 0f, 1f);
            // Maps probability 0..1 to a premium of -5%..+5%. For example, probability 0.8 gives
            // (0.8-0.5)*0.1 = +0.03, so a last price of 100 becomes 103.
            var directionalPremium = (probability - 0.5f) * 0.1f;

            // With the premium limited to ±5%, the 0.5x..2x clamp cannot bind for a positive
            // price. It only bounds the result in form with the other predictors.
            return Math.Clamp(lastPrice * (1f + directionalPremium), lastPrice * 0.5f, lastPrice * 2f);
        }

        public BotTickerPrediction GetML_StackingEnsemblePrediction(MLContext ml, Accelerator accel,
            string symbol, List<SymbolHistory> history, long iteration)
        {
            // The decision-round floor grows with history length. For example, 240 bars give
            // max(3, 10) = 10, and 48 bars give 3.
            var predPrice = Calc_StackingEnsemblePrediction(ml, symbol,
                minDecisionRounds: Math.Max(3, history.Count / 24), history);
            var times = history.TakeLast(2).Select(d => d.openTime).ToList();
            var lastPrice = (float)history.Last().lastPrice;

            return new BotTickerPrediction()
            {
                Prediction = (decimal)predPrice,
                Symbol = symbol,
                OpenTimeTicks = times.Last() + (times.Last() - times.First()),
                Current = (decimal)lastPrice,
                Id = 0
            };
        }

        /// <summary>
        /// Stacking ensemble that predicts next close from price-derived model features.
        /// </summary>
        public float Calc_StackingEnsemblePrediction(MLContext ml, int minDecisionRounds,
    List<SymbolHistory> history)
        {
            // An empty symbol means calls through this overload bypass stackModelCache and train
            // on every call.
            return Calc_StackingEnsemblePrediction(ml, string.Empty, minDecisionRounds, history);
        }

        public float Calc_StackingEnsemblePrediction(MLContext ml, string symbol, int minDecisionRounds,
            List<SymbolHistory> history)
        {
            var baseLastPrice = (float)history.Last().lastPrice;
            var allRows = new List<FastTreeTrainingDataPoint>();
            for (var i = 0; i < history.Count - 1; i++)
            {
                var item = FastTreeTrainingDataPoint.FromTradeHistory(history[i]);
                // The label is the next bar's close, so the last bar is left out of training and
                // is used only as the input to predict from.
                item.Label = (float)history[i + 1].lastPrice;
                allRows.Add(item);
            }

            // Stacking splits the rows 60/40 and then needs at least four meta rows. Below 12 rows
            // it falls back to the single FastTree predictor.
            if (allRows.Count < 12)
            {
                return Calc_FastTreePrediction(ml, minDecisionRounds, history);
            }

            // A retrain interval of 1 or less, or an empty symbol, disables caching and trains on
            // every call.
            var retrainEvery = Math.Max(1, StackingRetrainEvery);
            CachedStackModel? model;
            if (retrainEvery <= 1 || string.IsNullOrEmpty(symbol))
            {
                model = TrainStackModel(ml, allRows, history.Count);
            }
            else if (stackModelCache.TryGetValue(symbol, out var cached) &&
                     cached is not null &&
                     history.Count >= cached.TrainedAtRowCount &&
                     (history.Count - cached.TrainedAtRowCount) < retrainEvery)
            {
                model = cached;
            }
            else
            {
                model = TrainStackModel(ml, allRows, history.Count);
                if (model is not null)
                {
                    stackModelCache[symbol] = model;
                }
                else
                {
                    // If the retrain fails, the previous cached model (possibly null) is used
                    // instead of giving up at once.
                    model = cached;
                }
            }
            if (model is null)
            {
                return Calc_FastTreePrediction(ml, minDecisionRounds, history);
            }

            var lastBar = FastTreeTrainingDataPoint.FromTradeHistory(history.Last());
            var stackedPrice = PredictWithStackModel(ml, model, lastBar);

            // A NaN from a non-finite base score falls back to the last price instead of the
            // FastTree predictor.
            if (!float.IsFinite(stackedPrice))
            {
                return baseLastPrice;
            }

            // Directional sanity check against the price minDecisionRounds bars back.
            var minDrift = Math.Max(2, minDecisionRounds);
            // The trend is measured against the close minDrift-1 bars back, and the index is
            // clamped to 0 for short histories. For example, with 100 bars and minDrift 5 it
            // compares bar 99 with bar 95.
            var macdLookbackPrice = history[Math.Max(0, history.Count - minDrift)].lastPrice;

            var modelDelta = (float)(history.Last().lastPrice - macdLookbackPrice);
            var modelDeltaPercentDeviation =
                baseLastPrice == 0
                    ? 0f
                    : Math.Abs(stackedPrice - baseLastPrice) / baseLastPrice;
            // Moves larger than 0.5% of the last price skip the trend check below. Smaller moves
            // that oppose the recent drift are replaced by the last price. For example, a last
            // price of 100 and a prediction of 100.4 is checked, while 101 is not.
            var isModelAggressiveOverride = modelDeltaPercentDeviation > 0.005f; 

            if (!isModelAggressiveOverride)
            {
                if (modelDelta > 0 && stackedPrice < baseLastPrice)
                {
                    return baseLastPrice;
                }

                if (modelDelta < 0 && stackedPrice > baseLastPrice)
                {
                    return baseLastPrice;
                }
            }

            // The result is bounded to between half and double the last price, against runaway
            // regression output.
            return Math.Clamp(stackedPrice, baseLastPrice * 0.5f, baseLastPrice * 2f);
        }

        /// <summary>
        /// Trains base learners on the first 60% of rows and a fast-tree meta learner on
        /// base-learner scores for the remaining 40%. Returns all trained transformers so each
        /// decision round can reuse the same model without retraining.
        /// </summary>
        private CachedStackModel? TrainStackModel(
            MLContext ml, List<FastTreeTrainingDataPoint> allRows, int rowCountAtTrain)
        {
            // This counts every training attempt, including ones that return null.
            StackModelTrainCount += 1;

            // The split is chronological with no shuffling, so the meta learner is trained on
            // base-model predictions for later, unseen bars. For example, 20 rows give 12 base
            // rows and 8 meta rows.
            var splitIndex = (int)(allRows.Count * 0.6);
            var baseRows = allRows.Take(splitIndex).ToList();
            var metaRows = allRows.Skip(splitIndex).ToList();

            var baseData = ml.Data.LoadFromEnumerable(baseRows);
            var fastTree = FitBaseRegressor(ml, baseData, baseRows.Count, "fasttree");
            var lightGbm = FitBaseRegressor(ml, baseData, baseRows.Count, "lightgbm");
            var sdca = FitBaseRegressor(ml, baseData, baseRows.Count, "sdca");

            var fastTreeEngine = ml.Model.CreatePredictionEngine<FastTreeTrainingDataPoint, FastTreeRegressionPrediction>(fastTree);
            var lightGbmEngine = ml.Model.CreatePredictionEngine<FastTreeTrainingDataPoint, FastTreeRegressionPrediction>(lightGbm);
            var sdcaEngine = ml.Model.CreatePredictionEngine<FastTreeTrainingDataPoint, FastTreeRegressionPrediction>(sdca);

            var metaTrainingRows = new List<StackingMetaDataPoint>(metaRows.Count);
            foreach (var row in metaRows)
            {
                var fastTreePrice = fastTreeEngine.Predict(row).Score;
                var lightGbmPrice = lightGbmEngine.Predict(row).Score;
                var sdcaPrice = sdcaEngine.Predict(row).Score;

                // Rows where any base model produced NaN or Infinity are dropped, because a
                // non-finite feature would corrupt the min-max normalization and tree fitting.
                if (!float.IsFinite(fastTreePrice) || !float.IsFinite(lightGbmPrice) ||
                    !float.IsFinite(sdcaPrice))
                {
                    continue;
                }

                metaTrainingRows.Add(new StackingMetaDataPoint
                {
                    Label = row.Label,
                    Features = new[] { fastTreePrice, lightGbmPrice, sdcaPrice }
                });
            }

            // Too few usable meta rows yields null, which sends callers to the cache or to the
            // fallback.
            if (metaTrainingRows.Count < 4)
            {
                return null;
            }

            var metaData = ml.Data.LoadFromEnumerable(metaTrainingRows);
            var metaPipe = ml.Transforms.NormalizeMinMax("Features")
                .Append(ml.Regression.Trainers.FastTree(
                    labelColumnName: "Label",
                    featureColumnName: "Features",
                    numberOfLeaves: 12,
                    numberOfTrees: HT_TRENDLINE_LOOKBACK_TOTAL,
                    minimumExampleCountPerLeaf: Math.Max(1, metaTrainingRows.Count / 20),
                    learningRate: 0.2));

            var meta = metaPipe.Fit(metaData);

            return new CachedStackModel
            {
                FastTree = fastTree,
                LightGbm = lightGbm,
                Sdca = sdca,
                Meta = meta,
                TrainedAtRowCount = rowCountAtTrain
            };
        }

        /// <summary>
        /// Runs the stacked inference chain on a pre-built feature row using cached transformers.
        /// </summary>
        private float PredictWithStackModel(
            MLContext ml, CachedStackModel models, FastTreeTrainingDataPoint lastBar)
        {
            // Prediction engines are created per call from the cached transformers, so no engine
            // instance is held in the cache.
            var fastTreeEngine = ml.Model.CreatePredictionEngine<FastTreeTrainingDataPoint, FastTreeRegressionPrediction>(models.FastTree);
            var lightGbmEngine = ml.Model.CreatePredictionEngine<FastTreeTrainingDataPoint, FastTreeRegressionPrediction>(models.LightGbm);
            var sdcaEngine = ml.Model.CreatePredictionEngine<FastTreeTrainingDataPoint, FastTreeRegressionPrediction>(models.Sdca);
            var metaEngine = ml.Model.CreatePredictionEngine<StackingMetaDataPoint, FastTreeRegressionPrediction>(models.Meta);

            var metaInput = new StackingMetaDataPoint
            {
                Features = new[]
                {
                    fastTreeEngine.Predict(lastBar).Score,
                    lightGbmEngine.Predict(lastBar).Score,
                    sdcaEngine.Predict(lastBar).Score,
                }
            };

            // A NaN signals that the caller should fall back. It mirrors the filtering applied
            // when the meta rows were built.
            if (metaInput.Features.Any(score => !float.IsFinite(score)))
            {
                return float.NaN;
            }

            return metaEngine.Predict(metaInput).Score;
        }

        public BotTickerPrediction GetML_SSAPrediction(MLContext ml, Accelerator accel, string symbol,
            int frequencyRounds, List<SymbolHistory> history)
        {
            var predPrice = Calc_SSAPrediction(ml, frequencyRounds, history);
            var times = history.TakeLast(2).Select(d => d.openTime).ToList();
            var lastPrice = (float)history.Last().lastPrice;

            return new BotTickerPrediction()
            {
                Prediction = (decimal)predPrice,
                Symbol = symbol,
                OpenTimeTicks = times.Last() + (times.Last() - times.First()),
                Current = (decimal)lastPrice,
                Id = 0
            };
        }
        public float Calc_SSAPrediction(MLContext ml, int minDecisionRounds, List<SymbolHistory> history)
        {
            // N is the training size passed to SSA. It is one less than the row count, although
            // all rows are loaded.
            int N = history.Count - 1;

            // Job: Generate a much smaller forecast window (e.g., 1/24 of historical data),
            // blended with minDecisionRounds as a floor for short-term responsiveness.
            int trendlineRounds = Math.Max(minDecisionRounds, history.Count / 24);

            // Job: Evaluate window size
            var windowSize = Math.Max(1, Math.Min(trendlineRounds, (N - 1) / 2));
            var rowEstimate = history.Count;

            // Line Description: Initializes the Singular Spectrum Analysis (SSA) forecasting pipeline.
            // Key Calculation Logic: 
            // - The seriesLength defines how much historical context is used to extract components like the trend and seasonality.
            // - The trainSize should generally be larger than the seriesLength, or at least equal to it, to ensure the algorithm has enough data to compute the covariance matrix.
            // - The horizon is set to 1 because we only want the prediction for one specific future time interval. The confidenceLevel (92.5%) determines the width of our boundary intervals.
            // - The lowerBoundColumn will store the minimum predicted value. 
            // - The upperBoundColumn will store the maximum predicted value.
            var forecastingPipeline = ml.Forecasting.ForecastBySsa(
                nameof(Prediction.Price),
                nameof(TrainingDataPoint.Price),
                windowSize,
                rowEstimate,
                N,
                1,
                isAdaptive: true,
                confidenceLowerBoundColumn: nameof(Prediction.LowerBoundConfidence),
                confidenceUpperBoundColumn: nameof(Prediction.UpperBoundConfidence),
                confidenceLevel: 0.925f
            );

            // Line Description: Formats the raw price history into a structured numerical dataset.
            var pipelinedData = ml.Data.LoadFromEnumerable(
                history.Select(f => TrainingDataPoint.FromTradeHistory(f)));

            // Line Description: Trains the forecasting model on historical data.
            // Key Calculation Logic: Fits covariance matrices by separating the time series into its smooth, deterministic signal (Trend) 
            // and its recurring cycle over time (Seasonality).
            var forecaster = forecastingPipeline.Fit(pipelinedData);

            // Line Description: Instantiates an online inference engine bound to the fitted statistical model.
            using var forecastingEngine = forecaster.CreateTimeSeriesEngine<TrainingDataPoint, Prediction>(ml);

            // Line Description: Fires the live forecast request.
            // Key Calculation Logic: Propagates the model forward by exactly one step (horizon:1) 
            // to return the upcoming price.
            var forecast = forecastingEngine.Predict(horizon: 1);
            // An empty forecast yields 0, not the last price.
            return forecast.Price.Length > 0 ? forecast.Price[0] : 0;
        }


        /// <summary>
        /// 1-step-ahead SSA forecast. When the forecast's confidence band lies wholly above or
        /// below the last close, the SSA forecast is used as is; otherwise it is pulled
        /// three-quarters of the way back toward the last close.
        /// </summary>
        public BotTickerPrediction GetML_SSABandForecast(MLContext ml, Accelerator accel, string symbol,
            int frequencyRounds, List<SymbolHistory> history)
        {
            var predPrice = Calc_SSABandForecast(ml, frequencyRounds, history);
            var times = history.TakeLast(2).Select(d => d.openTime).ToList();
            var lastPrice = (float)history.Last().lastPrice;

            return new BotTickerPrediction()
            {
                Prediction = (decimal)predPrice,
                Symbol = symbol,
                OpenTimeTicks = times.Last() + (times.Last() - times.First()),
                Current = (decimal)lastPrice,
                Id = 0
            };
        }
        public float Calc_SSABandForecast(MLContext ml, int minDecisionRounds, List<SymbolHistory> history)
        {
            int N = history.Count - 1;

            // Generate a much smaller forecast window (e.g., 1/24 of historical data),
            // blended with minDecisionRounds as a floor for short-term responsiveness.
            int trendlineRounds = Math.Max(minDecisionRounds, history.Count / 24);

            // This is the same window sizing as the plain SSA predictor. For example, 48 bars with
            // minDecisionRounds 3 give max(3, 2)=3, within the cap of 23.
            var windowSize = Math.Max(1, Math.Min(trendlineRounds, (N - 1) / 2));
            var rowEstimate = history.Count;
            var lastPriceDouble = history.Last().lastPrice;
            var lastPrice = (float)lastPriceDouble;

            // Fewer than five bars is too short to fit SSA, so the last price is returned.
            if (N < 4 || windowSize < 1)
            {
                return lastPrice;
            }

            var forecast = ml.Forecasting.ForecastBySsa(
                nameof(Prediction.Price),
                nameof(TrainingDataPoint.Price),
                windowSize,
                rowEstimate,
                N,
                1,
                isAdaptive: true,
                confidenceLowerBoundColumn: nameof(Prediction.LowerBoundConfidence),
                confidenceUpperBoundColumn: nameof(Prediction.UpperBoundConfidence),
                confidenceLevel: 0.925f);

            var pipelinedData = ml.Data.LoadFromEnumerable(
                history.Select(f => TrainingDataPoint.FromTradeHistory(f)));

            var forecaster = forecast.Fit(pipelinedData);

            using var forecastingEngine = forecaster.CreateTimeSeriesEngine<TrainingDataPoint, Prediction>(ml);

            var result = forecastingEngine.Predict(horizon: 1);
            if (result.Price.Length == 0)
            {
                return lastPrice;
            }

            var mean = result.Price[0];

            // Use CI bounds as an uncertainty measure (lower/upper width).
            var lower = result.LowerBoundConfidence is { Length: > 0 }
                ? result.LowerBoundConfidence[0]
                : mean;
            var upper = result.UpperBoundConfidence is { Length: > 0 }
                ? result.UpperBoundConfidence[0]
                : mean;

            float shrunk;
            // Only a band lying entirely on one side of the close counts as a confident direction.
            if (lower > lastPrice)
            {
                // Whole band above the close: use the SSA mean.
                shrunk = mean;
            }
            else if (upper < lastPrice)
            {
                // Whole band below the close: use the SSA mean.
                shrunk = mean;
            }
            else
            {
                // Uncertain regime: pull three-quarters of the extrapolation
                // back toward the current close.
                shrunk = lastPrice + (mean - lastPrice) * 0.25f;
            }

            // Safety: never hand back NaN / Infinity.
            if (float.IsNaN(shrunk) || float.IsInfinity(shrunk))
            {
                return lastPrice;
            }

            // Directional sanity check against the price minDecisionRounds bars back.
            var minDrift = Math.Max(2, minDecisionRounds);
            var macdLookbackPrice = history[Math.Max(0, history.Count - minDrift)].lastPrice;

            var modelDelta = (float)(history.Last().lastPrice - macdLookbackPrice);
            var modelDeltaPercentDeviation = lastPrice == 0
                ? 0f
                : Math.Abs(shrunk - lastPrice) / lastPrice;
            // This uses the same 0.5% override threshold and drift check as the stacking ensemble.
            // Keep the two consistent if either one changes.
            var isModelAggressiveOverride = modelDeltaPercentDeviation > 0.005f;

            if (!isModelAggressiveOverride)
            {
                if (modelDelta > 0 && shrunk < lastPrice)
                {
                    return lastPrice;
                }

                if (modelDelta < 0 && shrunk > lastPrice)
                {
                    return lastPrice;
                }
            }

            return Math.Clamp(shrunk, lastPrice * 0.5f, lastPrice * 2f);
        }

        public BotTickerPrediction GetML_SSASpikeDetectionSell(MLContext ml, Accelerator accel,
            string symbol, int frequencyRounds, List<SymbolHistory> history)
        {
            // A floor of 3 on the decision rounds keeps the lookback window from degenerating when
            // the caller passes a small frequency.
            var predPrice = Calc_SSASpikeDetectionSell(ml, Math.Max(frequencyRounds, 3), history);
            var times = history.TakeLast(2).Select(d => d.openTime).ToList();
            var lastPrice = (float)history.Last().lastPrice;


            return new BotTickerPrediction()
            {
                Prediction = (decimal)predPrice,
                Symbol = symbol,
                OpenTimeTicks = times.Last() + (times.Last() - times.First()),
                Current = (decimal)lastPrice,
                Id = 0
            };
        }
    }
}
