/*
 * Holds one bot's trading logic: turning candle history into a combined prediction per watched
 * symbol, deciding whether to sell the staked symbol, and ranking watched symbols to decide what
 * to buy next. PerformPredictions and PerformPredictionsExtended load each symbol's history,
 * upload its columns as accelerator buffers and call GetPredictionExtended. That method dispatches
 * each configured indicator to a CalculusService call by IndicatorId and folds the results through
 * CombinePredictions. ToJalmeVel runs ordered exit checks against the staked position and returns
 * a HODL or SELL history row. DetermineNextMove scores symbols from settled past predictions,
 * applies penalties and biases, and returns IDLE or PURCHASE. Window lengths and switches are read
 * from the wrapped bot record, and one CalculusService is reused per instance.
 */
#nullable enable
#pragma warning disable IDE0090

using Microsoft.Extensions.Logging;
using Microsoft.ML;
using ILGPU;
using ILGPU.Runtime;
using MelriVel.Services;
using MelriVel.Data;
using MelriVel.Data.Interfaces;
using ViewModels = MelriVel.ViewModels;


namespace MelriVel.Bots
{
    /// <summary>
    /// Wraps one TradeBot record. The prediction, exit and buy methods read their windows,
    /// thresholds and enable flags from that record on every call.
    /// </summary>
    public class TradeBotBase
    {
        // --- Decision-engine scoring constants ---
        // These tune the ranking formula used to pick which symbol the bot should
        // act on each round.
        private const float RECENT_SELL_PROFIT_PENALTY = 0.65f; // multiplier when the symbol was recently sold at a profit
        /// <summary>
        /// Also used in DetermineNextMove as the 0.3 multiplier for a symbol recently sold at a
        /// loss, so changing it moves both the buy gates and that downgrade.
        /// </summary>
        private const float MIN_PURCHASE_SCORE = 0.3f;          // minimum score to pass the buy gate
        /// <summary>
        /// Compared against the absolute fractional change, so 0.005 means a predicted move of more
        /// than 0.5% in either direction.
        /// </summary>
        private const float MIN_PURCHASE_CHANGE = 0.005f;       // minimum |predictedChange| to pass the buy gate

        // TradeBotHistory.Action values
        private const long ACTION_IDLE = 0;
        /// <summary>
        /// Values written to and filtered from TradeBotHistory.Action; the loss cooldown, re-entry
        /// cooldown and stagnation penalty all select past rows by comparing against these.
        /// </summary>
        private const long ACTION_PURCHASE = 1;
        private const long ACTION_HODL = 2;
        private const long ACTION_SELL = 3;

        // Cached CalculusService, reused across PerformPredictions calls.
        private CalculusService? cachedCalculusService;

        /// <summary>
        /// GetPredictionExtended returns null when this is null; the other members dereference it
        /// directly.
        /// </summary>
        protected internal TradeBot bot { get; set; }
        /// <summary>
        /// Used as TradeBotId on every returned history row, and Name prefixes the log messages.
        /// </summary>
        public long ID { get { return bot.Id; } }
        public string Name { get { return bot.Name; } }

        /// <summary>
        /// Forwarded to CalculusService as the retrain interval of the stacking model.
        /// </summary>
        public int MlModelCacheRetrainEvery { get; set; } = 1;

        /// <summary>
        /// Stores the record without validation; window fields such as MinDecisionRounds are only
        /// checked later, in GetPredictionExtended.
        /// </summary>
        public TradeBotBase(TradeBot theBot)
        {
            bot = theBot;
        }

        /// <summary>
        /// Creates the service on first use and returns the same instance afterwards, so both
        /// prediction loops share it across symbols and rounds.
        /// </summary>
        public CalculusService EnsureCalculusService()
        {
            if (cachedCalculusService == null)
            {
                cachedCalculusService = new CalculusService();
            }

            // Re-applied on every call so a changed MlModelCacheRetrainEvery takes effect at the
            // next prediction pass; 0 or any negative setting becomes 1.
            cachedCalculusService.StackingRetrainEvery = Math.Max(1, MlModelCacheRetrainEvery);

            return cachedCalculusService;
        }


        /// <summary>
        /// Returns only the combined prediction; null when GetPredictionExtended finds no
        /// indicators, an invalid bot config, or no indicator that produced a usable result.
        /// </summary>
        public BotTickerPrediction? GetPrediction(MLContext ml, Accelerator accel, string symbol, List<TradeBotIndicator> indicators, long iteration, CalculusService calc, List<SymbolHistory> history, MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices, MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes, MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            return GetPredictionExtended(ml, accel, symbol, indicators, iteration, calc, history, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)?.Combined;
        }

        /// <summary>
        /// Like GetPrediction but also returns the per-indicator breakdown that
        /// populates the layman report's per-step signals table.
        /// </summary>
        public ExtendedPrediction? GetPredictionExtended(MLContext ml, Accelerator accel, string symbol, List<TradeBotIndicator> indicators, long iteration, CalculusService calc, List<SymbolHistory> history, MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices, MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes, MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            List<BotTickerPrediction> botTickerPredictions = new List<BotTickerPrediction>();

            // A null or empty indicator list yields null rather than an empty prediction, so
            // callers skip the symbol.
            if (indicators == null || indicators.Count == 0)
                return null;

            // Need at least one indicator. Also ensure bot config was loaded.
            if (bot == null || bot.MinDecisionRounds <= 0 || bot.FrequencyRounds <= 0)
                return null;

            // Enforce a deterministic indicator order so combined predictions are
            // reproducible across iterations and independent of DB row order.
            List<TradeBotIndicator> orderedIndicators = indicators
                .OrderBy(g => g.IndicatorId)
                .ToList();

            // Parallel list of the indicators that actually produced predictions, so
            // CombinePredictions can weight each model's prediction correctly.
            List<TradeBotIndicator> contributingIndicators = new List<TradeBotIndicator>();

            // Each indicator is tried on its own: one that throws or returns null drops only
            // itself. botTickerPredictions and contributingIndicators grow in lockstep, so index i
            // in one matches index i in the other, which CombinePredictions and ToStepSignal rely
            // on.
            for (int i = 0; i < orderedIndicators.Count; i++)
            {
                TradeBotIndicator predictionClass = orderedIndicators[i];
                // The count before the call lets the catch and null branches roll back exactly
                // what this indicator appended.
                int beforeCount = botTickerPredictions.Count;
                try
                {
                    // Dispatch by numeric IndicatorId. Ids 1–15 and 22–28 pass MinDecisionRounds
                    // and the device buffers; 16 and 33–38 pass the host history plus iteration;
                    // 17–21, 29–32 and 39 pass FrequencyRounds and the history.
                    switch (predictionClass.IndicatorId)
                    {
                        case 1: botTickerPredictions.Add(calc.GetHTTrendPredictionSlope(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 2: botTickerPredictions.Add(calc.GetHTTrendPredictionVolumeSlope(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 3: botTickerPredictions.Add(calc.GetHTTrendPredictionPrice(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 4: botTickerPredictions.Add(calc.GetHTTrendPredictionVolume(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 7: botTickerPredictions.Add(calc.GetRSIPredictionStrength(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 8: botTickerPredictions.Add(calc.GetRSIPredictionStrengthVolume(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 5: botTickerPredictions.Add(calc.GetDMIPredictionPrice(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 6: botTickerPredictions.Add(calc.GetADXPredictionSlope(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 9: botTickerPredictions.Add(calc.GetSMAPrediction(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 10: botTickerPredictions.Add(calc.GetSMAVolumePrediction(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 13: botTickerPredictions.Add(calc.GetWMAPrediction(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 14: botTickerPredictions.Add(calc.GetWMAVolumePrediction(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 11: botTickerPredictions.Add(calc.GetEMAPrediction(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 12: botTickerPredictions.Add(calc.GetEMAVolumePrediction(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 24: botTickerPredictions.Add(calc.GetMACDPrediction(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 15: botTickerPredictions.Add(calc.GetElevatorPrediction(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 16: botTickerPredictions.Add(calc.GetML_FastTreePrediction(ml, accel, symbol, history, iteration)); break;
                        case 17: botTickerPredictions.Add(calc.GetML_SSAPrediction(ml, accel, symbol, (int)bot.FrequencyRounds, history)); break;
                        case 39: botTickerPredictions.Add(calc.GetML_SSABandForecast(ml, accel, symbol, (int)bot.FrequencyRounds, history)); break;
                        case 18: botTickerPredictions.Add(calc.GetML_SSASpikeDetectionSell(ml, accel, symbol, (int)bot.FrequencyRounds, history)); break;
                        case 19: botTickerPredictions.Add(calc.GetML_SSASpikeDetectionVolumeSell(ml, accel, symbol, (int)bot.FrequencyRounds, history)); break;
                        case 20: botTickerPredictions.Add(calc.GetML_SSASpikeDetectionBuy(ml, accel, symbol, (int)bot.FrequencyRounds, history)); break;
                        case 21: botTickerPredictions.Add(calc.GetML_SSASpikeDetectionVolumeBuy(ml, accel, symbol, (int)bot.FrequencyRounds, history)); break;
                        case 29: botTickerPredictions.Add(calc.GetML_SrCnnAnomalyDetectionBuy(ml, accel, symbol, (int)bot.FrequencyRounds, history)); break;
                        case 30: botTickerPredictions.Add(calc.GetML_SrCnnAnomalyDetectionSell(ml, accel, symbol, (int)bot.FrequencyRounds, history)); break;
                        case 31: botTickerPredictions.Add(calc.GetML_SSAChangePointBuy(ml, accel, symbol, (int)bot.FrequencyRounds, history)); break;
                        case 32: botTickerPredictions.Add(calc.GetML_SSAChangePointSell(ml, accel, symbol, (int)bot.FrequencyRounds, history)); break;
                        case 33: botTickerPredictions.Add(calc.GetML_FastTreeTweediePrediction(ml, accel, symbol, history, iteration)); break;
                        case 34: botTickerPredictions.Add(calc.GetML_FastForestPrediction(ml, accel, symbol, history, iteration)); break;
                        case 35: botTickerPredictions.Add(calc.GetML_LightGbmPrediction(ml, accel, symbol, history, iteration)); break;
                        case 36: botTickerPredictions.Add(calc.GetML_SdcaPrediction(ml, accel, symbol, history, iteration)); break;
                        case 37: botTickerPredictions.Add(calc.GetML_GamClassifierPrediction(ml, accel, symbol, history, iteration)); break;
                        case 38: botTickerPredictions.Add(calc.GetML_StackingEnsemblePrediction(ml, accel, symbol, history, iteration)); break;
                        case 22: botTickerPredictions.Add(calc.GetPolynomialForecast(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 23: botTickerPredictions.Add(calc.GetPolynomialForecastVolume(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 25: botTickerPredictions.Add(calc.GetBollingerBandsPrediction(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 26: botTickerPredictions.Add(calc.GetRateOfChangePrediction(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 27: botTickerPredictions.Add(calc.GetOBVPrediction(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        case 28: botTickerPredictions.Add(calc.GetVWAPPrediction(ml, accel, symbol, (int)bot.MinDecisionRounds, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices)); break;
                        // Unknown ids append nothing, so Count equals beforeCount afterwards and
                        // the indicator is neither recorded as contributing nor treated as an
                        // error.
                        default: break;
                    }
                }
                catch (Exception)
                {
                    // Add runs only after the calc call returns, so an exception normally leaves
                    // the count unchanged and this loop removes nothing; it still guarantees the
                    // lists stay aligned.
                    while (botTickerPredictions.Count > beforeCount)
                    {
                        botTickerPredictions.RemoveAt(botTickerPredictions.Count - 1);
                    }

                    continue;
                }

                // Only a non-null result is recorded as contributing; ^1 is the item just added
                // because nothing else appends in between.
                if (botTickerPredictions.Count > beforeCount && botTickerPredictions[^1] != null)
                {
                    contributingIndicators.Add(predictionClass);
                }
                else if (botTickerPredictions.Count > beforeCount)
                {
                    // prediction was null but no exception - drop the placeholder to keep the arrays in sync
                    botTickerPredictions.RemoveAt(botTickerPredictions.Count - 1);
                }
            }

            // Reached when every indicator threw, returned null or had an unknown id.
            if (botTickerPredictions.Count == 0)
                return null;

            // CombinePredictions fills Change on each per-indicator prediction in place before
            // PerIndicator is assigned, so the breakdown handed out already carries those
            // per-indicator changes.
            return new ExtendedPrediction
            {
                Combined = CombinePredictions(botTickerPredictions, contributingIndicators),
                PerIndicator = botTickerPredictions,
                Indicators = contributingIndicators
            };
        }


        /// <summary>
        /// Computes each prediction's fractional change, then sums prediction and change weighted
        /// by IndicatorFactor/1000, damping the change when indicator signals disagree with its
        /// direction. Weights are not normalised, so the combined Prediction is on the price scale
        /// only when the factors of the contributing indicators add up to 1000.
        /// </summary>
        protected BotTickerPrediction CombinePredictions(List<BotTickerPrediction> botTickerPredictions, List<TradeBotIndicator> inds)
        {
            // GetPredictionExtended never reaches this with an empty list, because it returns null
            // earlier.
            if (botTickerPredictions == null || botTickerPredictions.Count == 0)
                return null;

            // The two lists must be index-aligned; a length mismatch throws rather than weighting
            // the wrong prediction.
            if (botTickerPredictions.Count != inds.Count)
            {
                throw new Exception("Error in parameters");
            }

            foreach (BotTickerPrediction tickerPrediction in botTickerPredictions)
            {
                // Done in float, so prices with many significant digits lose precision compared
                // with the decimal fields.
                float predictionValue = (float)tickerPrediction.Prediction;
                float currentValue = (float)tickerPrediction.Current;

                // A zero current price gives zero change instead of a division by zero. Example:
                // current 100 and prediction 102 give 0.02.
                float individualChange = currentValue == 0 ? 0 :
                    (predictionValue - currentValue) / currentValue;

                // Writes onto the caller's objects, so the per-indicator entries keep this Change
                // after the method returns.
                tickerPrediction.Change = (decimal)individualChange;
            }

            // A single indicator's prediction is returned as is: no IndicatorFactor weighting, no
            // consensus damping, and BotId is not set here.
            if (botTickerPredictions.Count == 1)
                return botTickerPredictions.First();

            BotTickerPrediction first = botTickerPredictions.First();

            // Identity fields (Current, Id, OpenTimeTicks, Symbol) come from the first prediction
            // in IndicatorId order; Prediction and Change are overwritten below.
            BotTickerPrediction combined = new BotTickerPrediction
            {
                Current = first.Current,
                BotId = bot.Id,
                Change = first.Change,
                Id = first.Id,
                OpenTimeTicks = first.OpenTimeTicks,
                Prediction = first.Prediction,
                Symbol = first.Symbol
            };

            float weightedPrediction = 0f;
            float weightedChange = 0f;
            for (int i = 0; i < inds.Count; i++)
            {
                TradeBotIndicator predictionClass = inds[i];
                BotTickerPrediction tickerPrediction = botTickerPredictions[i];

                // IndicatorFactor is in thousandths. Example: factors 600 and 400 with predictions
                // 100 and 110 give 0.6×100 + 0.4×110 = 104.
                float weight = Convert.ToSingle(predictionClass.IndicatorFactor) / 1000;
                weightedPrediction += weight * (float)tickerPrediction.Prediction;
                weightedChange += weight * (float)tickerPrediction.Change;
            }
            

            // Calculate consensus among indicators to detect directional conflicts
            int bullishCount = botTickerPredictions.Count(p => p.Signal == 1);
            int bearishCount = botTickerPredictions.Count(p => p.Signal == 2);
            // Consensus runs from -1 (every signal 2) to +1 (every signal 1); other signal values
            // count in the total but on neither side. Example: 3 bullish, 1 bearish, 1 neutral
            // give (3-1)/5 = 0.4.
            float consensus = (float)(bullishCount - bearishCount) / botTickerPredictions.Count;

            // Dampen weightedChange when indicators conflict (disagreement on direction)
            if (weightedChange > 0 && consensus < 0)
            {
                // The factor 1+consensus lies in [0,1) here: consensus -0.5 halves a positive
                // change and -1 zeroes it.
                weightedChange *= (1 + consensus); // reduces positive change toward zero
            }
            else if (weightedChange < 0 && consensus > 0)
            {
                // Mirror case: consensus 0.25 keeps 75% of a negative change.
                weightedChange *= (1 - consensus); // reduces negative change toward zero
            }

            // Only the change is damped; the weighted Prediction is kept, so the combined
            // Prediction and Change can differ in size.
            combined.Prediction = (decimal)weightedPrediction;
            combined.Change = (decimal)weightedChange;

            // The combined signal follows the vote alone, not the sign of the weighted change: 1
            // when bullish votes outnumber bearish, 2 when fewer, 0 on a tie.
            combined.Signal = consensus > 0 ? 1 : 
                              consensus < 0 ? 2 : 0;

            return combined;
        }


        /// <summary>
        /// This calculates the ANAYSIS INDICATORS. And returns the raw calculations in an array
        /// </summary>
        public float[] GetAnaysisRaw(MLContext ml, Accelerator accel, int indicatorId, int minDecisionRounds, CalculusService calc, MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices, MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes, MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            // Maps an indicator id to a raw series computed on the accelerator and copies it to
            // host memory. Several ids share a series: 1 and 3 both yield the HT trendline.
            MemoryBuffer1D<float, Stride1D.Dense> calcBuffer;
            switch (indicatorId)
            {
                case 1:
                case 3:
                    calcBuffer = calc.Calc_HTTrendline(accel, prices);
                    break;
                case 7:
                    // Uses the bot's MinDecisionRounds rather than the minDecisionRounds argument
                    // the other cases use.
                    calcBuffer = calc.Calc_RSIndex(accel, (int)bot.MinDecisionRounds, prices);
                    break;
                case 5:
                    calcBuffer = calc.Calc_DMIIndex(accel, highPrices, lowPrices, prices);
                    break;
                case 6:
                    calcBuffer = calc.Calc_AvgDirectionalIndex(accel, highPrices, lowPrices, prices, minDecisionRounds);
                    break;
                case 9:
                    calcBuffer = calc.Calc_SimpleMovingAverage(accel, prices, minDecisionRounds);
                    break;
                case 13:
                    calcBuffer = calc.Calc_WeightedMovingAverage(accel, prices, minDecisionRounds);
                    break;
                case 11:
                    calcBuffer = calc.Calc_ExponentialMovingAverage(accel, prices, minDecisionRounds);
                    break;
                case 24:
                    {
                        // Window is the largest of 60, twice MinDecisionRounds and twice
                        // FrequencyRounds; MinDecisionRounds 40 and FrequencyRounds 10 give
                        // max(60, 80, 20) = 80. The 12, 26, 9 are the usual MACD periods.
                        int macdWindow = Math.Max(60, Math.Max((int)bot.MinDecisionRounds * 2, (int)bot.FrequencyRounds * 2));
                        var (macd, signal, histogram) = calc.Calc_MACD(accel, prices, macdWindow, 12, 26, 9);
                        calcBuffer = macd;
                        // Only the MACD line is returned, so the signal and histogram buffers are
                        // released here to free device memory.
                        signal.Dispose();
                        histogram.Dispose();
                        break;
                    }
                case 15:
                    calcBuffer = calc.Calc_Elevator(accel, (int)bot.MinDecisionRounds, prices, openTimes, volume, openPrices, highPrices, lowPrices);
                    break;
                case 25:
                    // Id 25 returns a plain moving average with the window raised to 20 when
                    // minDecisionRounds is smaller; no band series is produced here.
                    calcBuffer = calc.Calc_SimpleMovingAverage(accel, prices, Math.Max(minDecisionRounds, 20));
                    break;
                case 28:
                    // The VWAP window likewise has a floor of 20 bars.
                    calcBuffer = calc.Calc_VWAP(accel, prices, highPrices, lowPrices, volume, Math.Max(minDecisionRounds, 20));
                    break;
                case 16:
                case 17:
                case 18:
                case 19:
                case 20:
                case 21:
                case 29:
                case 30:
                case 31:
                case 32:
                case 33:
                case 34:
                case 35:
                case 36:
                case 37:
                case 38:
                case 39:
                    // These ids have no device series here; callers get an empty array, not an
                    // exception.
                    return Array.Empty<float>(); // ML bots route differently
                default:
                    // Ids 2, 4, 8, 10, 12, 14, 22, 23, 26 and 27, as well as any unknown id, land
                    // here and throw.
                    throw new Exception($"Bot not implemented yet: {indicatorId}");
            }

            // Copies the device buffer back to host memory, then releases calcBuffer.
            using (calcBuffer)
            {
                return calcBuffer.GetAsArray1D();
            }
        }


        /// <summary>
        /// Determines if we need to sell the current token holding or continue holding.
        /// Next round we'll call DetermineNextMove to find if we should buy.
        /// 
        /// Compares the holding's value with its peak and its purchase price, and checks the
        /// latest prediction, the recent price movement and the configured exit rules.
        /// </summary>
        public TradeBotHistory ToJalmeVel(MLContext ml, Accelerator accel, List<WatchedSymbol> watchList, List<TradeBotHistory> past, List<SymbolHistory> symbolPerformance, List<BotTickerPrediction> pastPredictions, Microsoft.Extensions.Logging.ILogger diagLogger)
        {
            // Precondition: symbolPerformance must be non-empty. This Last() sits outside the try
            // block, so an empty list throws to the caller instead of producing a HODL row.
            SymbolHistory lookupInfo = symbolPerformance.Last();
            decimal lastPrice = lookupInfo.lastPrice;

            // Defaults to HODL; each sell branch overwrites Action, Profit, PurchasePrice and
            // SellReason on this same object. AssetValue is GetCurrentQty() alone when nothing is
            // staked, otherwise that plus staked quantity times the latest price.
            TradeBotHistory ret = new TradeBotHistory
            {
                TradeBotId = ID,
                Action = ACTION_HODL,
                Symbol = bot.StakedSymbol,
                AssetValue = string.IsNullOrEmpty(bot.StakedSymbol) ? bot.GetCurrentQty() : bot.GetCurrentQty() + (bot.GetStakedPurchaseQty() * lastPrice),
            };


            // Exit order: delisting, catastrophic stop, minimum hold (returns HODL), preserve
            // gains, predicted drop, hard stagnation, soft stagnation, trailing stop. The first
            // that fires returns; falling through all of them returns HODL.
            if (diagLogger.IsEnabled(LogLevel.Debug))
            {
                diagLogger.LogDebug(this.Name + " is determining if HODL is the correct strategy on " + bot.StakedSymbol + ".");
            }
            // Checked first and outside the try, before the minimum hold, so a symbol removed from
            // the watch list is sold even one round after purchase. HoldRounds and
            // PredictionAccuracy are not set on this path.
            if (!watchList.Any(w => w.Symbol == bot.StakedSymbol))
            {
                // When the symbol is NOT ON THE WATCH LIST ANY MORE. Sell it!
                ret.Action = ACTION_SELL;
                // Profit is staked quantity times the latest price minus purchase cost; 2 units
                // bought for 180 at a price of 100 give 20.
                ret.Profit = (bot.GetStakedPurchaseQty() * lastPrice) - bot.GetStakedPurchaseCost();
                ret.PurchasePrice = bot.StakedPrice;
                ret.SellReason = (long)TradeBotHistory.eSellReason.Delisted;
                if (diagLogger.IsEnabled(LogLevel.Debug))
                {
                    diagLogger.LogDebug(this.Name + " is selling " + bot.StakedSymbol + " because it's no longer on the watch list.");
                }
                return ret;
            }

            // Determine if our new value holds up against the prediction
            try
            {
                // An empty prediction list throws here, and the catch below turns that into a HODL
                // result with an error log.
                BotTickerPrediction nextTickerPrediction = pastPredictions.Last();

                // Fractional predicted move from the latest price. A zero lastPrice gives an
                // infinite or NaN float, not an exception, because the division is in float.
                float predictionChange = ((float)nextTickerPrediction.Prediction - (float)lookupInfo.lastPrice) / (float)lookupInfo.lastPrice;
                if (diagLogger.IsEnabled(LogLevel.Debug))
                {
                    diagLogger.LogDebug($"{Name} predicts {bot.StakedSymbol} will change from {(float)lookupInfo.lastPrice:F10} to {(float)nextTickerPrediction.Prediction:F10} a change of {predictionChange * 100:F6}%");
                }

                ret.PredictedValue = nextTickerPrediction.Prediction;
                ret.ActualValue = lookupInfo.lastPrice;

                // Check sell type
                decimal toJalmeVelValue = lookupInfo.lastPrice * bot.GetStakedPurchaseQty();
                decimal purchaseCost = bot.GetStakedPurchaseCost();
                decimal purchaseQty = bot.GetStakedPurchaseQty();

                // Three windows over one history tail: indicator at least 14, trend
                // 2×MinDecisionRounds, stagnation max(3×MinDecisionRounds, 10). MinDecisionRounds
                // 5 gives 14, 10 and 15, so the last 15 rows are copied once and the smaller tails
                // are taken from them.
                int indicatorWindow = Math.Max((int)bot.MinDecisionRounds, 14);
                // With MinDecisionRounds 0 this window is empty, and the Max/Min calls on it
                // further down throw into the catch, which returns HODL.
                int recentTrendWindow = (int)bot.MinDecisionRounds * 2;
                int stagnationWindow = Math.Max((int)bot.MinDecisionRounds * 3, 10);
                // The largest window decides how many rows are copied; the three tails are lazy
                // views over that copied list.
                int symbolHistoryWindow = Math.Max(stagnationWindow, Math.Max(recentTrendWindow, indicatorWindow));
                List<SymbolHistory> recentSymbolHistory = symbolPerformance.TakeLast(symbolHistoryWindow).ToList();
                IEnumerable<SymbolHistory> recentIndicatorHistory = recentSymbolHistory.TakeLast(indicatorWindow);
                IEnumerable<SymbolHistory> recentTrendHistory = recentSymbolHistory.TakeLast(recentTrendWindow);
                IEnumerable<SymbolHistory> recentStagnationHistory = recentSymbolHistory.TakeLast(stagnationWindow);

                List<TradeBotHistory> hist = new List<TradeBotHistory>();
                // Walks history backwards, collecting rows down to and including the latest
                // PURCHASE, i.e. the rows of the current position. Without any PURCHASE the whole
                // history is collected.
                for (int i = past.Count - 1; i >= 0; i--)
                {
                    TradeBotHistory y = past.ElementAt(i);
                    if (y.Action == ACTION_PURCHASE)
                    {
                        // Buy it!
                        hist.Add(y);
                        break;
                    }
                    else
                    {
                        hist.Add(y);
                    }
                }

                // Peak position value: the highest ActualValue recorded since purchase times the
                // current quantity. With no past rows hist is empty and Max throws, which the
                // catch turns into HODL.
                decimal ath = hist.Max(f => f.ActualValue) * purchaseQty;
                // The running peak for trailing stops must be at least the purchase price —
                // a freshly opened position is by definition worth its entry cost.
                if (purchaseCost > ath)
                {
                    ath = purchaseCost;
                }
                // Negative when the value is below the peak (peak 120, value 108 give -12);
                // positive when the latest price exceeds every recorded ActualValue.
                decimal drawDown = toJalmeVelValue - ath;

                // Counts rows after the last PURCHASE, i.e. rounds held; the PURCHASE row itself
                // is not counted.
                int recentHoldCount = 0;
                for (int i = past.Count - 1; i >= 0; i--)
                {
                    if (past[i].Action == ACTION_PURCHASE) break;
                    recentHoldCount++;
                }

                decimal unrealizedProfit = toJalmeVelValue - purchaseCost;
                // StakedPrice is only recorded as PurchasePrice on sells; profit uses
                // GetStakedPurchaseCost, not this price.
                decimal buyPrice = bot.StakedPrice;
                // One minus the relative error of the prediction against the latest price:
                // prediction 99 at price 100 gives 0.99. Zero when lastPrice is not positive.
                decimal predictionAccuracy = lastPrice > 0 ? decimal.One -
                    Math.Abs((ret.PredictedValue - lastPrice) / lastPrice) : decimal.Zero;

                // The stop fraction comes from RiskMath over the indicator window. With fraction
                // 0.08 and peak 1000 the sell fires once the value drops below 920; this runs
                // before the minimum-hold gate.
                float dynamicStopFraction = RiskMath.ComputeVolatilityStopFraction(recentIndicatorHistory);
                if (drawDown < -ath * (decimal)dynamicStopFraction)
                {
                    // Sell it, its got too far away from the peak
                    if (diagLogger.IsEnabled(LogLevel.Information))
                    {
                        diagLogger.LogInformation($"{Name} is selling {bot.StakedSymbol} due to volatility-adjusted catastrophic stop. " +
                            $"Loss: {drawDown:F5}, dynamic stop: {dynamicStopFraction * 100:F1}%");
                    }

                    ret.Action = ACTION_SELL;
                    ret.Profit = unrealizedProfit;
                    ret.PurchasePrice = buyPrice;
                    // The number of rows since the last PURCHASE, computed above.
                    ret.HoldRounds = recentHoldCount;
                    ret.SellReason = (long)TradeBotHistory.eSellReason.CatastrophicStop;
                    ret.PredictionAccuracy = predictionAccuracy;
                    return ret;
                }

                // Checked after the catastrophic stop, so that stop can still fire during the
                // first MinHoldingRounds rounds while every later exit waits until the hold count
                // is reached.
                if (recentHoldCount < bot.MinHoldingRounds)
                {
                    // Prediction just started, let it ride for a while
                    if (diagLogger.IsEnabled(LogLevel.Debug))
                    {
                        diagLogger.LogDebug($"{Name} holding {bot.StakedSymbol} for {recentHoldCount}/{bot.MinHoldingRounds} required rounds.");
                    }
                    return ret; // quick return
                }

                // Preserve-gains exit: if we've gained enough from the purchase price,
                // sell when the value drops back from the peak by the configured share of the gain.
                if (bot.PreserveGainsEnabled > 0)
                {
                    // Example: cost 100, peak 130, value 118 give peakGain 30 and -12 given back;
                    // PreserveGainsFactor 40 makes the threshold 12, so this sells.
                    decimal peakGain = ath - purchaseCost;
                    // Equal to drawDown; recomputed here for the preserve-gains test.
                    decimal currentGainFromPeak = toJalmeVelValue - ath;
                    if (peakGain > decimal.Zero && currentGainFromPeak < decimal.Zero)
                    {
                        // PreserveGainsFactor is the percent of the peak gain that may be given
                        // back before selling.
                        decimal preserveThreshold = peakGain * (bot.PreserveGainsFactor / 100.0m);
                        if (Math.Abs(currentGainFromPeak) >= preserveThreshold)
                        {
                            if (diagLogger.IsEnabled(LogLevel.Information))
                            {
                                diagLogger.LogInformation($"{Name} preserving gains on {bot.StakedSymbol}. " +
                                    $"Peak gain: {peakGain:F5}, lost from peak: {currentGainFromPeak:F5}, threshold: {preserveThreshold:F5}");
                            }
                            ret.Action = ACTION_SELL;
                            ret.Profit = unrealizedProfit;
                            ret.PurchasePrice = buyPrice;
                            ret.HoldRounds = recentHoldCount;
                            ret.SellReason = (long)TradeBotHistory.eSellReason.PreserveGains;
                            ret.PredictionAccuracy = predictionAccuracy;
                            return ret;
                        }
                    }
                }

                // Verify the prediction is within our "limits"
                decimal predictedValue = ret.PredictedValue * bot.GetStakedPurchaseQty();
                // Both sides use the staked quantity, so this reduces to a predicted price under
                // 90% of lastPrice, e.g. price 50 and prediction 44.9.
                if (predictedValue < toJalmeVelValue * 0.90m) // sell if we predict down 10% from ToJalmeVel value
                {
                    // Whoa, we are predicting a big shift... SELL
                    if (diagLogger.IsEnabled(LogLevel.Information))
                    {
                        diagLogger.LogInformation($"{Name} is selling because projected value ({predictedValue:F10}) is a large down turn from {toJalmeVelValue:F10}");
                    }

                    ret.Action = ACTION_SELL;
                    ret.Profit = unrealizedProfit;
                    ret.PurchasePrice = buyPrice;
                    ret.HoldRounds = recentHoldCount;
                    ret.SellReason = (long)TradeBotHistory.eSellReason.PredictionDrop;
                    ret.PredictionAccuracy = predictionAccuracy;
                    return ret;
                }

                // If we start getting alot of losses... and the price is not rising....  just get out
                float fluctuationPercentage = Math.Abs((recentTrendHistory.Max(d => (float)d.highPrice) - recentTrendHistory.Min(d => (float)d.lowPrice)) / recentTrendHistory.Min(d => (float)d.lowPrice) * 100);

                // Early detection: if the asset has stalled over the last few rounds (no movement),
                // get out before losses compound.
                if (fluctuationPercentage < 0.0001f)
                {
                    if (diagLogger.IsEnabled(LogLevel.Information))
                    {
                        diagLogger.LogInformation($"{Name} is selling because asset appears stagnant past {bot.MinDecisionRounds * 2} rounds with a fluctuation percentage of {fluctuationPercentage:F5}%.");
                    }

                    ret.Action = ACTION_SELL;
                    ret.Profit = unrealizedProfit;
                    ret.PurchasePrice = buyPrice;
                    ret.HoldRounds = recentHoldCount;
                    ret.SellReason = (long)TradeBotHistory.eSellReason.Stagnation;
                    ret.PredictionAccuracy = predictionAccuracy;
                    return ret;
                }

                // --- SOFT STAGNATION EXIT (complements the hard check above) -------------
                // The hard check requires almost zero price movement, which ranges with tiny
                // wiggles can evade indefinitely. This soft exit fires when BOTH conditions hold:
                //   (a) asset has been stuck in a low-fluctuation range (<0.01%)
                //   (b) our bot has been holding >= MinDecisionRounds AND predicted change
                //       is below |0.1%| — indicating the prediction is no longer
                //       confident of upside.
                if (fluctuationPercentage < 0.01f && Math.Abs(predictionChange) < 0.001f && recentHoldCount >= bot.MinDecisionRounds)
                {
                    if (diagLogger.IsEnabled(LogLevel.Information))
                    {
                        diagLogger.LogInformation($"{Name} is selling {bot.StakedSymbol} due to soft stagnation: " +
                            $"{fluctuationPercentage:F5}% fluctuation, {predictionChange * 100:F4}% predicted change after {recentHoldCount} rounds.");
                    }

                    ret.Action = ACTION_SELL;
                    ret.Profit = unrealizedProfit;
                    ret.PurchasePrice = buyPrice;
                    ret.HoldRounds = recentHoldCount;
                    ret.SellReason = (long)TradeBotHistory.eSellReason.Stagnation;
                    ret.PredictionAccuracy = predictionAccuracy;
                    return ret;
                }

                // Chooses between a trailing stop against the stagnation-window peak and a
                // log-only branch; either way, reaching the end of the try returns HODL.
                if (bot.DropPercentageEnabled > 0)
                {
                    // Trailing stop: exit when drop from recent peak exceeds tolerance.
                    // Uses the recent max (trailing window), NOT the all-time peak, so positions
                    // that ran up then retrace aren't punished by stale historical highs.
                    decimal recentPeak = recentStagnationHistory.Max(p => p.lastPrice) * purchaseQty;
                    decimal dropFromRecentPeak = toJalmeVelValue - recentPeak;
                    // DropPercentage is divided by 10,000,000 to get a fraction: a setting of
                    // 50,000 gives -0.005, a 0.5% drop from the recent peak.
                    decimal stopThreshold = -((decimal)bot.DropPercentage / 10000.0m / 1000.0m);
                    // Example: recent peak 200 and value 198 give -0.01, which trips a -0.005
                    // threshold.
                    decimal relativeDrop = recentPeak > decimal.Zero ? dropFromRecentPeak / recentPeak : decimal.Zero;

                    if (relativeDrop < stopThreshold)
                    {
                        if (diagLogger.IsEnabled(LogLevel.Debug))
                        {
                            diagLogger.LogDebug($"{Name} trailing stop triggered on {bot.StakedSymbol}. " +
                                $"Drop of {relativeDrop * 100m:F4}% from recent peak {recentPeak:F5} (threshold: {stopThreshold * 100m:F4}%)");
                        }

                        ret.Action = ACTION_SELL;
                        ret.Profit = unrealizedProfit;
                        ret.PurchasePrice = buyPrice;
                        ret.HoldRounds = recentHoldCount;
                        ret.SellReason = (long)TradeBotHistory.eSellReason.TrailingStop;
                        ret.PredictionAccuracy = predictionAccuracy;
                        return ret;
                    }

                    // Trailing stop is still within tolerance — keep holding the position.
                    if (diagLogger.IsEnabled(LogLevel.Debug))
                    {
                        diagLogger.LogDebug($"{Name} evaluated trailing stop on {lookupInfo.Symbol}: {relativeDrop * 100m:F7}% from recent peak {recentPeak:F9}");
                    }
                }
                else
                {
                    // DropPercentage disabled: the catastrophic stop above already enforces the
                    // hard floor. Here we just log the all-time drawdown for diagnostics.
                    decimal totalLoss = drawDown / ath;
                    if (diagLogger.IsEnabled(LogLevel.Debug))
                    {
                        diagLogger.LogDebug($"{Name} evaluated {lookupInfo.Symbol}: {totalLoss * 100m:F7}% from ATH {ath:F9}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the checks, such as an empty prediction list or an empty window,
                // is logged and the bot keeps holding; ret may already carry PredictedValue and
                // ActualValue.
                diagLogger.LogError("%%% Error: " + ex.Message);
                return ret;
            }

            return ret;
        }


        /// <summary>
        /// Runs every round.
        /// 
        /// This is the wildest part of the bot. How do we determine what to buy NEXT!
        /// 
        /// Ranks the watched symbols by how well their past predictions matched the actual
        /// prices and by their predicted change, then decides whether to buy the best one.
        /// </summary>
        public async Task<TradeBotHistory> DetermineNextMove(List<WatchedSymbol> watchList, List<TradeBotHistory>? past, IBotTickerPrediction predictionService, ISymbolHistory symbolLookup, string dbConnection, string dbSessionConnection, Microsoft.Extensions.Logging.ILogger diagLogger)
        {
            // We need to decide what action to take next round!!

            List<Score> ranks = new List<Score>();
            // Defaults to IDLE with cash as AssetValue; only a buy branch below changes Action.
            // Steps: loss cooldown, per-symbol scoring from settled predictions, penalties,
            // accuracy filter, optional volume/trend bias, then one of three buy rules applied to
            // the top score.
            TradeBotHistory nextMove = new TradeBotHistory
            {
                TradeBotId = ID,
                Action = ACTION_IDLE,
                AssetValue = bot.GetCurrentQty()
            };

            Microsoft.Extensions.Logging.ILogger? logger = diagLogger;
            logger.LogDebug($"Determining next move for " + Name + "...");

            // Cooldown check: after consecutive losing sells among the most recent history
            // entries, stay idle this round instead of revenge-trading into the same market.
            if (bot.CooldownEnabled > 0 && past != null && past.Count > 2)
            {
                // Looks only at the last MinDecisionRounds/2 rows (integer division, so 5 gives
                // 2), keeps the sells among them, and counts losing sells backwards from the
                // newest until the first non-loss.
                var recentSells = past.TakeLast((int)bot.MinDecisionRounds / 2).Where(m => m.Action == ACTION_SELL).ToList();
                int consecutiveLosses = 0;
                for (int i = recentSells.Count - 1; i >= 0; i--)
                {
                    // A sell counts as a loss when FutureValue is below ActualValue; equal values
                    // end the streak.
                    if (recentSells[i].FutureValue < recentSells[i].ActualValue)
                        consecutiveLosses++;
                    else break;
                }

                // Two losing sells in a row in that tail idle the whole round before any symbol is
                // scored.
                if (consecutiveLosses >= 2)
                {
                    logger.LogDebug($"{Name} is in cooldown mode after {consecutiveLosses} consecutive losing trades.");
                    return nextMove;
                }
            }

            // The upcoming round number — 1 past the last settled round, so it lines up with
            // TradeBotHistory.Round in the re-entry cooldown check below.
            long currentRound = past != null && past.Count > 0 ? past.Last().Round + 1 : 1;

            // Pre-load predictions grouped by symbol — single DB query per round.
            Dictionary<string, List<BotTickerPrediction>> allBotPredictions = predictionService.FindAllForBotGrouped(bot.Id, dbSessionConnection);

            // Symbols are scored independently, but an exception for any one of them outside the
            // inner lookup try returns IDLE for the whole round and discards the scores already
            // built.
            foreach (WatchedSymbol ticker in watchList)
            {
                // Re-entry cooldown: when there is a real choice between symbols, don't let
                // the bot buy back a symbol it sold recently.
                // Skipped when watchList.Count <= 1 (a forced choice is better than idling).
                if (watchList.Count > 1 && IsInReentryCooldown(past, ticker.Symbol, currentRound))
                {
                    logger.LogDebug(Name + " skipping " + ticker.Symbol + " — sold within the re-entry cooldown window.");
                    continue;
                }

                try
                {
                    // A symbol without stored predictions gets an empty list, fails the
                    // settled-count check and is not ranked.
                    List<BotTickerPrediction> tickerPredictions = allBotPredictions.ContainsKey(ticker.Symbol) ? allBotPredictions[ticker.Symbol] : new List<BotTickerPrediction>();

                    // 2. After MinDecisionRounds, start comparing actuals to predictions
                    int requiredPredictions = PredictionWarmupPlanner.RequiredSettledPredictions(bot.MinDecisionRounds);
                    // A prediction counts as settled once Actual is non-zero; an Actual of exactly
                    // zero is treated as not yet known.
                    List<BotTickerPrediction> settledPredictions = [.. tickerPredictions.Where(prediction => prediction.Actual != 0)];
                    // Symbols with fewer settled predictions than the warm-up count are left out
                    // of the ranking without a log entry.
                    if (settledPredictions.Count >= requiredPredictions)
                    {
                        // Only the newest requiredPredictions settled rows are scored, oldest
                        // first, so a higher index means a more recent row.
                        List<BotTickerPrediction> tickerPredictionsFinal = settledPredictions.TakeLast(requiredPredictions).ToList();
                        // Calculate scores using weighted average (recent predictions count more)
                        double totalWeightedScore = 0;
                        double totalWeight = 0;

                        // Weights are 0.9^age: the newest row 1, the one before 0.9, then 0.81.
                        // Three rows scoring 1, 0.6 and 0.4 from oldest to newest give (0.81 +
                        // 0.54 + 0.4) / 2.71 ≈ 0.65.
                        for (int i = 0; i < tickerPredictionsFinal.Count; i++)
                        {
                            BotTickerPrediction a = tickerPredictionsFinal[i];
                            decimal actual = a.Actual;
                            decimal current = a.Current;
                            decimal prediction = a.Prediction;

                            // Directional accuracy: did the bot call the direction correctly?
                            bool predictedUp = prediction >= current;
                            // Ties count as up, so an unchanged actual after a predicted rise
                            // scores as a correct direction.
                            bool actualUp = actual >= current;
                            float directionalCorrect = (predictedUp == actualUp) ? 1.0f : 0.0f;

                            // Magnitude bonus: small reward for ALSO nailing the size of the move.
                            float predictedChange = current == 0 ? 0 : (float)((prediction - current) / current);
                            float actualChange = current == 0 ? 0 : (float)((actual - current) / current);
                            // exp(-20 × error): error 0 gives 1, 0.01 (one percentage point) about
                            // 0.82, and 0.05 about 0.37.
                            float magnitudeBonus = (float)Math.Exp(-Math.Abs(predictedChange - actualChange) * 20);

                            // Combined score: 60% direction + 40% magnitude.
                            float predictionScore = directionalCorrect * 0.6f + magnitudeBonus * 0.4f;

                            // Exponential decay weighting: recent predictions weighted heavier
                            double weight = Math.Pow(0.9, tickerPredictionsFinal.Count - 1 - i);
                            totalWeightedScore += predictionScore * weight;
                            totalWeight += weight;
                        }

                        // Weighted mean in [0,1]; an empty scored list gives 0.
                        float accuracy = totalWeight > 0 ? (float)(totalWeightedScore / totalWeight) : 0f;
                        // The ranked prediction is the newest stored one for the symbol, settled
                        // or not; its Change is the predicted move used in the score.
                        BotTickerPrediction currentPrediction = tickerPredictions.Last();
                        // Kept in float so each penalty below scales accuracy and change together.
                        float change = (float)currentPrediction.Change;

                        // Check if current symbol was sold by this bot within the last
                        // MinDecisionRounds history entries.
                        if (past != null && past.Count > 1 && watchList.Count > 1)
                        {
                            // Finds this symbol's latest sell within the last MinDecisionRounds
                            // history rows; these penalties apply only when there are other
                            // symbols to choose from.
                            var recentSell = past.TakeLast((int)bot.MinDecisionRounds).Where(h => h.Action == ACTION_SELL && h.Symbol == ticker.Symbol).LastOrDefault();
                            if (recentSell != null)
                            {
                                if (recentSell.SellReason == (long)TradeBotHistory.eSellReason.Stagnation)
                                {
                                    // Stagnation sells get a time-decaying penalty: rebuying a stuck
                                    // symbol immediately after selling it for stagnation gets a heavy
                                    // hit; further time decays it toward zero. Keeps rotation alive.
                                    float stagnationPenalty = GetStagnationPenalty(past, ticker.Symbol, currentRound);
                                    // Stagnation sells use the decaying GetStagnationPenalty
                                    // factor instead of a fixed multiplier.
                                    accuracy *= stagnationPenalty;
                                    change *= stagnationPenalty;
                                    logger.LogDebug($"Stagnation penalty for {ticker.Symbol}: {stagnationPenalty:F4}x (sold for stagnation recently).");
                                }
                                else if (recentSell.FutureValue < recentSell.ActualValue)
                                {
                                    // Sold at a loss — strong downgrade
                                    accuracy *= MIN_PURCHASE_SCORE;
                                    change *= MIN_PURCHASE_SCORE;
                                    logger.LogDebug("Strong downgrade for " + ticker.Symbol + " — recently sold at a loss.");
                                }
                                else
                                {
                                    // Sold at a profit — moderate downgrade but still tradeable
                                    accuracy *= RECENT_SELL_PROFIT_PENALTY;
                                    change *= RECENT_SELL_PROFIT_PENALTY;
                                    logger.LogDebug($"Moderate downgrade for {ticker.Symbol} — recently sold at profit ({RECENT_SELL_PROFIT_PENALTY:F2}x).");
                                }
                            }
                            else
                            {
                                // Soft historical stagnation penalty: if this symbol has a history of stagnation exits,
                                // reduce its ranking even if we're not currently in a stagnation cooldown period.
                                float historicalPenalty = GetStagnationPenalty(past, ticker.Symbol, currentRound);
                                // Factors of 0.95 or more are ignored; for a single stagnation
                                // sell that happens once more than about 3.2 × MinDecisionRounds
                                // rounds have passed.
                                if (historicalPenalty < 0.95f)
                                {
                                    accuracy *= historicalPenalty;
                                    change *= historicalPenalty;
                                    logger.LogDebug($"Historical stagnation penalty for {ticker.Symbol}: {historicalPenalty:F4}x.");
                                }
                            }
                        }

                        // Check actual price movement over recent rounds to downgrade stagnant symbols
                        try
                        {
                            // A second history lookup for the symbol; any failure here is
                            // swallowed and the symbol is scored without this downgrade.
                            List<SymbolHistory> symbolHistory = await symbolLookup.LookupSymbolHistoryAsync(ticker.Symbol, dbConnection);
                            // Needs more than 2×MinDecisionRounds rows; the range is measured as a
                            // fraction over the last 2×MinDecisionRounds bars, unlike the percent
                            // used in ToJalmeVel.
                            if (symbolHistory != null && symbolHistory.Count > (int)bot.MinDecisionRounds * 2)
                            {
                                var recentActualHistory = symbolHistory.TakeLast((int)bot.MinDecisionRounds * 2).ToList();
                                float minLow = recentActualHistory.Min(b => (float)b.lowPrice);
                                float maxHigh = recentActualHistory.Max(b => (float)b.highPrice);
                                float actualFluctuation = minLow > 0 ? (maxHigh - minLow) / minLow : 0;

                                // Below 0.02% range the scores are multiplied by 0.15, between
                                // 0.02% and 0.1% by 0.5. Example: low 100 and high 100.05 give
                                // 0.0005, the 0.5 band.
                                if (actualFluctuation < 0.0002f)
                                {
                                    // Essentially stagnant — heavily downgrade
                                    accuracy *= 0.15f;
                                    change *= 0.15f;
                                    logger.LogDebug($"Actual stagnation detected for {ticker.Symbol}: {actualFluctuation * 100f:F6}% fluctuation over {bot.MinDecisionRounds * 2} bars.");
                                }
                                else if (actualFluctuation < 0.001f)
                                {
                                    // Very low volatility — moderately downgrade
                                    accuracy *= 0.5f;
                                    change *= 0.5f;
                                    logger.LogDebug($"Low volatility for {ticker.Symbol}: {actualFluctuation * 100f:F4}% fluctuation over {bot.MinDecisionRounds * 2} bars.");
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Proceed if lookup fails
                        }

                        // If the symbol has no real upside signal, do not rank it above a
                        // positive-change candidate just because its historical accuracy is high.
                        if (change < 0.0001f)
                        {
                            // Negative predicted changes fall in this branch too and are scaled by
                            // 0.4; CalculateRankingValue already gives no credit to negative
                            // change.
                            logger.LogDebug($"Downgrading the ranking of {ticker.Symbol} because predicted change is near-zero past {bot.MinDecisionRounds * 2} rounds.");
                            accuracy *= 0.4f;
                            change *= 0.4f;
                        }

                        // Blend accuracy with predicted change so the bot evaluates actual
                        // trade profitability instead of just prediction similarity.
                        Score score = new Score
                        {
                            Prediction = currentPrediction,
                            Value = CalculateRankingValue(accuracy, change),
                            Accuracy = accuracy
                        };
                        // Value blends accuracy with clamped positive change; Accuracy is kept
                        // separately for the accuracy filter and the buy gates.
                        ranks.Add(score);
                        logger.LogDebug($"Ranking of {ticker.Symbol} with an {accuracy * 100f:F5}% accuracy and a score of:{score.Value:F5} with a {score.Prediction.Change}% change predicted.");
                    }
                }
                catch (Exception ex)
                {
                    // Returns IDLE at once; symbols later in the watch list are not scored this
                    // round.
                    logger.LogError("%%% Error: " + ex.Message, true);
                    return nextMove;
                }
            }

            // Accuracy Bias - if the bot is setup to ONLY use "high" accurately predicted
            //                 symbols.
            if (ranks.Count > 0 && bot.AccuracyEnabled > 0)
            {
                // AccuracyFactor is a percent: 65 requires a weighted accuracy of at least 0.65.
                float botAccuracyFactor = Convert.ToSingle(bot.AccuracyFactor) / 100.0f;

                // Make sure that the symbols pass the "bias accuracy cut"
                if (ranks.Any(k => k.Accuracy >= botAccuracyFactor))
                {
                    // filter out any that don't meet the accruacy requirement
                    ranks = ranks.Where(l => l.Accuracy >= botAccuracyFactor).ToList();
                    logger.LogDebug($"Found {ranks.Count} symbols that pass the Accuarcy Bias.");
                }
                else
                {
                    // Kick out because even our first ranked symbol doesn't pass the accuarcy bias
                    // This will force a wait for another round.
                    // There's no more ranked symbols, clean the list so we skip the rest
                    ranks = new List<Score>();
                    logger.LogDebug("No symbols pass the Accuarcy Bias.");
                }
            }

            // VOLUME BIAS - only when volume confirmation is enabled for the bot
            if (ranks.Count > 0 && bot.VolumeConfirmationEnabled > 0)
            {
                // Scales Value in place on each remaining Score; Accuracy is untouched.
                foreach (Score rank in ranks)
                {
                    try
                    {
                        List<SymbolHistory> recentHistory = await symbolLookup.LookupSymbolHistoryAsync(rank.Prediction.Symbol, dbConnection);
                        // Needs more than 3×MinDecisionRounds rows. The last MinDecisionRounds
                        // bars are the recent volume and the 2×MinDecisionRounds bars before them
                        // the baseline; with MinDecisionRounds 4 that is bars -4..-1 against
                        // -12..-5.
                        if (recentHistory != null && recentHistory.Count > (int)bot.MinDecisionRounds * 3)
                        {
                            var recentVolume = recentHistory.TakeLast((int)bot.MinDecisionRounds).ToList();
                            var previousVolume = recentHistory.TakeLast((int)bot.MinDecisionRounds * 3).Take((int)bot.MinDecisionRounds * 2).ToList();

                            float avgRecentVol = (float)recentVolume.Average(h => h.volume);
                            // An empty baseline falls back to the recent average, which leaves
                            // Value unchanged by both volume rules.
                            float avgPreviousVol = previousVolume.Any() ? (float)previousVolume.Average(h => h.volume) : avgRecentVol;

                            // Volume dropping = less confidence
                            if (avgPreviousVol > 0 && avgRecentVol < avgPreviousVol * 0.5f)
                            {
                                // A recent average below half the baseline multiplies Value by
                                // 0.6; above 1.5× the baseline with a positive predicted change it
                                // multiplies by 1.2.
                                rank.Value *= 0.6f;
                                logger.LogDebug($"Volume penalty for {rank.Prediction.Symbol}: recent vol {avgRecentVol:F0} vs avg {avgPreviousVol:F0}");
                            }
                            // Volume surging = more confidence
                            else if (rank.Prediction.Change > decimal.Zero && avgRecentVol > avgPreviousVol * 1.5f)
                            {
                                rank.Value *= 1.2f;
                                logger.LogDebug($"Volume boost for {rank.Prediction.Symbol}: recent vol {avgRecentVol:F0} vs avg {avgPreviousVol:F0}");
                            }

                            // Trend check: downtrend penalty
                            var longerHistory = recentHistory.TakeLast((int)bot.MinDecisionRounds * 4).ToList();
                            // The long trend uses up to 4×MinDecisionRounds bars and the short
                            // move the last MinDecisionRounds of those; both are first-to-last
                            // price changes from getPercentChange.
                            float pctChangeTrend = getPercentChange(longerHistory);
                            float pctChangeAsset = getPercentChange(longerHistory.TakeLast((int)bot.MinDecisionRounds).ToList());

                            // Example: -6% long and -3% recent give ×0.3; -4% long and +1% recent
                            // give ×0.7. These stack with the volume factor above.
                            if (pctChangeTrend < -0.05f && pctChangeAsset < -0.02f)
                            {
                                // Both long-term and recent trend are negative — heavy penalty
                                rank.Value *= 0.3f;
                                logger.LogDebug($"Downtrend penalty for {rank.Prediction.Symbol}: medium={pctChangeTrend*100:F2}%, short={pctChangeAsset*100:F2}%");
                            }
                            else if (pctChangeTrend < -0.03f && pctChangeAsset > 0)
                            {
                                // Long-term down but short-term up — dead cat bounce, mild penalty
                                rank.Value *= 0.7f;
                                logger.LogDebug($"Dead-cat bounce warning for {rank.Prediction.Symbol}: medium={pctChangeTrend*100:F2}%, short={pctChangeAsset*100:F2}%");
                            }
                        }
                    }
                    catch (Exception) { /* proceed without penalty on lookup failure */ }
                }
            }

            // Pick THE one to buy, if any!

            if (ranks.Count > 0)
            {
                // Sort rankings to make sure we buy the best one
                Score rank = ranks
                    .OrderByDescending(r => r.Value)
                    .First();

                // Only the top MinDecisionRounds symbols are considered as the group of bests
                var topRanks = ranks
                    .OrderByDescending(r => r.Value)
                    .Take(Math.Min((int)bot.MinDecisionRounds, ranks.Count))
                    .ToList();

                // The highest Value wins; OrderByDescending is stable, so ties keep watch-list
                // order and rank is also the first entry of topRanks, which holds at most
                // MinDecisionRounds scores. Symbol is set even when no buy follows, so an IDLE
                // result can carry the top candidate.
                nextMove.Symbol = rank.Prediction.Symbol;

                // If our first run, just buy.
                if (past == null || past.Count < 1)
                {
                    // First round: buy only when Value exceeds 0.3 and |Change| exceeds 0.5%.
                    // Accuracy 0.6 and change 0.01 give Value 0.3 + 0.1 = 0.4, which passes.
                    if (rank.Value > MIN_PURCHASE_SCORE &&
                        Math.Abs((float)rank.Prediction.Change) > MIN_PURCHASE_CHANGE)
                    {
                        nextMove.PredictedValue = rank.Prediction.Prediction;
                        nextMove.ActualValue = rank.Prediction.Current;
                        nextMove.Action = ACTION_PURCHASE;
                        nextMove.PredictionAccuracy = (decimal)rank.Accuracy;
                        logger.LogDebug($"First-round buy for {rank.Prediction.Symbol} with a warmed score of {rank.Value:F4} and accuracy {rank.Accuracy * 100:F2}%.");
                    }
                    else
                    {
                        logger.LogDebug($"First-round signal for {rank.Prediction.Symbol} remains below the buy threshold: score {rank.Value:F4}, change {rank.Prediction.Change:P2}.");
                    }
                    return nextMove;
                }

                // The symbol of the last history row of any action, such as the symbol just sold
                // or held.
                string lastSymbol = past.Last().Symbol;
                if (lastSymbol != rank.Prediction.Symbol)
                {
                    // A definite change! But are they better than the last one in our group of bests?
                    Score? checkTopSymbol = topRanks.FirstOrDefault(s => s.Prediction.Symbol == lastSymbol);
                    // If the previous symbol is still among the top MinDecisionRounds scores with
                    // Value above 0.3, it is bought instead of the new leader; no change threshold
                    // applies on this path.
                    if (checkTopSymbol != null && checkTopSymbol.Value > MIN_PURCHASE_SCORE)
                    {
                        // Yes, its better!! Use it instead because it performs higher!
                        nextMove.Symbol = checkTopSymbol.Prediction.Symbol;
                        nextMove.PredictedValue = checkTopSymbol.Prediction.Prediction;
                        // ActualValue stays zero on both switch paths, unlike the first-round buy,
                        // which records the current price.
                        nextMove.ActualValue = decimal.Zero;
                        nextMove.Action = ACTION_PURCHASE;
                        nextMove.PredictionAccuracy = (decimal)checkTopSymbol.Accuracy;
                        logger.LogDebug($"Confident buy for {checkTopSymbol.Prediction.Symbol} with score {checkTopSymbol.Value:F4} and past top {bot.MinDecisionRounds} ranking.");
                        return nextMove;
                    }

                    //check if it's up by 3% over the last MinDecisionRounds+ hrs
                    List<SymbolHistory> symbolHistory = await symbolLookup.LookupSymbolHistoryAsync(rank.Prediction.Symbol, dbConnection);
                    // Momentum path: the leader's price must have risen more than 3% over its last
                    // MinDecisionRounds rows, with Value above 0.3 and accuracy above 0.4;
                    // otherwise the round ends IDLE.
                    float pctChange = getPercentChange(symbolHistory.TakeLast((int)bot.MinDecisionRounds).ToList());

                    if (pctChange > .03 && rank.Value > MIN_PURCHASE_SCORE && rank.Accuracy > 0.4f)
                    {
                        nextMove.Symbol = rank.Prediction.Symbol;
                        nextMove.PredictedValue = rank.Prediction.Prediction;
                        nextMove.ActualValue = decimal.Zero;
                        nextMove.Action = ACTION_PURCHASE;
                        nextMove.PredictionAccuracy = (decimal)rank.Accuracy;
                        logger.LogDebug($"Momentum buy for {rank.Prediction.Symbol} with score {rank.Value:F4}, accuracy {rank.Accuracy * 100:F2}% and {pctChange * 100:F2}% uptick.");
                        return nextMove;
                    }
                }
                else
                {
                    // Rebuy if score is still good and prediction shows meaningful change
                    if (rank.Value > MIN_PURCHASE_SCORE && Math.Abs((float)rank.Prediction.Change) > MIN_PURCHASE_CHANGE)
                    {
                        // Same symbol as the last row: re-buy on the first-round thresholds;
                        // PredictedValue and ActualValue stay unset on this path.
                        nextMove.Action = ACTION_PURCHASE;
                        nextMove.PredictionAccuracy = (decimal)rank.Accuracy;
                    }
                    else
                    {
                        logger.LogDebug($"Continuing to watch {rank.Prediction.Symbol} - score {rank.Value:F4} or change {rank.Prediction.Change:P2} below threshold.");
                    }
                }
            }
            else
            {
                logger.LogDebug("No winners detected this round for " + Name + ".");
            }

            return nextMove;
        }


        /// <summary>
        /// Fractional change from the first to the last lastPrice; fewer than two rows give 0. 100
        /// to 103 gives 0.03, and a first price of zero gives infinity or NaN.
        /// </summary>
        protected float getPercentChange(List<SymbolHistory> pastPerf)
        {
            if (pastPerf != null && pastPerf.Count() > 1)
            {
                float first = (float)pastPerf.First().lastPrice;
                return ((float)pastPerf.Last().lastPrice - first) / first;
            }
            else
            {
                return 0.0f;
            }
        }

        /// <summary>
        /// returns true if the given symbol was sold (selling entry in past) at a round
        /// within the re-entry cooldown window before currentRound, so the bot doesn't
        /// immediately buy back what it just sold.
        /// </summary>
        private bool IsInReentryCooldown(List<TradeBotHistory>? past, string symbol, long currentRound)
        {
            // Empty history means no cooldown. The window is MinDecisionRounds/2 rounded down but
            // at least 1: 5 gives 2, 1 gives 1.
            if (past == null || past.Count == 0)
                return false;

            // Window scales with MinDecisionRounds so a slow evaluator waits longer before
            // reconsidering a freshly-sold symbol.
            long cooldownWindow = Math.Max(1, (int)bot.MinDecisionRounds / 2);

            // Most recent sell (sells are action 3) for this symbol.
            var lastSell = past
                .Where(history => history.Action == ACTION_SELL && history.Symbol == symbol)
                .OrderByDescending(history => history.Round)
                .FirstOrDefault();

            if (lastSell == null)
                return false;

            // Both ends are inclusive, and a sell in the same round or a later one does not count.
            // With window 2 and a sell in round 8, rounds 9 and 10 are blocked and round 11 is
            // allowed.
            long roundsSinceSell = currentRound - lastSell.Round;
            return roundsSinceSell >= 1 && roundsSinceSell <= cooldownWindow;
        }

        /// <summary>
        /// computes a penalty factor [0..1] for symbols with many past stagnation exits.
        /// The penalty decays over time, so symbols are not permanently
        /// blacklisted — they are only deprioritized until the stagnation penalty decays.
        /// </summary>
        protected float GetStagnationPenalty(List<TradeBotHistory>? past, string symbol, long currentRound)
        {
            // No history means no penalty, a factor of 1.
            if (past == null || past.Count < 1)
                return 1.0f;

            // TakeLast after the filter keeps up to 8×MinDecisionRounds matching sells, counted in
            // sells rather than rounds.
            int lookback = (int)bot.MinDecisionRounds * 8;
            var recentStagnationSells = past
                .Where(h => h.Action == ACTION_SELL && h.SellReason == (long)TradeBotHistory.eSellReason.Stagnation && h.Symbol == symbol)
                .TakeLast(lookback)
                .ToList();

            if (recentStagnationSells.Count == 0)
                return 1.0f;

            // Each sell's contribution decays exponentially with a time constant of
            // MinDecisionRounds rounds.
            float decayPerRound = 1.0f / bot.MinDecisionRounds;
            // Each sell adds 1.2 × exp(-age / MinDecisionRounds). With MinDecisionRounds 10, one
            // sell 5 rounds ago adds ≈ 0.73 and gives a factor e^-0.73 ≈ 0.48; a sell in the
            // current round gives e^-1.2 ≈ 0.30.
            float maxPenaltyPerSell = 1.2f;
            float totalPenalty = 0f;

            foreach (var sell in recentStagnationSells)
            {
                long roundsSinceSell = currentRound - sell.Round;
                // Sells recorded after currentRound are treated as age zero, i.e. full weight.
                if (roundsSinceSell < 0)
                    roundsSinceSell = 0;
                float contribution = maxPenaltyPerSell * (float)Math.Exp(-decayPerRound * roundsSinceSell);
                totalPenalty += contribution;
            }

            // Convert exponential total back into a multiplier. Guard against total explosion.
            float multiplier = (float)Math.Exp(-totalPenalty);
            // The 0.01 floor keeps the factor positive, so many recent stagnation sells cannot
            // zero out a symbol's score.
            return Math.Max(multiplier, 0.01f);
        }

        /// <summary>
        /// Float snapshot of a symbol's current price, predicted price and weight; Symbol defaults
        /// to an empty string.
        /// </summary>
        protected class Rank
        {
            public string Symbol { get; set; } = string.Empty;

            public float Current { get; set; }

            public float Weight { get; set; }

            public float Prediction { get; set; }
        }


        /// <summary>
        /// Numbering differs from the ACTION_ constants written to TradeBotHistory.Action: here 2
        /// is sell and 3 is hodl, while there 2 is HODL and 3 is SELL.
        /// </summary>
        public enum eNextMoveType
        {
            eIdle = 0,
            ePurchase = 1,
            eSell = 2,
            eHodl = 3,
        }

        /// <summary>
        /// Mutable ranking entry: Value starts from CalculateRankingValue and is then scaled in
        /// place by the volume and trend bias, while Accuracy stays as scored.
        /// </summary>
        public class Score
        {
            /// <summary>
            /// Compared against MIN_PURCHASE_SCORE (0.3) at each buy gate.
            /// </summary>
            public float Value { get; set; }

            public float Accuracy { get; set; }

            /// <summary>
            /// The newest stored prediction for the symbol; its Symbol, Prediction and Change drive
            /// the buy paths.
            /// </summary>
            public BotTickerPrediction Prediction { get; set; }
        }

        /// <summary>
        /// Extended prediction that preserves per-indicator breakdown for the layman report.
        /// </summary>
        public class ExtendedPrediction
        {
            /// <summary>
            /// Weighted-average consensus prediction (legacy single-prediction shape).
            /// </summary>
            public BotTickerPrediction? Combined { get; set; }

            /// <summary>
            /// One BotTickerPrediction per contributing indicator. Same length as Indicators.
            /// </summary>
            public List<BotTickerPrediction> PerIndicator { get; set; }

            /// <summary>
            /// Indicators that actually produced predictions this round.
            /// </summary>
            public List<TradeBotIndicator> Indicators { get; set; }
        }

        /// <summary>
        /// Symbol performance lookup
        /// </summary>
        public delegate List<SymbolHistory> HistoryLookup(string symbol);

        /// <summary>
        /// Runs the bot's indicators for every watched symbol and returns one combined
        /// prediction per symbol.
        /// </summary>
        public async Task<List<BotTickerPrediction>> PerformPredictions(MLContext ml, Accelerator accel, List<WatchedSymbol> watchList, List<TradeBotIndicator> indicators, long iteration, ISymbolHistory symbolLookup, string dbConnection, Func<bool> seekToStop, Microsoft.Extensions.Logging.ILogger diagLogger, Action<string, int, int>? symbolProgress = null)
        {
            // Handles the watch list in order, one symbol at a time: fetch history, upload nine
            // column buffers, predict, stamp BotId. Symbols with no history, no prediction or an
            // exception are skipped, so the result can be shorter than the watch list.
            diagLogger.LogDebug($"Making predictions for " + Name + "...");
            // The cached service is shared across symbols and calls; this also refreshes its
            // retrain interval.
            CalculusService calculusService = EnsureCalculusService();

            List<BotTickerPrediction> predictions = new List<BotTickerPrediction>();
            int completedSymbols = 0;
            foreach (WatchedSymbol ticker in watchList)
            {
                try
                {
                    List<SymbolHistory> symbolPerformance = await symbolLookup.LookupSymbolHistoryAsync(ticker.Symbol, dbConnection);
                    // continue still runs the finally block, so progress is reported, but it skips
                    // the stop check at the bottom of the loop.
                    if (symbolPerformance == null || symbolPerformance.Count == 0)
                    {
                        continue;
                    }

                    // Run for this ticker...                
                    using MemoryBuffer1D<float, Stride1D.Dense> prices = accel.Allocate1D(symbolPerformance.Select(s => (float)s.lastPrice).ToArray());
                    using MemoryBuffer1D<float, Stride1D.Dense> highPrices = accel.Allocate1D(symbolPerformance.Select(s => (float)s.highPrice).ToArray());
                    using MemoryBuffer1D<float, Stride1D.Dense> lowPrices = accel.Allocate1D(symbolPerformance.Select(s => (float)s.lowPrice).ToArray());
                    using MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes = accel.Allocate1D(symbolPerformance.Select(s => (float)s.quoteVolume).ToArray());
                    using MemoryBuffer1D<long, Stride1D.Dense> openTimes = accel.Allocate1D(symbolPerformance.Select(s => s.openTime).ToArray());
                    using MemoryBuffer1D<long, Stride1D.Dense> closeTimes = accel.Allocate1D(symbolPerformance.Select(s => s.closeTime).ToArray());
                    using MemoryBuffer1D<float, Stride1D.Dense> volume = accel.Allocate1D(symbolPerformance.Select(s => (float)s.volume).ToArray());
                    using MemoryBuffer1D<float, Stride1D.Dense> openPrices = accel.Allocate1D(symbolPerformance.Select(s => (float)s.openPrice).ToArray());
                    using MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices = accel.Allocate1D(symbolPerformance.Select(s => (float)s.highPrice - (float)s.lowPrice).ToArray());
                    // The using declarations release all nine device buffers when the try block
                    // ends, after the prediction is computed; the last column is high minus low
                    // per row.
                    var ticketPrediction = GetPrediction(ml, accel, ticker.Symbol, indicators, iteration, calculusService, symbolPerformance, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices);
                    // Null means GetPredictionExtended found nothing usable: no indicators, an
                    // invalid config, or every indicator failed.
                    if (ticketPrediction == null)
                    {
                        if (diagLogger.IsEnabled(LogLevel.Warning))
                        {
                            diagLogger.LogWarning($"{Name} could not produce a prediction for {ticker.Symbol} this round — all indicators skipped.");
                        }
                        continue;
                    }

                    if (diagLogger.IsEnabled(LogLevel.Debug))
                    {
                        diagLogger.LogDebug($"{Name} predicts {ticketPrediction.Symbol} will change by: {(float)ticketPrediction.Change * 100:F8}% to {ticketPrediction.Prediction:F12} from {(float)symbolPerformance.Last().lastPrice:F10}");
                    }
                    //
                    // Ensure we can link the prediction to the bot
                    //
                    ticketPrediction.BotId = bot.Id;

                    predictions.Add(ticketPrediction);
                }
                catch (Exception ex)
                {
                    // Failures are logged per symbol and the loop goes on; the finally block still
                    // reports progress.
                    diagLogger.LogWarning($"{Name} prediction failed for {ticker.Symbol} @ iter {iteration}: {ex.Message}");
                }
                finally
                {
                    // Counted in finally so skipped and failed symbols still advance progress; the
                    // total is the full watch-list length.
                    completedSymbols++;
                    ReportSymbolProgress(symbolProgress, ticker.Symbol, completedSymbols, watchList.Count, diagLogger);
                }                

                // Stop is polled after each symbol and the predictions gathered so far are
                // returned; symbols left via continue skip this check.
                if (seekToStop())
                {
                    diagLogger.LogInformation(">>> Aborting predictions");
                    return predictions;
                }
            }

            return predictions;
        }

        /// <summary>
        /// A null callback is a no-op; callback errors are logged at debug level and swallowed so a
        /// faulty progress handler cannot abort the prediction loop.
        /// </summary>
        private static void ReportSymbolProgress(Action<string, int, int>? symbolProgress, string symbol, int completed, int total, ILogger diagLogger)
        {
            if (symbolProgress == null)
            {
                return;
            }

            try
            {
                // Arguments are the symbol just handled, the number of symbols finished so far and
                // the watch-list size.
                symbolProgress(symbol, completed, total);
            }
            catch (Exception ex)
            {
                diagLogger.LogDebug("Symbol progress callback ignored an error: " + ex.Message);
            }
        }

        /// <summary>
        /// Like PerformPredictions but returns per-indicator breakdowns suitable for the
        /// layman report's StepSignals payload.
        /// </summary>
        public async Task<List<ExtendedPrediction>> PerformPredictionsExtended(MLContext ml, Accelerator accel, List<WatchedSymbol> watchList, List<TradeBotIndicator> indicators, long iteration, ISymbolHistory symbolLookup, string dbConnection, Func<bool> seekToStop, Microsoft.Extensions.Logging.ILogger diagLogger)
        {
            // Same flow as PerformPredictions but keeps the per-indicator lists and reports no
            // progress; a result with a null Combined counts as no prediction.
            diagLogger.LogDebug($"Making extended predictions for " + Name + "...");
            CalculusService calculusService = EnsureCalculusService();

            List<ExtendedPrediction> extendedPredictions = new List<ExtendedPrediction>();
            foreach (WatchedSymbol ticker in watchList)
            {
                try
                {
                    List<SymbolHistory> symbolPerformance = await symbolLookup.LookupSymbolHistoryAsync(ticker.Symbol, dbConnection);
                    if (symbolPerformance == null || symbolPerformance.Count == 0)
                    {
                        // continue here also skips the stop check at the bottom of the loop.
                        continue;
                    }

                    using MemoryBuffer1D<float, Stride1D.Dense> prices = accel.Allocate1D(symbolPerformance.Select(s => (float)s.lastPrice).ToArray());
                    using MemoryBuffer1D<float, Stride1D.Dense> highPrices = accel.Allocate1D(symbolPerformance.Select(s => (float)s.highPrice).ToArray());
                    using MemoryBuffer1D<float, Stride1D.Dense> lowPrices = accel.Allocate1D(symbolPerformance.Select(s => (float)s.lowPrice).ToArray());
                    using MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes = accel.Allocate1D(symbolPerformance.Select(s => (float)s.quoteVolume).ToArray());
                    using MemoryBuffer1D<long, Stride1D.Dense> openTimes = accel.Allocate1D(symbolPerformance.Select(s => s.openTime).ToArray());
                    using MemoryBuffer1D<long, Stride1D.Dense> closeTimes = accel.Allocate1D(symbolPerformance.Select(s => s.closeTime).ToArray());
                    using MemoryBuffer1D<float, Stride1D.Dense> volume = accel.Allocate1D(symbolPerformance.Select(s => (float)s.volume).ToArray());
                    using MemoryBuffer1D<float, Stride1D.Dense> openPrices = accel.Allocate1D(symbolPerformance.Select(s => (float)s.openPrice).ToArray());
                    using MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices = accel.Allocate1D(symbolPerformance.Select(s => (float)s.highPrice - (float)s.lowPrice).ToArray());

                    ExtendedPrediction? extended = GetPredictionExtended(ml, accel, ticker.Symbol, indicators, iteration, calculusService, symbolPerformance, prices, highPrices, lowPrices, quoteVolumes, openTimes, closeTimes, volume, openPrices, highLowDiffPrices);
                    if (extended == null || extended.Combined == null)
                    {
                        diagLogger.LogWarning($"{Name} could not produce an extended prediction for {ticker.Symbol} this round — all indicators skipped.");
                        continue;
                    }

                    if (diagLogger.IsEnabled(LogLevel.Debug))
                    {
                        diagLogger.LogDebug($"{Name} predicts {extended.Combined.Symbol} will change by: {(float)extended.Combined.Change * 100:F8}% to {extended.Combined.Prediction:F12} from {(float)symbolPerformance.Last().lastPrice:F10}");
                    }
                    // Only Combined is stamped with BotId here; the PerIndicator entries are not.
                    extended.Combined.BotId = bot.Id;

                    extendedPredictions.Add(extended);
                }
                catch (Exception ex)
                {
                    diagLogger.LogWarning($"{Name} extended prediction failed for {ticker.Symbol} @ iter {iteration}: {ex.Message}");
                }

                if (seekToStop())
                {
                    diagLogger.LogInformation(">>> Aborting predictions");
                    return extendedPredictions;
                }
            }

            return extendedPredictions;
        }


        /// <summary>
        /// Confidence uses the same vote formula as the consensus in CombinePredictions, in [-1,1]
        /// and zero for an empty list. PerIndicator and Indicators are paired by index, which
        /// relies on the aligned lists from GetPredictionExtended; Combined must be non-null.
        /// </summary>
        public static ViewModels.StepSignalViewModel ToStepSignal(ExtendedPrediction ext)
        {
            float confidence = ext.PerIndicator.Count > 0
                ? (float)(ext.PerIndicator.Count(p => p.Signal == 1) - ext.PerIndicator.Count(p => p.Signal == 2)) / ext.PerIndicator.Count
                : 0f;
            // Each indicator entry shows its own signal and change next to the weight
            // IndicatorFactor/1000 that CombinePredictions applied.
            return new ViewModels.StepSignalViewModel
            {
                combinedSignal = (int)ext.Combined!.Signal,
                combinedChange = (float)ext.Combined!.Change,
                confidence = confidence,
                indicators = ext.PerIndicator.Select((p, i) => new ViewModels.IndicatorSignalViewModel
                {
                    indicatorId = (int)ext.Indicators[i].IndicatorId,
                    signal = (int)p.Signal,
                    change = (float)p.Change,
                    weight = Convert.ToSingle(ext.Indicators[i].IndicatorFactor) / 1000f
                }).ToList()
            };
        }

        /// <summary>
        /// Half of accuracy plus half of the change scaled by 20 and clamped to [0,1], with
        /// negative changes counting as 0. A change of 5% or more earns the full 0.5. Accuracy 0.7
        /// and change 0.02 give 0.35 + 0.2 = 0.55.
        /// </summary>
        internal static float CalculateRankingValue(float accuracy, float predictedChange)
        {
            float normalizedChange = Math.Clamp(predictedChange * 20f, -1f, 1f);
            return accuracy * 0.5f + Math.Max(0f, normalizedChange) * 0.5f;
        }
    }
}
