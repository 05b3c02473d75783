using System;
using System.Collections.Generic;
using System.Linq;
using MelriVel.Data;
using ILGPU;
using ILGPU.Runtime;
using Microsoft.ML;
using static System.Math;


namespace MelriVel.Services
{
    /// <summary>
    /// Provides advanced computational and time series analysis methods, including GPU-accelerated regression and 
    /// parallel mathematical operations, for use in financial and numerical applications.
    /// </summary>
    /// <remarks>CalculusService offers high-performance methods for calculating forecasts, evaluating trading 
    /// signals, and performing parallel computations on GPU hardware using the ILGPU library. It includes support for 
    /// polynomial regression, momentum quantization, and evaluation of prediction models for financial time series, 
    /// leveraging accelerated computing for large datasets. Thread safety is not guaranteed unless otherwise specified 
    /// by the implementation. This class is suitable for applications requiring both advanced numerical analysis and 
    /// efficient parallel processing.</remarks>
    public partial class CalculusService
    {
        /// <summary>
        /// Scores each point from 0 to 1 by how often the high, low and open prices rose, and how
        /// often the price made a new window high (with rising volume), over the window that ends
        /// at that point. Each thread handles stripeSize consecutive points.
        /// </summary>
        protected static void gpuPara_Elevator(
            Index1D index,
            ArrayView1D<float, Stride1D.Dense> prices,
            ArrayView1D<long, Stride1D.Dense> openTimes,
            ArrayView1D<float, Stride1D.Dense> volume,
            ArrayView1D<float, Stride1D.Dense> openPrices,
            ArrayView1D<float, Stride1D.Dense> highPrices,
            ArrayView1D<float, Stride1D.Dense> lowPrices,
            int windowSize,
            int stripeSize,
            ArrayView1D<float, Stride1D.Dense> elevatorIndices)
        {
            int n = index.X * stripeSize;
            int stop = n + stripeSize;
            int idx = n;
            while (idx < stop && idx < elevatorIndices.IntExtent.X)
            {
                // Window range
                int minus = idx - windowSize;
                if (minus < 0)
                    minus = 0;

                int plus = idx;

                // State starts at the first window point, so that point is compared with itself
                // and adds nothing but still counts towards the maximum.
                float minPrice = prices[(Index1D)minus];
                float openPrice = openPrices[(Index1D)minus];
                float highPrice = highPrices[(Index1D)minus];
                float lowPrice = lowPrices[(Index1D)minus];
                float vol = volume[(Index1D)minus];

                int pointsEvolved = 0;
                int maxPointsEvolved = 0;

                // Window scan
                for (int j = minus; j <= plus && j < prices.Extent.X; j++)
                {
                    float price = prices[(Index1D)j];
                    float openPrice_ = openPrices[(Index1D)j];
                    float highPrice_ = highPrices[(Index1D)j];
                    float lowPrice_ = lowPrices[(Index1D)j];
                    float vol_ = volume[(Index1D)j];

                    // Count rising high, low and open prices against the previous point
                    if (highPrice_ > highPrice)
                    {
                        pointsEvolved++;
                    }
                    highPrice = highPrice_;
                    if (lowPrice_ > lowPrice)
                    {
                        pointsEvolved++;
                    }
                    lowPrice = lowPrice_;
                    if (openPrice_ > openPrice)
                    {
                        pointsEvolved++;
                    }
                    openPrice = openPrice_;
                    // Count new price highs and volume increases at them
                    if (price > minPrice)
                    {
                        pointsEvolved += 2;
                        minPrice = price;
                        if (vol_ > vol)
                        {
                            pointsEvolved += 2;
                        }
                    }

                    vol = vol_;
                    // Each point can earn at most 3 + 2 + 2 = 7, so the score stays within 0 to 1.
                    // Example: 14 points earned over 3 points scanned gives 14 / 21 ≈ 0.67.
                    maxPointsEvolved += 7;
                }

                // Normalize
                if (maxPointsEvolved == 0)
                {
                    elevatorIndices[(Index1D)idx] = 0f;
                }
                else
                {
                    elevatorIndices[(Index1D)idx] = (float)pointsEvolved / (float)maxPointsEvolved;
                }

                idx++;
            }
        }

        public BotTickerPrediction GetPolynomialForecast(
            MLContext ml,
            Accelerator accel,
            string symbol,
            int minDecisionRounds,
            MemoryBuffer1D<float, Stride1D.Dense> prices,
            MemoryBuffer1D<float, Stride1D.Dense> highPrices,
            MemoryBuffer1D<float, Stride1D.Dense> lowPrices,
            MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes,
            MemoryBuffer1D<long, Stride1D.Dense> openTimes,
            MemoryBuffer1D<long, Stride1D.Dense> closeTimes,
            MemoryBuffer1D<float, Stride1D.Dense> volume,
            MemoryBuffer1D<float, Stride1D.Dense> openPrices,
            MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            BotTickerPredictionSignal prediction = BotTickerPredictionSignal.Neutral;

            // Translate to linear time and forecast
            var predictions = Calc_PolynomialForecast(accel, prices, Max(minDecisionRounds, IndicatorWarmupRequirements.POLYNOMIAL_MIN_LOOKBACK));

            float currentPrice = prices.GetAsArray1D().Last();
            // A forecast equal to the current price yields Sell; Neutral is only the initial value
            // and is never returned.
            if (predictions > currentPrice)
            {
                prediction = BotTickerPredictionSignal.Buy;
            }
            else
            {
                prediction = BotTickerPredictionSignal.Sell;
            }

            long[] openTime = openTimes.GetAsArray1D();
            // The predicted candle's open time is extrapolated by one interval from the last two
            // open times; with a single open time the interval is zero and the last time is
            // reused.
            var last2 = openTime.TakeLast(2);
            var tickDelta = last2.Last() - last2.First();

            return new BotTickerPrediction()
            {
                Prediction = (decimal)predictions,
                Symbol = symbol,
                OpenTimeTicks = openTime.Last() + tickDelta,
                Current = (decimal)prices.GetAsArray1D().Last(),
                Id = 0,
                Signal = (int)prediction
            };
        }
        public BotTickerPrediction GetPolynomialForecastVolume(
            MLContext ml,
            Accelerator accel,
            string symbol,
            int minDecisionRounds,
            MemoryBuffer1D<float, Stride1D.Dense> prices,
            MemoryBuffer1D<float, Stride1D.Dense> highPrices,
            MemoryBuffer1D<float, Stride1D.Dense> lowPrices,
            MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes,
            MemoryBuffer1D<long, Stride1D.Dense> openTimes,
            MemoryBuffer1D<long, Stride1D.Dense> closeTimes,
            MemoryBuffer1D<float, Stride1D.Dense> volume,
            MemoryBuffer1D<float, Stride1D.Dense> openPrices,
            MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            BotTickerPredictionSignal prediction = BotTickerPredictionSignal.Neutral;

            // Translate to linear time and forecast
            var predictions = Calc_PolynomialForecast(accel, volume, Max(minDecisionRounds, IndicatorWarmupRequirements.POLYNOMIAL_MIN_LOOKBACK));

            float currentVol = volume.GetAsArray1D().Last();
            if (predictions > currentVol)
            {
                prediction = BotTickerPredictionSignal.Buy;
            }
            else
            {
                prediction = BotTickerPredictionSignal.Sell;
            }

            long[] openTime = openTimes.GetAsArray1D();
            var last2 = openTime.TakeLast(2);
            var tickDelta = last2.Last() - last2.First();
            return new BotTickerPrediction()
            {
                Prediction = (decimal)predictions,
                Symbol = symbol,
                OpenTimeTicks = openTime.Last() + tickDelta,
                Current = (decimal)volume.GetAsArray1D().Last(),
                Id = 0,
                Signal = (int)prediction
            };
        }

        /// <summary>
        /// Accelerated WLS using ILGPU with geometrically decaying weights
        /// </summary>
        public float Calc_PolynomialForecast(
            Accelerator accel,
            MemoryBuffer1D<float, Stride1D.Dense> prices,
            int lookbackPeriod = 150)
        {
            // The window never exceeds the available data, so the weights array always matches the
            // fitted span at the newest end.
            if (lookbackPeriod > prices.Length)
            {
                lookbackPeriod = (int)prices.Length;
            }

            float[] hostWeights = new float[lookbackPeriod];

            // The newest point has weight 1 and each step back is multiplied by 0.98, so a point
            // 50 steps back weighs about 0.36 and one 150 back about 0.05.
            hostWeights[lookbackPeriod - 1] = 1.0f;
            for (int i = lookbackPeriod - 2; i >= 0; i--)
            {
                hostWeights[i] = hostWeights[i + 1] * 0.98f;
            }

            using var weights = accel.Allocate1D<float>(lookbackPeriod);
            weights.CopyFromCPU(hostWeights);

            // --- Step 3: allocate output buffer ---
            using var output = accel.Allocate1D<float>(prices.Length);

            // --- Step 4: load kernel and run for every window end ---
            htWeightedLinearKernal ??=
                accel.LoadAutoGroupedStreamKernel<
                    Index1D, int, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>,
                    ArrayView1D<float, Stride1D.Dense>>(gpu_CalcWeightedLinearRegression);

            // Band size is rounded up so threads times band size always covers every element.
            // Example: 1000 prices and 256 threads give bands of 4, covering 1024 positions; the
            // last bands are clamped or empty.
            int numThreads = Math.Min(accel.MaxNumThreads, prices.IntExtent.X);
            int bandSize = (prices.IntExtent.X / numThreads) + 1;

            htWeightedLinearKernal(numThreads, bandSize, lookbackPeriod, weights.View, prices.View, output.View);

            // The output must be complete before it is copied back to the CPU.
            accel.DefaultStream.Synchronize();

            // Only the forecast following the newest price is returned; the forecasts for earlier
            // window ends are discarded.
            return output.GetAsArray1D().Last();
        }


        /// <summary>
        /// One-step-ahead forecast for every window end: each output element is the weighted
        /// least-squares line through the up to windowSize inputs ending at that element, evaluated
        /// one step past the window. Threads own disjoint bands of bandSize consecutive window
        /// ends, so no two threads write the same output element.
        /// </summary>
        protected static void gpu_CalcWeightedLinearRegression(Index1D index,
            int bandSize,
            int windowSize,
            ArrayView1D<float, Stride1D.Dense> weights,
            ArrayView1D<float, Stride1D.Dense> input,
            ArrayView1D<float, Stride1D.Dense> output)
        {
            int bandStart = index.X * bandSize;
            int endInclusive = bandStart + bandSize;
            if (endInclusive > input.IntExtent.X)
                endInclusive = input.IntExtent.X;
            // The last band is clamped to the input length above, so threads whose band starts
            // past the end do nothing.
            for (int windowEnd = bandStart; windowEnd < endInclusive; windowEnd++)
            {
                int windowStart = windowEnd - windowSize + 1;
                if (windowStart < 0) windowStart = 0;

                int length = windowEnd - windowStart + 1;
                // A single point cannot define a line, so the first element (and any window of
                // length one) forecasts its own value.
                if (length < 2)
                {
                    output[new Index1D(windowEnd)] = input[new Index1D(windowEnd)];
                    continue;
                }

                // Use Double accumulators for precision
                double sumW = 0;
                double sumWX = 0;
                double sumWXX = 0;
                double sumWY = 0;
                double sumWXY = 0;

                // Weights: array indexed back from the end
                int weightOffset = windowSize - length;

                for (int t = 0; t < length; t++)
                {
                    // x runs 0..length-1 within each window, so the fit is relative to the window
                    // start and not to the open times.
                    double xVal = t; // fixed independent variable
                    double yVal = input[new Index1D(windowStart + t)];
                    double w = weights[new Index1D(weightOffset + t)];

                    sumW += w;
                    sumWX += w * xVal;
                    sumWXX += w * xVal * xVal;
                    sumWY += w * yVal;
                    sumWXY += w * xVal * yVal;
                }

                // Solve WLS normal equations
                double det = sumW * sumWXX - sumWX * sumWX;
                if (det == 0.0)
                {
                    output[new Index1D(windowEnd)] = input[new Index1D(windowEnd)];
                    continue;
                }

                double slope = (sumW * sumWXY - sumWX * sumWY) / det;
                double intercept = (sumWY - slope * sumWX) / sumW;
                // The last point sits at x = length - 1, so x = length is the next step. Example:
                // inputs 1, 2, 3 give slope 1 and intercept 1, forecasting 4.
                double xEval = length; // t = length → one step ahead

                output[new Index1D(windowEnd)] = (float)(intercept + slope * xEval);
            }
        }

        protected static void ParaCalcWithSlopeIntercept(Accelerator accel, MemoryBuffer1D<long, Stride1D.Dense> input, float intercept, float slope, MemoryBuffer1D<float, Stride1D.Dense> output)
        {
            // The kernel is launched with one thread, which applies y = slope * x + intercept to
            // every input element in turn.
            var kernel = accel.LoadAutoGroupedStreamKernel<Index1D, ArrayView1D<long, Stride1D.Dense>, float, float, ArrayView1D<float, Stride1D.Dense>>(gpuPara_CalcWithSlopeIntercept);
            kernel(1, input.View, intercept, slope, output.View);
            accel.DefaultStream.Synchronize();
        }

        protected static float ParaMultiply(Accelerator accel, MemoryBuffer1D<float, Stride1D.Dense> column1, MemoryBuffer1D<long, Stride1D.Dense> column2)
        {
            if (column1.Length != column2.Length)
                throw new InvalidOperationException("Both columns must be of the same size.");

            var kernel = accel.LoadAutoGroupedStreamKernel<Index1D, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<long, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>(gpuPara_Mult);
            // One partial result per thread, capped at the group size; the partial results are
            // added on the CPU.
            using var output = accel.Allocate1D<float>(Min(column1.Length, (long)accel.MaxNumThreadsPerGroup));
            kernel((int)output.Length, column1.View, column2.View, output.View);
            accel.DefaultStream.Synchronize();
            return output.GetAsArray1D().Sum();
        }

        protected static long ParaMultiply(Accelerator accel, MemoryBuffer1D<long, Stride1D.Dense> column1, MemoryBuffer1D<long, Stride1D.Dense> column2)
        {
            if (column1.Length != column2.Length)
                throw new InvalidOperationException("Both columns must be of the same size.");

            var kernel = accel.LoadAutoGroupedStreamKernel<Index1D, ArrayView1D<long, Stride1D.Dense>, ArrayView1D<long, Stride1D.Dense>, ArrayView1D<long, Stride1D.Dense>>(gpuPara_Mult);
            using var output = accel.Allocate1D<long>(column1.Length);
            // Products are written at each element's own index, so the output is as long as the
            // input and the CPU sum adds every product.
            kernel((int)output.Length, column1.View, column2.View, output.View);
            accel.DefaultStream.Synchronize();
            return output.GetAsArray1D().Sum();
        }

        /// <summary>
        /// Two-stage sum: each GPU thread adds one stripe and the CPU adds the per-thread totals.
        /// </summary>
        protected static float ParaSum(Accelerator accel, MemoryBuffer1D<float, Stride1D.Dense> column)
        {
            var kernel = accel.LoadAutoGroupedStreamKernel<Index1D, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>(gpuPara_Sum);

            using var output = accel.Allocate1D<float>(Min(column.Length, (long)accel.MaxNumThreadsPerGroup));
            kernel((int)output.Length, column.View, output.View);
            accel.DefaultStream.Synchronize();
            return output.GetAsArray1D().Sum();
        }
        protected static long ParaSum(Accelerator accel, MemoryBuffer1D<long, Stride1D.Dense> column)
        {
            var kernel = accel.LoadAutoGroupedStreamKernel<Index1D, ArrayView1D<long, Stride1D.Dense>, ArrayView1D<long, Stride1D.Dense>>(gpuPara_Sum);

            using var output = accel.Allocate1D<long>(Min(column.Length, (long)accel.MaxNumThreadsPerGroup));
            kernel((int)output.Length, column.View, output.View);
            accel.DefaultStream.Synchronize();
            return output.GetAsArray1D().Sum();
        }

        protected static void gpuPara_CalcWithSlopeIntercept(Index1D index, ArrayView1D<long, Stride1D.Dense> input, float intercept, float slope, ArrayView1D<float, Stride1D.Dense> output)
        {
            for (int i = 0, stop = input.IntExtent.X; i < stop; i++)
            {
                Index1D idx = new Index1D(i);
                output[idx] = (input[idx] * slope) + intercept;
            }
        }

        protected static void gpuPara_Mult(Index1D index, ArrayView1D<float, Stride1D.Dense> column1, ArrayView1D<long, Stride1D.Dense> column2, ArrayView1D<float, Stride1D.Dense> output)
        {
            var gpu_idx = index.X;
            var split = column1.IntExtent.X / output.IntExtent.X;
            // The stripe is padded by a quarter plus one so that threads times stripe always
            // covers the input even when the division truncates. Example: 1000 inputs over 256
            // threads gives split 3, padded to 4, so 250 threads cover all of it and the rest get
            // empty stripes.
            split += (split >> 2) + 1;
            var sum = 0f;
            var idx = gpu_idx * split;
            var stop = gpu_idx * split + split;
            while (idx < column1.IntExtent.X && idx < stop)
            {
                Index1D i = new Index1D(idx);
                sum += column1[i] * column2[i];
                idx++;
            }
            output[index] = sum;
        }

        protected static void gpuPara_Mult(Index1D index, ArrayView1D<long, Stride1D.Dense> column1, ArrayView1D<long, Stride1D.Dense> column2, ArrayView1D<long, Stride1D.Dense> output)
        {
            var gpu_idx = index.X;
            var split = column1.IntExtent.X / output.IntExtent.X;
            split += (split >> 2) + 1;
            var idx = gpu_idx * split;
            var stop = gpu_idx * split + split;
            while (idx < column1.IntExtent.X && idx < stop)
            {
                Index1D i = new Index1D(idx);
                output[i] = column1[i] * column2[i];
                idx++;
            }
        }

        protected static void gpuPara_Sum(Index1D index, ArrayView1D<float, Stride1D.Dense> input, ArrayView1D<float, Stride1D.Dense> output)
        {
            var gpu_idx = index.X;
            var split = input.IntExtent.X / output.IntExtent.X;
            split += (split >> 2) + 1;
            var sum = 0f;
            var idx = gpu_idx * split;
            var stop = gpu_idx * split + split;
            while (idx < input.IntExtent.X && idx < stop)
            {
                sum += input[new Index1D(idx)];
                idx++;
            }
            // Threads with an empty stripe write 0, so they add nothing to the final sum.
            output[index] = sum;
        }
        protected static void gpuPara_Sum(Index1D index, ArrayView1D<long, Stride1D.Dense> input, ArrayView1D<long, Stride1D.Dense> output)
        {
            var gpu_idx = index.X;
            var split = input.IntExtent.X / output.IntExtent.X;
            split += (split >> 2) + 1;
            long sum = 0L;
            var idx = gpu_idx * split;
            var stop = gpu_idx * split + split;
            while (idx < input.IntExtent.X && idx < stop)
            {
                sum += input[new Index1D(idx)];
                idx++;
            }
            output[index] = sum;
        }

        /// <summary>
        /// Weights the first detected spike in the paired spike predictions and symbol history as a buy metric.
        /// </summary>
        /// <remarks>Only the first spike is evaluated. The base weight depends on how early the spike occurs and on
        /// whether its price change and the first price change are positive; it is then scaled by the spike's price
        /// change percentage, clamped to the range 0.5 to 2.</remarks>
        /// <param name="minDecisionRounds">The number of decision rounds; spikes within its first half get a different
        /// weight than later ones.</param>
        /// <param name="both">A sequence of pairs, where each pair contains a spike prediction and the corresponding symbol history.</param>
        /// <returns>The weighted buy metric for the first spike, or 1 if no spike is found.</returns>
        protected float EvaluateSpikesBuy(int minDecisionRounds, IEnumerable<(SpikePrediction spike, SymbolHistory history)> both)
        {
            var metric = 1f;
            for (var index = 0; index < both.Count(); index++)
            {
                var pair = both.ElementAt(index);
                if (pair.spike.Spike != null && pair.spike.Spike.Length > 0 && pair.spike.Spike[0] > 0)
                {
                    float result = (float)pair.history.priceChangePercent;
                    // The largest weight needs the spike among the first two pairs and both the
                    // spike's and the first pair's price change to be positive.
                    if (index < 2 && result > 0 && (float)(both.First().history.priceChangePercent) > 0)
                        metric = 1.7f;
                    else if (index <= minDecisionRounds / 2)
                        metric = 1.1f;
                    else
                        metric = 1.2f;
                    // Example: base 1.7 with a 5% change gives 1.7 × 1.05 = 1.785; any change of
                    // -50% or less floors the factor at 0.5, and +100% or more caps it at 2.
                    metric *= Math.Clamp(1f+ result / 100f, 0.5f, 2f);
                    break;
                }
            }

            return metric;
        }

        /// <summary>
        /// Weights the first detected spike in the paired spike predictions and symbol history as a sell metric.
        /// </summary>
        /// <remarks>Only the first spike is evaluated. The base weight depends on how early the spike occurs and on
        /// whether its price change and the first price change are positive; it is then scaled by the spike's price
        /// change percentage, clamped to the range 0.5 to 2.</remarks>
        /// <param name="minDecisionRounds">The number of decision rounds; spikes within its first half get a different
        /// weight than later ones.</param>
        /// <param name="both">A sequence of tuples, each containing a spike prediction and the corresponding symbol history.</param>
        /// <returns>The weighted sell metric for the first spike, or 1 if no spike is found.</returns>
        protected float EvaluateSpikesSell(int minDecisionRounds, IEnumerable<(SpikePrediction spike, SymbolHistory history)> both)
        {
            var metric = 1f;
            for (var index = 0; index < both.Count(); index++)
            {
                var pair = both.ElementAt(index);
                if (pair.spike.Spike != null && pair.spike.Spike.Length > 0 && pair.spike.Spike[0] > 0)
                {
                    float result = (float)pair.history.priceChangePercent;
                    if (index < 2 && result > 0 && (float)(both.First().history.priceChangePercent) > 0)
                        metric = 0.5f;
                    else if (index <= minDecisionRounds / 2)
                        metric = 0.6f;
                    else
                        metric = 0.4f;
                    // Scaling by the price change works the same as in the buy metric, so a
                    // positive change raises the sell metric too.
                    metric *= Math.Clamp(1f+ result / 100f, 0.5f, 2f);
                    break;
                }
            }

            return metric;
        }

        /// <summary>
        /// Weights the first detected change point in the paired change point predictions and symbol history as a buy metric.
        /// </summary>
        /// <remarks>Only the first change point with at least four prediction values and a positive first value is
        /// evaluated. If its price change is not positive, evaluation stops with the default metric. Otherwise the base
        /// weight depends on how early the change point occurs and is scaled by the price change percentage, clamped to
        /// the range 0.5 to 2.</remarks>
        /// <param name="minDecisionRounds">The number of decision rounds; change points within its first half get a
        /// higher weight than later ones.</param>
        /// <param name="both">A sequence of tuples, each containing a ChangePointPrediction and the corresponding symbol history.</param>
        /// <returns>The weighted buy metric for the first change point with a price increase, otherwise 1.</returns>
        protected float EvaluateChangePointBuy(int minDecisionRounds, IEnumerable<(ChangePointPrediction prediction, SymbolHistory history)> both)
        {
            var metric = 1f;
            for (var index = 0; index < both.Count(); index++)
            {
                var pair = both.ElementAt(index);
                if (pair.prediction.Prediction != null && pair.prediction.Prediction.Length >= 4 && pair.prediction.Prediction[0] > 0)
                {
                    var result = (float)pair.history.priceChangePercent;
                    // The first qualifying change point decides: a flat or falling price change
                    // ends the search with the neutral metric 1 instead of looking at later change
                    // points.
                    if (!(result > 0))
                        break;
                    if (index < 2)
                        metric = 1.5f;
                    else if (index <= minDecisionRounds / 2)
                        metric = 1.2f;
                    else
                        metric = 1.1f;
                    metric *= Math.Clamp(1f + result / 100f, 0.5f, 2f);
                    break;
                }
            }

            return metric;
        }
    }
}
