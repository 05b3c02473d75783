/*
 * Turns a symbol's history into a price-scaled signal using ML.NET time-series detectors: SSA
 * spike detection on price or volume for sell and buy, SR-CNN anomaly detection on price for buy
 * and sell, and SSA change-point detection on price for buy. Each Calc_ method sizes a detector
 * from the history length, fits and transforms it over that same history, pairs the newest
 * predictions with the newest history rows, and multiplies the last price by the factor an
 * Evaluate helper returns. Each GetML_ wrapper calls its Calc_ method and packs the value, the
 * symbol, the last price and a projected next open time into a BotTickerPrediction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriVel.Data;
using ILGPU.Runtime;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Transforms.TimeSeries;

namespace MelriVel.Services
{
    public partial class CalculusService
    {
        #region SSASpikeDetectionSell
        /// <summary>
        /// Returns the last price times the factor EvaluateSpikesSell derives from the newest
        /// downward price spikes; an empty history makes history.Last() throw.
        /// </summary>
        public float Calc_SSASpikeDetectionSell(
            MLContext ml,
            int minDecisionRounds,
            List<SymbolHistory> history)
        {
            // The training window spans every row but one; with 101 rows it is 100.
            int windowSizeSpike = history.Count - 1;
            // The p-value history grows with the series (one step per 24 rows) but never drops
            // below minDecisionRounds before clamping.
            int histSizeSpike = Math.Max(minDecisionRounds, history.Count / 24);
            // Clamped to at most (window - 1) / 2 and at least 1. With 101 rows and
            // minDecisionRounds 3: max(3, 4) = 4, min(4, 49) = 4. With 5 rows: window 4, cap 1, so
            // the result is 1.
            histSizeSpike = Math.Max(1, Math.Min(histSizeSpike, (windowSizeSpike - 1) / 2));

            // Negative side reports only downward spikes, at 93 percent confidence; the
            // seasonality window is floored at 3.
            var spikeEstimator = ml.Transforms.DetectSpikeBySsa(
                outputColumnName: "Spike",
                inputColumnName: "Price",
                confidence: 93,
                pvalueHistoryLength: histSizeSpike,
                trainingWindowSize: windowSizeSpike,
                seasonalityWindowSize: Math.Max(minDecisionRounds, 3),
                side: AnomalySide.Negative,
                errorFunction: ErrorFunction.SignedDifference
            );

            // The model is fitted and applied to the same rows, so the scores cover the data it
            // was trained on.
            var dataView = ml.Data.LoadFromEnumerable(history.Select(f => TrainingDataPoint.FromTradeHistory(f)));
            var model = spikeEstimator.Fit(dataView);
            var transformed = model.Transform(dataView);

            // reuseRowObject false gives each row its own object, which the list needs because it
            // keeps all of them; ToList runs the pipeline once here.
            var rawPredictions = ml.Data.CreateEnumerable<SpikePrediction>(transformed, reuseRowObject: false)
                .ToList();

            // N is minDecisionRounds with a floor of 2; Reverse puts the newest prediction first.
            var predictions = rawPredictions
                .TakeLast(minDecisionRounds < 2 ? 2 : minDecisionRounds)
                .Reverse();

            // The same N newest history rows, also newest first, so each prediction lines up with
            // the row it scored, given one output row per input row.
            var take = history
                .TakeLast(minDecisionRounds < 2 ? 2 : minDecisionRounds)
                .Reverse();

            // Zip stops at the shorter sequence; when history has fewer than N rows both sides
            // hold the whole history.
            var zipped = predictions.Zip(take);
            // The same floored N is passed so the evaluator knows how many pairs were meant to be
            // considered.
            float result = EvaluateSpikesSell(minDecisionRounds < 2 ? 2 : minDecisionRounds, zipped);

            // The detector factor scales the latest price; a factor of 1 would return the price
            // unchanged.
            return (float)history.Last().lastPrice * result;
        }

        /// <summary>
        /// Wraps the volume-based sell spike value into a prediction stamped one candle ahead of
        /// the newest row.
        /// </summary>
        public BotTickerPrediction GetML_SSASpikeDetectionVolumeSell(
            MLContext ml,
            Accelerator accel,
            string symbol,
            int frequencyRounds,
            List<SymbolHistory> history)
        {
            // The floor of 3 matters here because Calc_SSASpikeDetectionVolumeSell uses
            // minDecisionRounds as the seasonality window without a floor of its own.
            float result = Calc_SSASpikeDetectionVolumeSell(ml, Math.Max(frequencyRounds, 3), history);

            // Only the last two open times are needed, to measure one candle interval; with a
            // single row both entries are the same and the interval is 0.
            var times = history.TakeLast(2).Select(d => d.openTime).ToList();
            float lastPrice = (float)history.Last().lastPrice;
            // Example: open times 1000 and 1060 give a delta of 60, so OpenTimeTicks becomes 1120.
            long tickDelta = times.Last() - times.First();

            // Current is the last price after a round trip through float, so it carries float
            // precision.
            return new BotTickerPrediction
            {
                Prediction = (decimal)result,
                Symbol = symbol,
                OpenTimeTicks = times.Last() + tickDelta,
                Current = (decimal)lastPrice,
                Id = 0
            };
        }

        /// <summary>
        /// SSA spike detection on volume for SELL signal.
        /// </summary>
        public float Calc_SSASpikeDetectionVolumeSell(
            MLContext ml,
            int minDecisionRounds,
            List<SymbolHistory> history)
        {
            // Same sizing as the price version: the window covers all rows but one.
            int windowSizeSpike = history.Count -1;
            int histSizeSpike = Math.Max(minDecisionRounds, history.Count / 24);
            // For example, 49 rows give window 48 and a cap of 23, so minDecisionRounds 3 stays 3.
            histSizeSpike = Math.Max(1, Math.Min(histSizeSpike, (windowSizeSpike - 1) / 2));

            // Unlike the other SSA spike calls, the seasonality window here is minDecisionRounds
            // as given, so callers must keep it sensible; the GetML wrapper raises it to at least
            // 3.
            var spikeEstimator = ml.Transforms.DetectSpikeBySsa(
                outputColumnName: "Spike",
                inputColumnName: "Price",
                confidence: 93,
                pvalueHistoryLength: histSizeSpike,
                trainingWindowSize: windowSizeSpike,
                seasonalityWindowSize: minDecisionRounds,
                side: AnomalySide.Negative,
                errorFunction: ErrorFunction.SignedDifference
            );

            // FromTradeHistoryVolume builds the points, and the detector still reads the column
            // named Price from them.
            var dataView = ml.Data.LoadFromEnumerable(history.Select(f => TrainingDataPoint.FromTradeHistoryVolume(f)));
            var model = spikeEstimator.Fit(dataView);
            var transformed = model.Transform(dataView);

            var rawPredictions = ml.Data.CreateEnumerable<SpikePrediction>(transformed, reuseRowObject: false)
                .ToList();

            var predictions = rawPredictions
                .TakeLast(minDecisionRounds < 2 ? 2 : minDecisionRounds)
                .Reverse();

            var take = history
                .TakeLast(minDecisionRounds < 2 ? 2 : minDecisionRounds)
                .Reverse();

            var zipped = predictions.Zip(take);
            float result = EvaluateSpikesSell(minDecisionRounds < 2 ? 2 : minDecisionRounds, zipped);

            // Although spikes are found in volume, the result is still scaled by the last price.
            return (float)history.Last().lastPrice * result;
        }
        #endregion SSASpikeDetectionSell

        #region SSASpikeDetectionBuy
        public BotTickerPrediction GetML_SSASpikeDetectionBuy(
            MLContext ml,
            Accelerator accel,
            string symbol,
            int frequencyRounds,
            List<SymbolHistory> history)
        {
            // Unlike the other GetML wrappers, frequencyRounds is passed without a floor of 3, so
            // the calculation applies its own floor to the seasonality window.
            float result = Calc_SSASpikeDetectionBuy(ml, frequencyRounds, history);

            // The next open time is projected from the gap between the last two open times.
            var times = history.TakeLast(2).Select(d => d.openTime).ToList();
            float lastPrice = (float)history.Last().lastPrice;
            long tickDelta = times.Last() - times.First();

            // OpenTimeTicks lands one interval after the newest row.
            return new BotTickerPrediction
            {
                Prediction = (decimal)result,
                Symbol = symbol,
                OpenTimeTicks = times.Last() + tickDelta,
                Current = (decimal)lastPrice,
                Id = 0
            };
        }

        /// <summary>
        /// Mirrors the price sell calculation but looks for upward spikes and scores them with
        /// EvaluateSpikesBuy.
        /// </summary>
        public float Calc_SSASpikeDetectionBuy(
            MLContext ml,
            int minDecisionRounds,
            List<SymbolHistory> history)
        {

            int windowSizeSpike = history.Count -1;
            int histSizeSpike = Math.Max(minDecisionRounds, history.Count / 24);
            // Same clamp: 241 rows and minDecisionRounds 2 give max(2, 10) = 10, capped at 119, so
            // 10.
            histSizeSpike = Math.Max(1, Math.Min(histSizeSpike, (windowSizeSpike - 1) / 2));

            // Positive side reports only upward spikes; the floor of 3 on the seasonality window
            // covers calls that arrive with a smaller value.
            var spikeEstimator = ml.Transforms.DetectSpikeBySsa(
                 outputColumnName: "Spike",
                 inputColumnName: "Price",
                 confidence: 93,
                 pvalueHistoryLength: histSizeSpike,
                 trainingWindowSize: windowSizeSpike,
                 seasonalityWindowSize: Math.Max(minDecisionRounds, 3),
                 side: AnomalySide.Positive,
                 errorFunction: ErrorFunction.SignedDifference
            );

            var dataView = ml.Data.LoadFromEnumerable(history.Select(f => TrainingDataPoint.FromTradeHistory(f)));
            var model = spikeEstimator.Fit(dataView);
            var transformed = model.Transform(dataView);

            var rawPredictions = ml.Data.CreateEnumerable<SpikePrediction>(transformed, reuseRowObject: false)
                .ToList(); // ← forza valutazione immediata

            // Newest prediction first, N = max(2, minDecisionRounds).
            var predictions = rawPredictions
                .TakeLast(minDecisionRounds < 2 ? 2 : minDecisionRounds)
                .Reverse();

            var take = history
                .TakeLast(minDecisionRounds < 2 ? 2 : minDecisionRounds)
                .Reverse();

            var zipped = predictions.Zip(take);
            // Buy scoring uses the same newest-first pairing as the sell path.
            float result = EvaluateSpikesBuy(minDecisionRounds < 2 ? 2 : minDecisionRounds, zipped);

            // Empty history throws at Last(); otherwise the price is scaled by the buy factor.
            return (float)history.Last().lastPrice * result;
        }
        #endregion SSASpikeDetectionBuy

        #region SSASpikeDetectionVolumeBuy

        /// <summary>
        /// Wraps the upward volume spike value with a projected next open time.
        /// </summary>
        public BotTickerPrediction GetML_SSASpikeDetectionVolumeBuy(
            MLContext ml,
            Accelerator accel,
            string symbol,
            int frequencyRounds,
            List<SymbolHistory> history)
        {
            // Like the price BUY wrapper, this passes frequencyRounds with no minimum of 3, and the
            // calculation applies its own floor to the seasonality window.
            float result = Calc_SSASpikeDetectionVolumeBuy(ml, frequencyRounds, history);

            // With one history row the delta below is 0, so the projected time equals the newest
            // one.
            var times = history.TakeLast(2).Select(d => d.openTime).ToList();

            long tickDelta = times.Last() - times.First();

            // Current takes lastPrice directly, without the float round trip the other wrappers
            // use.
            return new BotTickerPrediction
            {
                Prediction = (decimal)result,
                Symbol = symbol,
                OpenTimeTicks = times.Last() + tickDelta,
                Current = history.Last().lastPrice,
                Id = 0
            };
        }

        /// <summary>
        /// SSA spike detection on volume for BUY signal.
        /// Uses Positive side to catch volume surges (institutional/whale buying).
        /// </summary>
        public float Calc_SSASpikeDetectionVolumeBuy(
            MLContext ml,
            int minDecisionRounds,
            List<SymbolHistory> history)
        {
            // Window of all rows but one; the clamp below keeps the p-value history within half of
            // it.
            int windowSizeSpike = history.Count - 1;
            int histSizeSpike = Math.Max(minDecisionRounds, history.Count / 24);
            histSizeSpike = Math.Max(1, Math.Min(histSizeSpike, (windowSizeSpike - 1) / 2));

            // Upward spikes in the volume-built points; seasonality floored at 3.
            var spikeEstimator = ml.Transforms.DetectSpikeBySsa(
                 outputColumnName: "Spike",
                 inputColumnName: "Price",
                 confidence: 93,
                 pvalueHistoryLength: histSizeSpike,
                 trainingWindowSize: windowSizeSpike,
                 seasonalityWindowSize: Math.Max(minDecisionRounds, 3),
                 side: AnomalySide.Positive,
                 errorFunction: ErrorFunction.SignedDifference
            );

            // Points come from the volume converter, while the output is scaled by price below.
            var dataView = ml.Data.LoadFromEnumerable(history.Select(f => TrainingDataPoint.FromTradeHistoryVolume(f)));
            var model = spikeEstimator.Fit(dataView);
            var transformed = model.Transform(dataView);

            var rawPredictions = ml.Data.CreateEnumerable<SpikePrediction>(transformed, reuseRowObject: false)
                .ToList();

            var predictions = rawPredictions
                .TakeLast(minDecisionRounds < 2 ? 2 : minDecisionRounds)
                .Reverse();

            var take = history
                .TakeLast(minDecisionRounds < 2 ? 2 : minDecisionRounds)
                .Reverse();

            var zipped = predictions.Zip(take);
            // EvaluateSpikesBuy receives the floored N and the newest-first pairs.
            float result = EvaluateSpikesBuy(minDecisionRounds < 2 ? 2 : minDecisionRounds, zipped);

            // The factor scales the last price, not the volume.
            return (float)history.Last().lastPrice * result;
        }

        #endregion SSASpikeDetectionVolumeBuy

        #region SCRCNNAnomalyDetectionBuy
        /// <summary>
        /// Packs the SR-CNN buy value into a prediction one candle ahead.
        /// </summary>
        public BotTickerPrediction GetML_SrCnnAnomalyDetectionBuy(
            MLContext ml,
            Accelerator accel,
            string symbol,
            int frequencyRounds,
            List<SymbolHistory> history)
        {
            // frequencyRounds is raised to at least 3 before it sizes the SR-CNN windows.
            float result = Calc_SrCnnAnomalyDetectionBuy(ml, Math.Max(frequencyRounds, 3), history);

            var times = history.TakeLast(2).Select(d => d.openTime).ToList();
            float lastPrice = (float)history.Last().lastPrice;
            long tickDelta = times.Last() - times.First();

            return new BotTickerPrediction
            {
                Prediction = (decimal)result,
                Symbol = symbol,
                OpenTimeTicks = times.Last() + tickDelta,
                Current = (decimal)lastPrice,
                Id = 0
            };
        }

        /// <summary>
        /// SR-CNN anomaly detection on price, scored for buy; unlike the SSA methods it has no
        /// training window tied to history.Count.
        /// </summary>
        public float Calc_SrCnnAnomalyDetectionBuy(
            MLContext ml,
            int minDecisionRounds,
            List<SymbolHistory> history)
        {
            // The SR-CNN window grows with history: 240 rows and minDecisionRounds 3 give max(3,
            // 10) = 10.
            int windowSize = Math.Max(minDecisionRounds, history.Count / 24);
            // With window 10 the back-add and lookahead windows are both 10 / 3 = 3; the averaging
            // and judgement windows follow minDecisionRounds.
            var spikeEstimator = ml.Transforms.DetectAnomalyBySrCnn(
                outputColumnName: "Spike",
                inputColumnName: "Price",
                windowSize: windowSize,                                           // lunghezza serie
                backAddWindowSize: Math.Max(1, windowSize / 3),
                lookaheadWindowSize: Math.Max(1, windowSize / 3),                 // finestra di predizione
                averagingWindowSize: Math.Max(1, minDecisionRounds),              // finestra di smoothing
                judgementWindowSize: minDecisionRounds,
                threshold: 0.3         // soglia
                );

            // Fitted and transformed on the same price points.
            var dataView = ml.Data.LoadFromEnumerable(history.Select(f => TrainingDataPoint.FromTradeHistory(f)));
            var model = spikeEstimator.Fit(dataView);
            var transformed = model.Transform(dataView);

            var rawPredictions = ml.Data.CreateEnumerable<SpikePrediction>(transformed, reuseRowObject: false)
                .ToList(); // ← forza valutazione immediata

            // The newest N anomaly rows, newest first, to pair with history.
            var predictions = rawPredictions
                .TakeLast(minDecisionRounds < 2 ? 2 : minDecisionRounds)
                .Reverse();

            var take = history
                .TakeLast(minDecisionRounds < 2 ? 2 : minDecisionRounds)
                .Reverse();

            var zipped = predictions.Zip(take);
            // Scored by the same buy evaluator as the SSA spike methods.
            float result = EvaluateSpikesBuy(minDecisionRounds < 2 ? 2 : minDecisionRounds, zipped);

            // The last price is scaled by the anomaly-derived factor.
            return (float)history.Last().lastPrice * result;
        }
        #endregion SSARcnnAnomalyDetectionBuy

        #region SCRCNNAnomalyDetectionSell
        /// <summary>
        /// Sell counterpart of the SR-CNN buy wrapper.
        /// </summary>
        public BotTickerPrediction GetML_SrCnnAnomalyDetectionSell(
            MLContext ml,
            Accelerator accel,
            string symbol,
            int frequencyRounds,
            List<SymbolHistory> history)
        {
            // Floors frequencyRounds at 3, so the windows sized from it are at least 3 as well.
            float result = Calc_SrCnnAnomalyDetectionSell(ml, Math.Max(frequencyRounds, 3), history);

            var times = history.TakeLast(2).Select(d => d.openTime).ToList();
            float lastPrice = (float)history.Last().lastPrice;
            long tickDelta = times.Last() - times.First();

            return new BotTickerPrediction
            {
                Prediction = (decimal)result,
                Symbol = symbol,
                OpenTimeTicks = times.Last() + tickDelta,
                Current = (decimal)lastPrice,
                Id = 0
            };
        }

        /// <summary>
        /// Same SR-CNN setup as the buy method; only the evaluator differs.
        /// </summary>
        public float Calc_SrCnnAnomalyDetectionSell(
            MLContext ml,
            int minDecisionRounds,
            List<SymbolHistory> history)
        {
            // For example, 48 rows and minDecisionRounds 5 give max(5, 2) = 5, so back-add and
            // lookahead are 1.
            int windowSize = Math.Max(minDecisionRounds, history.Count / 24);
            var spikeEstimator = ml.Transforms.DetectAnomalyBySrCnn(
                outputColumnName: "Spike",
                inputColumnName: "Price",
                windowSize: windowSize,                                           // lunghezza serie
                backAddWindowSize: Math.Max(1, windowSize / 3),
                lookaheadWindowSize: Math.Max(1, windowSize / 3),                 // finestra di predizione
                averagingWindowSize: Math.Max(1, minDecisionRounds),              // finestra di smoothing
                judgementWindowSize: minDecisionRounds,
                threshold: 0.3         // soglia
                );

            var dataView = ml.Data.LoadFromEnumerable(history.Select(f => TrainingDataPoint.FromTradeHistory(f)));
            var model = spikeEstimator.Fit(dataView);
            var transformed = model.Transform(dataView);

            var rawPredictions = ml.Data.CreateEnumerable<SpikePrediction>(transformed, reuseRowObject: false)
                .ToList(); // ← forza valutazione immediata

            var predictions = rawPredictions
                .TakeLast(minDecisionRounds < 2 ? 2 : minDecisionRounds)
                .Reverse();

            var take = history
                .TakeLast(minDecisionRounds < 2 ? 2 : minDecisionRounds)
                .Reverse();

            var zipped = predictions.Zip(take);
            // EvaluateSpikesSell turns the paired anomaly rows into the sell factor.
            float result = EvaluateSpikesSell(minDecisionRounds < 2 ? 2 : minDecisionRounds, zipped);

            return (float)history.Last().lastPrice * result;
        }
        #endregion  SSARcnnAnomalyDetectionSell

        #region SSAChangePointBuy

        /// <summary>
        /// Wraps the SSA change-point buy value with the projected next open time.
        /// </summary>
        public BotTickerPrediction GetML_SSAChangePointBuy(
            MLContext ml,
            Accelerator accel,
            string symbol,
            int frequencyRounds,
            List<SymbolHistory> history)
        {
            // Floors frequencyRounds at 3 before it sets the change history length.
            float result = Calc_SSAChangePointBuy(ml, Math.Max(frequencyRounds, 3), history);

            var times = history.TakeLast(2).Select(d => d.openTime).ToList();
            float lastPrice = (float)history.Last().lastPrice;
            long tickDelta = times.Last() - times.First();

            return new BotTickerPrediction
            {
                Prediction = (decimal)result,
                Symbol = symbol,
                OpenTimeTicks = times.Last() + tickDelta,
                Current = (decimal)lastPrice,
                Id = 0
            };
        }

        /// <summary>
        /// SSA change-point detection on price; the detector writes to a column named Prediction,
        /// read back as ChangePointPrediction rows.
        /// </summary>
        public float Calc_SSAChangePointBuy(
            MLContext ml,
            int minDecisionRounds,
            List<SymbolHistory> history)
        {

            // The training window covers all rows but one, as in the spike methods.
            int windowSizeSpike = history.Count -1;
            int histSizeSpike = Math.Max(minDecisionRounds, history.Count / 24);
            // The clamp again keeps the change history between 1 and (window - 1) / 2.
            histSizeSpike = Math.Max(1, Math.Min(histSizeSpike, (windowSizeSpike - 1) / 2));

            // The seasonality window comes from the change history: 4 gives max(2, 1) = 2 and 12
            // gives 3. Power martingale with eps 0.1 sets how change evidence builds up.
            var spikeEstimator = ml.Transforms.DetectChangePointBySsa(
                outputColumnName: "Prediction",
                inputColumnName: "Price",
                confidence: 93,
                changeHistoryLength: histSizeSpike,
                trainingWindowSize: windowSizeSpike,
                seasonalityWindowSize: Math.Max(2, histSizeSpike / 4),
                errorFunction: ErrorFunction.SignedDifference,
                martingale: MartingaleType.Power,
                eps: 0.1
            );

            var dataView = ml.Data.LoadFromEnumerable(history.Select(f => TrainingDataPoint.FromTradeHistory(f)));
            var model = spikeEstimator.Fit(dataView);
            var transformed = model.Transform(dataView);

            // Read back as ChangePointPrediction because the change-point output differs from the
            // spike output.
            var rawPredictions = ml.Data.CreateEnumerable<ChangePointPrediction>(transformed, reuseRowObject: false)
                .ToList(); // ← forza valutazione immediata

            var predictions = rawPredictions
                .TakeLast(minDecisionRounds < 2 ? 2 : minDecisionRounds)
                .Reverse();

            var take = history
                .TakeLast(minDecisionRounds < 2 ? 2 : minDecisionRounds)
                .Reverse();

            var zipped = predictions.Zip(take);
            // EvaluateChangePointBuy scores the newest-first change-point rows paired with their
            // history rows.
            float result = EvaluateChangePointBuy(minDecisionRounds < 2 ? 2 : minDecisionRounds, zipped);

            // The change-point factor scales the latest price.
            return (float)history.Last().lastPrice * result;
        }
        #endregion SSAChangePointBuy
    }
}
