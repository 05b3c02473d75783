// Kept out of the build (see the README): nothing calls GetAlgorythmAnalysis, and it needs types
// from namespaces that exist nowhere (MelriVel.Server, MelriVel.Core, MelriVel.Utils).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MelriVel.Data;
using MelriVel.Data.Interfaces;
using MelriVel.Services;
using MelriVel.ViewModels;
using Microsoft.ML;
using Microsoft.ML.Data;
using SocketIOClient;
using Newtonsoft.Json;


using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using MelriVel.Bots;
using Microsoft.ML.TimeSeries;
using MelriVel.Utils;
using System.Runtime;
using MelriVel.Services.Backtest;

namespace MelriVel
{
    public partial class Analyzer
    {
        /// <summary>
        /// GetAlgorythmAnalysis takes its candles from the performance argument. An empty list
        /// throws at once. Otherwise the work runs on the thread pool through Task.Run, and the
        /// caller awaits the view model built at its end.
        /// </summary>
        public async Task<AlgorythmAnalysisResultViewModel> GetAlgorythmAnalysis(RequestAlgorythmAnalysisViewModel req, List<SymbolHistory> performance)
        {
            if (performance.Count > 0)
            {
                // nWindowSize is multiplied by the asset's ticksPerCandle to size each GetOHLCvv2
                // request inside the loop. With 4 ticks per candle, step 25 asks for 25 + 4 × 32 =
                // 153.
                int nWindowSize = 32;
                return await Task.Run(async () =>
                {
                    MLContext context;

                    MelriVel.Server.Request req = new MelriVel.Server.Request()
                    {
                        Asset = new MelriVel.Core.Asset(tradeInventory: false),
                        BatchPredictions = true,
                        BatchEnd = true,
                        MessageId = -1
                    };

                    var recentHistory = await GetSymbolHistory(req.MessageId, req.Asset.Ticker, req.Asset.Exchange, -1, req.MarketIsOpened);

                    // Each of the five series has 40 slots. The loop writes only slots 20 to 39,
                    // so slots 0 to 19 stay zero in every array handed to Evaluation.mape below.
                    float[] actualForecastValues = new float[40];
                    float[] estimatedForecastValues = new float[40];
                    float[] singularSpectrumForecast = new float[40];

                    var actualForecastValuesV2 = new float[40];
                    var estimatedForecastValuesV2 = new float[40];

                    List<ForecastValue> forecasts = new List<ForecastValue>();

                    context = new MLContext();

                    // i runs from 20 to 39 and reads performance row i + 20, so rows 40 to 59.
                    // With 50 candles, i = 30 would read row 50, and the check below stops the
                    // loop after slots 20 to 29 are filled.
                    var offset = 20;
                    for (long i = offset; i < offset + 20; ++i)
                    {
                        if ((i + offset) >= performance.Count)
                            break;

                        var step = Convert.ToDouble(performance[(int)i + offset].closingPriceDiff);
                        // A NaN price difference is stored as 0 in the singular spectrum series.
                        var singularPred = float.IsNaN((float)step) ? 0.0F : (float)step;
                        singularSpectrumForecast[i] = singularPred;

                        {
                            var prediction = MelriVelPredictionEngineCollection.PredictOHLCv2(tickerId: 0, modelVersion: "LATEST");
                            var actualValues = await GetOHLCvv2((int)(i + req.Asset.ticksPerCandle * nWindowSize), req.Asset.Ticker, req.Asset.Exchange);
                            // With no prediction, continue skips the rest of this step. The step's
                            // actual, estimated and V2 slots keep their zero and no ForecastValue
                            // is added.
                            if (prediction == null)
                                continue;

                            estimatedForecastValuesV2[i] = (float)prediction.ClosePrice;
                            actualForecastValuesV2[i] = (float)actualValues.Last().ClosePrice;
                        }

                        var actual = 0.0F;
                        var estimated = 0.0F;
                        if (i != 0)
                        {
                            var rowNum = (int)i + offset;

                            datasetRow row1 = new datasetRow(f: performance, n: rowNum);
                            actual = (float)row1.futureLabels[0];

                            // The estimate is the recentHistory entry that FindForecast matches to
                            // this row's event time, given the asset's minimum quantity.
                            ForecastEngineRow row2 = FindForecast(recentHistory, row1.eventTime, req.Asset.minimumQty);
                            estimated = (float)row2.ClosingPrice;
                            forecasts.Add(new ForecastValue(row2.Ticker, req.Asset.Product, row1.closingPriceDiff, row2.ClosingPrice, row1.eventTime));
                        }

                        actualForecastValues[i] = actual;
                        estimatedForecastValues[i] = estimated;
                    }

                    // Each score is 1 minus Evaluation.mape of two series, rounded to three
                    // places. The V2 and singular spectrum scores are both measured against
                    // actualForecastValuesV2.
                    double averageError = Math.Round(1 - Evaluation.mape(actualForecastValues, estimatedForecastValues), 3);

                    double averageErrorV2 = Math.Round(1 - Evaluation.mape(actualForecastValuesV2, estimatedForecastValuesV2), 3);

                    double averageSSAErrorV2 = Math.Round(1 - Evaluation.mape(actualForecastValuesV2, singularSpectrumForecast), 3);

                    string actions = string.Empty;

                    return new AlgorythmAnalysisResultViewModel()
                    {
                        averageError = averageError,
                        forecasts = forecasts,

                        averageErrorConvAE = averageErrorV2,
                        averageSSAMethodError = averageSSAErrorV2,
                        actions = actions
                    };
                });
            }
            else
            {
                throw new System.Exception("Error");
            }
        }
    }
}
