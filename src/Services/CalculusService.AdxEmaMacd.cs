/*
 * Computes technical indicators on series held in accelerator memory: the Average Directional
 * Index, an exponential moving average and MACD, plus two next-bar predictions built on the EMA.
 * Each Calc_ method allocates its output buffers on the given accelerator, loads its kernel into a
 * field the first time, launches it and synchronizes the default stream before returning. Most
 * kernels split the series into contiguous bands, one band per thread, while the EMA kernel runs
 * entirely in thread 0 because each value depends on the one before it. ADX chains its kernels
 * with WilderSmoothParallel between them and frees the intermediate buffers, while returned
 * buffers belong to the caller, who must dispose them. The prediction methods copy the EMA to the
 * host, read the direction of its last two values and build a BotTickerPrediction.
 */
using MelriVel.Data;
using ILGPU;
using ILGPU.Algorithms;
using ILGPU.Runtime;
using ILGPU.Runtime.CPU;
using Microsoft.ML;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace MelriVel.Services
{
    public partial class CalculusService
    {
        /// <summary>
        /// Runs three stages: per-bar directional movement, Wilder smoothing of each side followed
        /// by the directional index, then a second smoothing of that index into the returned
        /// buffer. All buffers are sized from prices, but the movement kernel bounds its loop by
        /// highPrices, so the three inputs must have the same length. The caller owns and disposes
        /// the result.
        /// </summary>
        public MemoryBuffer1D<float, Stride1D.Dense> Calc_AvgDirectionalIndex(Accelerator accel, MemoryBuffer1D<float, Stride1D.Dense> highPrices, 
                                                                    MemoryBuffer1D<float, Stride1D.Dense> lowPrices, MemoryBuffer1D<float, Stride1D.Dense> prices, int windowSize)
        {
            var directionalMovementPositive = accel.Allocate1D<float>(prices.Length);
            var directionalMovementNegative = accel.Allocate1D<float>(prices.Length);

            // The kernel is loaded on the first call and kept in the field, so later calls reuse
            // it.
            htDMKernal ??= accel.LoadAutoGroupedStreamKernel<Index1D, int, int, 
                            ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>,
                            ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>(gpu_CalcDirectionalMovement);

            int numThreads = Math.Min(accel.MaxNumThreads, prices.IntExtent.X);
            // Bands cover the whole series. With 1000 prices and 256 threads, bandSize is
            // 1000/256+1 = 4, so 256 threads span 1024 slots and each kernel clamps the last bands
            // to the length.
            int bandSize = (prices.IntExtent.X / numThreads) + 1;

            htDMKernal(numThreads, bandSize, windowSize, prices.View, highPrices.View, lowPrices.View, directionalMovementPositive.View, directionalMovementNegative.View);
            // The movement values must be complete before the smoothing pass reads them.
            accel.DefaultStream.Synchronize();

            // Both smoothed buffers are zero-filled before WilderSmoothParallel writes into them.
            var smoothedDMPositiveBuffer = accel.Allocate1D<float>(prices.Length);
            smoothedDMPositiveBuffer.MemSetToZero();
            var smoothedDMNegativeBuffer = accel.Allocate1D<float>(prices.Length);
            smoothedDMNegativeBuffer.MemSetToZero();

            // Both sides are smoothed with the same window and a factor of 1, while the final pass
            // uses 1/windowSize instead.
            WilderSmoothParallel(accel, directionalMovementPositive, smoothedDMPositiveBuffer, windowSize, 1f);
            WilderSmoothParallel(accel, directionalMovementNegative, smoothedDMNegativeBuffer, windowSize, 1f);

            var directionalIndexBuffer = accel.Allocate1D<float>(prices.Length);

            htDXKernal ??= accel.LoadAutoGroupedStreamKernel<Index1D, int, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>(
                                                                                                    gpu_CalcDirectionalIndex);
            // Uses the same band layout as the movement kernel.
            htDXKernal(numThreads, bandSize, windowSize, smoothedDMPositiveBuffer, smoothedDMNegativeBuffer, directionalIndexBuffer);
            accel.DefaultStream.Synchronize();

            MemoryBuffer1D<float, Stride1D.Dense> result = accel.Allocate1D<float>(prices.Length);
            // For the final ADX, we use Wilder Smoothing as well, but also divide by the window size
            WilderSmoothParallel(accel, directionalIndexBuffer, result, windowSize, (1.0f / Math.Max(1, windowSize)));

            // Only the intermediate buffers are released here, and result is handed back
            // undisposed.
            directionalMovementPositive.Dispose();
            directionalMovementNegative.Dispose();
            smoothedDMPositiveBuffer.Dispose();
            smoothedDMNegativeBuffer.Dispose();
            directionalIndexBuffer.Dispose();

            return result;
        }

        /// <summary>
        /// Keeps at most one side per bar: the up move high[i] - high[i-1] or the down move
        /// low[i-1] - low[i], and only if it is positive and strictly larger than the other. For
        /// highs 10 to 12 and lows 9 to 8, the up move is 2 and the down move is 1, so +DM = 2 and
        /// -DM = 0. Equal moves leave both at 0.
        /// </summary>
        protected static void gpu_CalcDirectionalMovement(Index1D index, int bandSize, int windowSize, ArrayView1D<float, Stride1D.Dense> prices, 
                                                          ArrayView1D<float, Stride1D.Dense> inHigh, ArrayView1D<float, Stride1D.Dense> inLow, 
                                                          ArrayView1D<float, Stride1D.Dense> directionalMovementPositive, ArrayView1D<float, Stride1D.Dense> directionalMovementNegative)
        {
            int iStart = index.X * bandSize;
            int iBound = iStart + bandSize;
            // The last band may extend past the series, so it is clamped to its length.
            if (iBound > inHigh.IntExtent.X) iBound = inHigh.IntExtent.X;

            for (int i = iStart; i < iBound; i++)
            {
                var prevInd = i - 1;
                // At i = 0 the clamp makes currentInd 1, which fails the currentInd <= i test, so
                // the first bar keeps zero movement.
                if (prevInd < 0) prevInd = 0;

                float directionalMovementP = 0.0f;
                float prevHigh = inHigh[prevInd];

                float directionalMovementN = 0.0f;
                float prevLow = inLow[prevInd];

                var currentInd = prevInd + 1;
                if (currentInd <= i)
                {
                    float diffHigh = inHigh[currentInd] - prevHigh;
                    float diffLow = prevLow - inLow[currentInd];

                    if ((diffHigh > 0.0f) && (diffHigh > diffLow))
                        directionalMovementP = diffHigh;
                    else if ((diffLow > 0.0f) && (diffLow > diffHigh))
                        directionalMovementN = diffLow;
                }
                directionalMovementPositive[i] = directionalMovementP;
                directionalMovementNegative[i] = directionalMovementN;
            }
        }

        /// <summary>
        /// For smoothed values of 30 and 10, this gives |30 - 10| / 40 * 100 = 50. When the sum is
        /// not positive, the result is 0, which avoids dividing by zero.
        /// </summary>
        protected static void gpu_CalcDirectionalIndex(Index1D index, int bandSize, int windowSize, ArrayView1D<float, Stride1D.Dense> dmSMAPos, 
                                                       ArrayView1D<float, Stride1D.Dense> dmSMANeg, ArrayView1D<float, Stride1D.Dense> directionalIndex)
        {
            int iStart = index.X * bandSize;
            int iBound = iStart + bandSize;
            if (iBound > dmSMAPos.IntExtent.X) iBound = dmSMAPos.IntExtent.X;

            for (var i = iStart; i < iBound; i++)
            {
                var diPlus = dmSMAPos[i];
                var diMinus = dmSMANeg[i];
                var sum = diPlus + diMinus;

                directionalIndex[i] = sum > 0.0f ? XMath.Abs(diPlus - diMinus) / sum * 100.0f : 0.0f;
            }
        }

        /// <summary>
        /// Predicts the next bar from the EMA of prices over max(minDecisionRounds, 3) bars. If the
        /// last EMA value is above the one before it, the signal is Buy and the price is raised by
        /// the fraction SIGNAL_SIZE. Otherwise, including a flat EMA, the signal is Sell and the
        /// price is lowered by the same fraction. With a SIGNAL_SIZE of 0.01, a last price of 100
        /// would give 101 or 99.
        /// </summary>
        public BotTickerPrediction GetEMAPrediction(MLContext ml, Accelerator accel, string symbol, int minDecisionRounds,
                                                        MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices,
                                                        MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes,
                                                        MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            var signal = BotTickerPredictionSignal.Neutral;
            // The window is raised to at least 3 because Calc_ExponentialMovingAverage throws
            // below 3. The using statement disposes the EMA buffer on return, so only the host
            // copies outlive it.
            using var emaPrices = Calc_ExponentialMovingAverage(accel, prices, minDecisionRounds < 3 ? 3 : minDecisionRounds);
            var emaPricesArr = emaPrices.GetAsArray1D();
            // The whole price buffer is copied to the host just to read its last element, and an
            // empty series makes Last throw.
            var lastCurrPrice = prices.GetAsArray1D().Last();

            float predPrice = lastCurrPrice;
            // If there are fewer prices than the window, the EMA stays all zero, so the two values
            // are equal and the signal is Sell. With a single value, TakeLast(2) yields one
            // element, which gives the same result.
            var lastEMAPrice = emaPricesArr.TakeLast(2);

            if (lastEMAPrice.First() < lastEMAPrice.Last())
            {
                signal = BotTickerPredictionSignal.Buy;
                predPrice += predPrice * SIGNAL_SIZE;
            }
            else
            {
                signal = BotTickerPredictionSignal.Sell;
                predPrice -= predPrice * SIGNAL_SIZE;
            }

            var openTimesArr = openTimes.GetAsArray1D();
            var twoLastOpenTimes = openTimesArr.TakeLast(2);
            // The next open time is projected as the last open plus the gap between the last two.
            // Opens of 1000 and 1060 give 1120, and a single bar gives a gap of 0.
            var timeCorrection = twoLastOpenTimes.Last() - twoLastOpenTimes.First();

            return new BotTickerPrediction
            {
                Prediction = (decimal)predPrice,
                Symbol = symbol,
                OpenTimeTicks = openTimesArr.Last() + timeCorrection,
                Current = (decimal)lastCurrPrice,
                Id = 0,
                Signal = (int)signal
            };

        }

        /// <summary>
        /// Makes the same decision as GetEMAPrediction, but the direction comes from the EMA of the
        /// volume buffer, while the current and predicted prices still come from prices.
        /// </summary>
        public BotTickerPrediction GetEMAVolumePrediction(MLContext ml, Accelerator accel, string symbol, int minDecisionRounds,
                                                    MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices,
                                                    MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes,
                                                    MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            var signal = BotTickerPredictionSignal.Neutral;
            using var volumeEMAPrices = Calc_ExponentialMovingAverage(accel, volume, minDecisionRounds < 3 ? 3 : minDecisionRounds);
            var volumeEMAPricesArr = volumeEMAPrices.GetAsArray1D();
            var lastCurrPrice = prices.GetAsArray1D().Last();

            float predPrice = lastCurrPrice;
            var lastVolumeEMAPrice = volumeEMAPricesArr.TakeLast(2);

            if (lastVolumeEMAPrice.First() < lastVolumeEMAPrice.Last())
            {
                signal = BotTickerPredictionSignal.Buy;
                predPrice += predPrice * SIGNAL_SIZE;
            }
            else
            {
                signal = BotTickerPredictionSignal.Sell;
                predPrice -= predPrice * SIGNAL_SIZE;
            }

            var openTimesArr = openTimes.GetAsArray1D();
            var twoLastOpenTimes = openTimesArr.TakeLast(2);
            var timeCorrection = twoLastOpenTimes.Last() - twoLastOpenTimes.First();

            return new BotTickerPrediction
            {
                Prediction = (decimal)predPrice,
                Symbol = symbol,
                OpenTimeTicks = openTimesArr.Last() + timeCorrection,
                Current = (decimal)lastCurrPrice,
                Id = 0,
                Signal = (int)signal
            };
        }

        /// <summary>
        /// Returns an EMA seeded by the simple mean of the first windowSize values. Indexes before
        /// windowSize - 1 stay 0, and the whole output stays 0 when the series is shorter than the
        /// window. The caller disposes the result.
        /// </summary>
        public MemoryBuffer1D<float, Stride1D.Dense> Calc_ExponentialMovingAverage(Accelerator accel, MemoryBuffer1D<float, Stride1D.Dense> prices, int windowSize)
        {
            if(windowSize < 3) throw new Exception($"EMA: Too small of a window, size needs to be greater than {windowSize}, size of input is {prices.Length}");

            var output = accel.Allocate1D<float>(prices.Length);

            // The zero fill is required because the kernel never writes indexes before windowSize
            // - 1.
            output.MemSetToZero();

            // EMA 
            float weight = 2.0f / (windowSize + 1.0f);
            // The weight is 2/(3+1) = 0.5 for window 3 and 0.2 for window 9.
            htEMASequentialKernel ??= accel.LoadAutoGroupedStreamKernel<Index1D, int, float, 
                                                ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>(gpu_CalcEMASequential);

            int numThreads = Math.Min(accel.MaxNumThreads, prices.IntExtent.X);

            // All numThreads threads are launched, but only thread 0 does any work. windowSize is
            // passed as the window, not as a band size.
            htEMASequentialKernel(numThreads, windowSize, weight, prices.View, output.View);
            accel.DefaultStream.Synchronize();

            return output;
        }

        /// <summary>
        /// Handles each index independently: it takes the mean of input[emaFrom..i], up to
        /// windowSize + 1 values, then replays an EMA over emaFrom+1..i from that mean with weight
        /// 2/count. For windowSize 2 and input 1, 2, 3 at i = 2, the mean is 2 and the weight is
        /// 2/3, so the second value keeps 2 and the third gives 2 + (3 - 2) * 2/3 ≈ 2.667.
        /// </summary>
        protected static void gpu_CalcExponentialMovingAvg(Index1D index, int bandSize, int windowSize, 
                                                            ArrayView1D<float, Stride1D.Dense> input, ArrayView1D<float, Stride1D.Dense> output)
        {
            int iStart = index.X * bandSize;
            int iBound = iStart + bandSize;
            if (iBound > input.IntExtent.X) iBound = input.IntExtent.X;

            for (int i = iStart; i < iBound; i++)
            {
                var emaFrom = i - windowSize;
                if (emaFrom < 0) emaFrom = 0;
               
                float sum = input[emaFrom];
                float count = 1;

                for (int j = emaFrom + 1; j <= i; j++)
                {
                    sum += input[j];
                    count++;
                }

                float previousEMA = sum / count;

                float weight = 2.0f / (i - emaFrom + 1.0f);

                for (int j = emaFrom + 1; j <= i; j++)
                    previousEMA = ((input[j] - previousEMA) * weight) + previousEMA;

                output[i] = previousEMA;
            }
        }

        /// <summary>
        /// Each output depends on the previous one, so the whole series is computed in one thread.
        /// Prices 1, 2, 3, 4 with window 3 and k = 0.5 give output 0, 0, 2, 3.
        /// </summary>
        protected static void gpu_CalcEMASequential(Index1D index, int windowSize, float k,
                                                  ArrayView1D<float, Stride1D.Dense> prices, ArrayView1D<float, Stride1D.Dense> output)
        {
            if (index.X != 0)
                return;

            int n = prices.IntExtent.X;

            // A series shorter than the window writes nothing, so the zero-filled output is left
            // as it is.
            if (n < windowSize)
                return;

            float sum = 0.0f;
            for (int j = 0; j < windowSize; j++)
            {
                sum += prices[j];
            }
            sum /= windowSize;
            // The seed sits at windowSize - 1, the first index with a full window behind it.
            output[windowSize - 1] = sum;

            for (int i = windowSize; i < n; i++)
            {
                // Reads output[i-1] back from the output, so the loop must stay in order.
                output[i] = prices[i] * k + output[i - 1] * (1 - k);
            }
        }

        /// <summary>
        /// Computes the MACD line, signal line and histogram in one launch, with every index
        /// computed on its own. A windowLength of 0 or less makes every index look back to the
        /// start of the series. Throws when there are fewer than slowPeriod prices. The caller
        /// disposes all three buffers.
        /// </summary>
        public (MemoryBuffer1D<float, Stride1D.Dense> macdLine, MemoryBuffer1D<float, Stride1D.Dense> signalLine, MemoryBuffer1D<float, Stride1D.Dense> histogram) Calc_MACD(
                                                            Accelerator accel, MemoryBuffer1D<float, Stride1D.Dense> prices, int windowLength = 0, int fastPeriod = 12, int slowPeriod = 26, int signalPeriod = 9)
        {
            if (prices.Length < slowPeriod)
                throw new Exception($"MACD: Not enough data, need at least {slowPeriod} data points, got {prices.Length}");

            if (windowLength <= 0)
                windowLength = prices.IntExtent.X;

            var macdLine = accel.Allocate1D<float>(prices.Length);
            var signalLine = accel.Allocate1D<float>(prices.Length);
            var histogram = accel.Allocate1D<float>(prices.Length);
            macdLine.MemSetToZero();
            signalLine.MemSetToZero();
            histogram.MemSetToZero();

            htMACDFullKernal ??= accel.LoadAutoGroupedStreamKernel<Index1D, int, int, int, int, int, 
                                                ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, 
                                                ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>(gpu_CalcMACD);

            int numThreads = Math.Min(accel.MaxNumThreads, prices.IntExtent.X);
            // Uses the same band layout as the ADX kernels.
            int bandSize = (prices.IntExtent.X / numThreads) + 1;

            htMACDFullKernal(numThreads, bandSize, windowLength, fastPeriod, slowPeriod, signalPeriod, prices.View, macdLine.View, signalLine.View, histogram.View);
            accel.DefaultStream.Synchronize();

            return (macdLine, signalLine, histogram);
        }
        /// <summary>
        /// Subtracts inputB from inputA element by element over the thread's band. It is bounded by
        /// length rather than the views' extents, so length must not exceed any of the three.
        /// </summary>
        protected static void gpu_CalcSubtract(Index1D index, int bandSize, int length, 
                                                    ArrayView1D<float, Stride1D.Dense> inputA, ArrayView1D<float, Stride1D.Dense> inputB, 
                                                        ArrayView1D<float, Stride1D.Dense> output)
        {
            int iStart = index.X * bandSize;
            int iBound = iStart + bandSize;
            if (iBound > length) iBound = length;

            for (int i = iStart; i < iBound; i++)
            {
                output[i] = inputA[i] - inputB[i];
            }
        }

        /// <summary>
        /// Every index recomputes its EMAs from winStart, so the work per index grows with its
        /// distance from winStart. With the whole-series default, the total work grows with the
        /// square of the length.
        /// </summary>
        protected static void gpu_CalcMACD(Index1D index, int bandSize, int windowLength, int fastPeriod, int slowPeriod, int signalPeriod, 
                                                    ArrayView1D<float, Stride1D.Dense> prices, ArrayView1D<float, Stride1D.Dense> outMacdLine, 
                                                    ArrayView1D<float, Stride1D.Dense> outSignalLine, ArrayView1D<float, Stride1D.Dense> outHistogram)
        {
            int iStart = index.X * bandSize;
            int iBound = iStart + bandSize;
            if (iBound > prices.IntExtent.X) iBound = prices.IntExtent.X;

            for (int i = iStart; i < iBound; i++)
            {
                // Window
                int winStart = i - windowLength;
                if (winStart < 0) winStart = 0;

                // For example, i = 5 with winStart 0 gives a window of 6 values.
                int currentWinSize = i - winStart + 1;

                // Fast EMA
                int actualFast = fastPeriod > currentWinSize ? currentWinSize : fastPeriod;
                float initSum = 0;
                // The seed is the mean of the first actualFast values. Near the start of the
                // series, where fewer than fastPeriod values exist, fastEMA is just the mean of
                // what is there.
                for (int j = winStart; j < winStart + actualFast; j++) initSum += prices[j];
                float fastEMA = initSum / actualFast;
                // The alpha uses fastPeriod rather than actualFast, giving 2/13 ≈ 0.154 for 12.
                float fastAlpha = 2.0f / (fastPeriod + 1);
                for (int j = winStart + actualFast; j <= i; j++) fastEMA = ((prices[j] - fastEMA) * fastAlpha) + fastEMA;

                // Slow EMA
                int actualSlow = slowPeriod > currentWinSize ? currentWinSize : slowPeriod;
                float initSumSlow = 0;
                for (int j = winStart; j < winStart + actualSlow; j++) initSumSlow += prices[j];
                float slowEMA = initSumSlow / actualSlow;
                // This gives 2/27 ≈ 0.074 for the default 26.
                float slowAlpha = 2.0f / (slowPeriod + 1);
                for (int j = winStart + actualSlow; j <= i; j++) slowEMA = ((prices[j] - slowEMA) * slowAlpha) + slowEMA;

                // MACD Line at i
                float macdAtI = fastEMA - slowEMA;
                outMacdLine[i] = macdAtI;

                // Signal Line 
                // Requires EMA(signalPeriod) of (FastEMA - SlowEMA) directly on `prices` array
                int actualSignal = signalPeriod > currentWinSize ? currentWinSize : signalPeriod;
                // p_f and p_s rebuild the fast and slow EMAs one bar at a time, so the MACD at
                // each earlier index is available. Both start at the same price, so the first MACD
                // value is 0.
                float p_f = prices[winStart];
                float p_s = prices[winStart];
                float signalInitSumDiff = p_f - p_s;

                for (int j = winStart + 1; j < winStart + actualSignal; j++)
                {
                    // Until fastPeriod values have been seen, the weight 1/(count) turns the
                    // update into a running mean: 1/2 at the second value, 1/3 at the third. This
                    // reproduces the mean seed used for fastEMA.
                    p_f = ((prices[j] - p_f) * (j - winStart < fastPeriod ? 1.0f / (j - winStart + 1) : fastAlpha)) + p_f;
                    p_s = ((prices[j] - p_s) * (j - winStart < slowPeriod ? 1.0f / (j - winStart + 1) : slowAlpha)) + p_s;
                    signalInitSumDiff += (p_f - p_s);
                }

                // The signal seed is the mean of the first actualSignal MACD values.
                float signalLineAtI = signalInitSumDiff / actualSignal;
                // This gives 2/10 = 0.2 for the default 9.
                float signalAlpha = 2.0f / (signalPeriod + 1);

                for (int j = winStart + actualSignal; j <= i; j++)
                {
                    p_f = ((prices[j] - p_f) * (j - winStart < fastPeriod ? 1.0f / (j - winStart + 1) : fastAlpha)) + p_f;
                    p_s = ((prices[j] - p_s) * (j - winStart < slowPeriod ? 1.0f / (j - winStart + 1) : slowAlpha)) + p_s;
                    float currentMacd = p_f - p_s;
                    // After the seed, the signal line follows the MACD with an ordinary EMA step.
                    signalLineAtI = ((currentMacd - signalLineAtI) * signalAlpha) + signalLineAtI;
                }

                outSignalLine[i] = signalLineAtI;
                // The histogram is the MACD line at i minus the signal line at i. The signal path
                // uses running means up to each period and then EMAs, matching the SMA-seeded MACD
                // line at the same index.
                outHistogram[i] = macdAtI - signalLineAtI;
            }
        }
    }
}
