/*
 * Runs one indicator analysis over a symbol's candle history on an ILGPU accelerator.
 * PerformLiveAnalysis sets up the ML context and a GPU context, and picks the device that matches
 * the preferred processor setting. It uploads each candle column into its own device buffer and
 * passes them, with the resolved indicator type, to PerformAlgorythmAnalysis. The buffers,
 * accelerator and context are released as their scopes end, whether that call returns or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelriVel.Data;
using MelriVel.Services;
using MelriVel.ViewModels;
using ILGPU;
using ILGPU.Runtime;
using Microsoft.Extensions.Logging;
using Microsoft.ML;
using static MelriVel.Data.TradebotConfiguration;

namespace MelriVel
{
	public partial class Analyzer
	{
        /// <summary>
        /// The result comes straight from PerformAlgorythmAnalysis; each element of performance
        /// becomes one position in every buffer, so all buffers share its length and order.
        /// </summary>
        private async Task<AlgorythmAnalysisResultViewModel> PerformLiveAnalysis(AlgorythmAnalysisRequest req, List<SymbolHistory> performance, int nWindowSize)
        {
            // The ML context is created once and then reused by later calls on this instance; the
            // fixed seed keeps its results repeatable.
            if (this.mlContext == null) this.mlContext = new MLContext(ML_SEED);
            using (Context context = Context.Create(builder => builder.Default().EnableAlgorithms()))
            {
                // Both the ILGPU cache and this analyzer's own caches are emptied before each run.
                context.ClearCache(ClearCacheMode.Everything);
                this.ClearCaches();
                this.logger.LogDebug($"Grabbing GPU for Algorythm Analysis: {this.Settings.PreferredMathProcessor}...");
                // First throws InvalidOperationException when no device of the preferred type
                // exists, so the analysis fails before any buffer is allocated.
                using (var accelerator = context.Devices.Where(p => p.AcceleratorType == this.Settings.PreferredMathProcessor).First().CreateAccelerator(context))
                {
                    try
                    {
                        // An algorythmId that matches no indicator type also throws here, and the
                        // catch below logs and rethrows it.
                        var indicatorType = TradeBotIndicatorType.GetTypes().Where(j => j.IndicatorId == req.algorythmId).First();
                        this.logger.LogDebug($"Performing algorythm analysis for {indicatorType.IndicatorName}...");
                        // Each call gets a fresh CalculusService, so its settings are not shared
                        // between analyses.
                        CalculusService calcs = new CalculusService();
                        calcs.StackingRetrainEvery = 8;
                        using MemoryBuffer1D<float, Stride1D.Dense> values = accelerator.Allocate1D<float>(performance.Select(s => (float)s.lastPrice).ToArray()); // The signal sequence to process
                        using MemoryBuffer1D<float, Stride1D.Dense> highprices = accelerator.Allocate1D<float>(performance.Select(s => (float)s.highPrice).ToArray()); // The signal sequence to process
                        using MemoryBuffer1D<float, Stride1D.Dense> lowprices = accelerator.Allocate1D<float>(performance.Select(s => (float)s.lowPrice).ToArray()); // The signal sequence to process
                        using MemoryBuffer1D<float, Stride1D.Dense>? quotevolumes = accelerator.Allocate1D<float>(performance.Select(s => (float)s.quoteVolume).ToArray()); // The signal sequence to process
                        using MemoryBuffer1D<long, Stride1D.Dense>? opentimes = accelerator.Allocate1D<long>(performance.Select(s => s.openTime).ToArray()); // The signal sequence to process
                        using MemoryBuffer1D<long, Stride1D.Dense>? closetimes = accelerator.Allocate1D<long>(performance.Select(s => s.closeTime).ToArray()); // The signal sequence to process
                        using MemoryBuffer1D<float, Stride1D.Dense>? candlevolumes = accelerator.Allocate1D<float>(performance.Select(s => (float)s.volume).ToArray()); // The signal sequence to process
                        using MemoryBuffer1D<float, Stride1D.Dense>? candleopens = accelerator.Allocate1D<float>(performance.Select(s => (float)s.openPrice).ToArray()); // The signal sequence to process
                        using MemoryBuffer1D<float, Stride1D.Dense>? candlebodies = accelerator.Allocate1D<float>(performance.Select(s => (float)s.highPrice - (float)s.lowPrice).ToArray()); // The signal sequence to process
                        AlgorythmAnalysisResultViewModel result = null;
                        // Every column is cast to float on upload, except the times, which stay
                        // long; candle bodies hold the high minus low range, e.g. high 105 and low
                        // 98 give 7.
                        result = this.PerformAlgorythmAnalysis(this.mlContext, accelerator, req.symbolCode, indicatorType, calcs, performance, nWindowSize, values, 
                            highprices, lowprices, quotevolumes, opentimes, closetimes, candlevolumes, candleopens, candlebodies);
                        if(this.logger.IsEnabled(LogLevel.Debug)) this.logger.LogDebug($"{indicatorType.IndicatorName} analysis is completed for {req.symbolCode}.");

                        return result;
                    }
                    catch(Exception ex)
                    {
                        // The exception is logged and rethrown unchanged so callers still see it,
                        // while the using scopes still dispose the buffers, accelerator and
                        // context.
                        this.logger.LogError(ex, $">>> Error: {ex.Message}");
                        throw;
                    }
                }
            }
        }
    }
}
