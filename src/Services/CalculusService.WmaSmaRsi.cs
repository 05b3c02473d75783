/*
 * Derives a buy, sell or neutral prediction for one symbol from series held in accelerator
 * buffers, using a weighted or simple moving average, a relative-strength index or a trendline.
 * Each prediction method calls one calculation method. That method allocates a device output
 * buffer as long as its input, loads its kernel once into an instance field, launches it, waits on
 * the default stream and returns the buffer. The caller copies the buffer to the host inside a
 * using block that disposes it, reads only the tail, picks the signal and scales the last value of
 * prices into the guess.
 */
using ILGPU;
using ILGPU.Algorithms;
using ILGPU.Algorithms.ScanReduceOperations;
using ILGPU.Runtime;
using ILGPU.Runtime.Cuda;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.ML;
using Microsoft.ML.Data;
using System;
using System.ComponentModel.Design;
using System.Linq;
using MelriVel.Data;
using MelriVel.Services;
using Microsoft.ML.TimeSeries;

namespace MelriVel.Services
{
    public partial class CalculusService 
    {
        /// <summary>
        /// Get WMA Volume Prediction"
        /// Perform Wieghted Moving Average on volume input and predict the price trend from it
        /// Accelerated by GPU
        /// </summary>
        /// <param name="accel"></param>
        /// <param name="prices"></param>
        /// <param name="minDecisionRounds"> the length of the slice of the volume curve that moving average will be applied to</param>
        /// <returns></returns>
        public BotTickerPrediction GetWMAVolumePrediction(MLContext ml, Accelerator accel, string symbol, int minDecisionRounds, 
            MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices,
            MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes,
            MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            BotTickerPredictionSignal signal = BotTickerPredictionSignal.Neutral;
            // The window is raised to at least 3 so Calc_WeightedMovingAverage does not reject a
            // small minDecisionRounds; the using block releases the device buffer that method
            // allocates once the prediction is built.
            using (var tmpResult = Calc_WeightedMovingAverage(accel, volume, (minDecisionRounds < 3 ? 3 : minDecisionRounds)))
            {
                // GetAsArray1D copies the whole device buffer into a host array, although only its
                // last two entries are read below.
                var wmaArray = tmpResult.GetAsArray1D();
                // The last element of prices is the reference for both the guess and Current; an
                // empty buffer makes Last throw InvalidOperationException.
                float latestPrice = prices.GetAsArray1D().TakeLast(1).Last();
                float priceGuess = latestPrice;

                var wmaArrayLimited = wmaArray.TakeLast(2);
                // Buy only when the newest volume average is strictly above the one before it, so
                // equal values fall to Sell. Example: a tail of 120, 130 gives Buy; 130, 130 gives
                // Sell.
                if (wmaArrayLimited.First() < wmaArrayLimited.Last())
                {
                    signal = BotTickerPredictionSignal.Buy;
                    // The guess moves up by the fraction SIGNAL_SIZE of the latest price; the Sell
                    // branch mirrors it downward by the same fraction.
                    priceGuess = priceGuess + (priceGuess * SIGNAL_SIZE);
                }
                else
                {
                    signal = BotTickerPredictionSignal.Sell;
                    priceGuess = priceGuess - (priceGuess * SIGNAL_SIZE);
                }

                //...brute force to get  next open time
                var openTimesArray = openTimes.GetAsArray1D();
                // Candle spacing is taken as the gap between the last two open times. Example:
                // 1000 and 1060 give a gap of 60 and a next open of 1120. With a single open time,
                // TakeLast(2) yields one value, the gap is 0 and the next open equals the last
                // one.
                var openTimesArrayLimited = openTimesArray.TakeLast(2);
                var kLineTimespan = openTimesArrayLimited.Last() - openTimesArrayLimited.First();

                // Id is left at 0, the signal enum is stored as its int value, and the float guess
                // and price are converted to decimal.
                return new BotTickerPrediction()
                {
                    Prediction = (decimal)priceGuess,
                    Symbol = symbol,
                    OpenTimeTicks = (openTimesArray.TakeLast(1).Last() + kLineTimespan),
                    Current = (decimal)latestPrice,
                    Id = 0,
                    Signal = (int)signal
                };
            }
        }

        /// <summary>
        /// Calc_WeightedMovingAverage"
        /// Perform Wieghted Moving Average on price input
        /// Accelerated by GPU and transformed into a 1D Mempory buffer response
        /// </summary>
        /// <param name="accel"></param>
        /// <param name="prices"></param>
        /// <param name="windowSize"> the length of the slice of the price curve that moving average will be applied to</param>
        /// <returns></returns>
        public MemoryBuffer1D<float, Stride1D.Dense> Calc_WeightedMovingAverage(Accelerator accel, MemoryBuffer1D<float, Stride1D.Dense> prices, int windowSize)
        {
            // Both the window and the input must hold at least 3 values; below that the method
            // throws before anything is allocated on the device.
            if (windowSize < 3 || prices.Length < 3)
            {
                throw new Exception($"WMA: Too small of a window, size needs to be greater than {windowSize}, size of input is {prices.Length}");
            }
            // One output slot per input value; the returned buffer belongs to the caller, who must
            // dispose it.
            var outputResults = accel.Allocate1D<float>(prices.Length);
            // The compiled kernel is kept in an instance field, so the load cost is paid on the
            // first call and later calls reuse the delegate.
            if (htWMAKernal == null)
            {
                htWMAKernal = accel.LoadAutoGroupedStreamKernel<Index1D, int, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>(
                       gpu_CalcWeightedMovingAvg);
            }

            // The launch runs numThreads indices, and numGroups is passed as the kernel's
            // bandSize, the count of consecutive elements each index handles. Adding 1 to the
            // quotient makes numThreads*numGroups exceed the length, so every element is covered.
            // Example: 1000 values with MaxNumThreads 1024 give 1000 indices and a band of 2.
            // Indices 0 to 499 cover everything, and the rest start past the end and do nothing.
            var numThreads = Math.Min(accel.MaxNumThreads, prices.IntExtent.X);
            var numGroups = (prices.IntExtent.X / numThreads) + 1;
            htWMAKernal(numThreads, numGroups, windowSize, prices, outputResults);
            // Synchronize blocks until the kernel finishes, so the buffer holds final values when
            // it is returned.
            accel.DefaultStream.Synchronize();

            return outputResults;
        }

        /// <summary>
        /// Each index fills its band of output positions with weighted averages. Weights rise by
        /// one from the oldest value in the window to the newest, so recent values count most.
        /// </summary>
        protected static void gpu_CalcWeightedMovingAvg(Index1D index, int bandSize, int windowSize, ArrayView1D<float, Stride1D.Dense> input, ArrayView1D<float, Stride1D.Dense> output)
        {
            var start = index.X * bandSize;
            var end = start + bandSize;
            // Clipping the band end to the input length keeps the last indices from reading or
            // writing past the end.
            if (end > input.IntExtent.X)
                end = input.IntExtent.X;

            for (var c = start; c < end; c++)
            {
                // The window holds up to windowSize values ending at c. Near the start it is cut
                // at index 0 and shrinks; for example, c=1 with a window of 3 averages only
                // positions 0 and 1, with weights 1 and 2 and a divisor of 3.
                var ws = c - windowSize + 1;
                if (ws < 0)
                    ws = 0;

                float arrayVal = input[new Index1D(ws)];
                // The oldest value starts with weight 1, and total accumulates the sum of weights
                // used as the divisor.
                float total = 1;
                int tally = 1;

                for (var x = ws + 1; x <= c; x++)
                {
                    tally++;
                    // Example with a window of 3 at c=5: input[3]*1 + input[4]*2 + input[5]*3,
                    // later divided by total 6.
                    arrayVal += input[new Index1D(x)] * tally;
                    total += tally;
                }


                // At c=0 the inner loop does not run, so the output equals input[0].
                output[c] = arrayVal / total;
            }
        }




        public BotTickerPrediction GetSMAPrediction(MLContext ml, Accelerator accel, string symbol, int minDecisionRounds,
            MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices,
            MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes,
            MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            BotTickerPredictionSignal signal = BotTickerPredictionSignal.Neutral;
            // Runs over prices with a window of at least 3; the same clamped value also sets how
            // many trailing averages are taken below.
            using (var tmpResult = Calc_SimpleMovingAverage(accel, prices, (minDecisionRounds < 3 ? 3 : minDecisionRounds)))
            {
                var stripeArray = tmpResult.GetAsArray1D();
                float latestPrice = prices.GetAsArray1D().TakeLast(1).Last();
                float priceGuess = latestPrice;

                var stripeArrayLimited = stripeArray.TakeLast(minDecisionRounds < 3 ? 3 : minDecisionRounds);
                // Only the first and last values of the trailing slice are compared, so the values
                // between them have no effect. Example: minDecisionRounds 5 with averages 10, 11,
                // 9, 12, 13 compares 10 with 13 and gives Buy. A flat or falling slice gives Sell.
                if (stripeArrayLimited.First() >= stripeArrayLimited.Last())
                {
                    signal = BotTickerPredictionSignal.Sell;
                    priceGuess = latestPrice * 0.98f; // to sell on the downward price cycle we have to guess below the 'current' price
                }
                else
                {
                    signal = BotTickerPredictionSignal.Buy;
                    priceGuess = latestPrice * 1.02f; // to buy on the upward price cycle we have to guess above the 'current' price
                }



                //...brute force to get  next open time
                var openTimesArray = openTimes.GetAsArray1D();
                var openTimesArrayLimited = openTimesArray.TakeLast(2);
                var kLineTimespan = openTimesArrayLimited.Last() - openTimesArrayLimited.First();

                return new BotTickerPrediction()
                {
                    Prediction = (decimal)priceGuess,
                    Symbol = symbol,
                    OpenTimeTicks = (openTimesArray.TakeLast(1).Last() + kLineTimespan),
                    Current = (decimal)latestPrice,
                    Id = 0,
                    Signal = (int)signal
                };
            }
        }

        public BotTickerPrediction GetSMAVolumePrediction(MLContext ml, Accelerator accel, string symbol, int minDecisionRounds,
            MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices,
            MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes,
            MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            BotTickerPredictionSignal signal = BotTickerPredictionSignal.Neutral;
            // The window is clamped as in the price variant, but here only the last two volume
            // averages decide the signal.
            using (var tmpResult = Calc_SimpleMovingAverage(accel, volume, (minDecisionRounds < 3 ? 3 : minDecisionRounds)))
            {
                var stripeArray = tmpResult.GetAsArray1D();
                float latestPrice = prices.GetAsArray1D().TakeLast(1).Last();
                float priceGuess = latestPrice;
                var stripeArrayLimited = stripeArray.TakeLast(2);
                // A strictly rising volume average gives Buy, and an equal or falling one gives
                // Sell. The guess is a fixed 2 percent off the last price in either direction and
                // does not use SIGNAL_SIZE.
                if (stripeArrayLimited.First() < stripeArrayLimited.Last())
                {
                    signal = BotTickerPredictionSignal.Buy;
                    priceGuess = latestPrice * 1.02f; // to buy on the upward price cycle we have to guess above the 'current' price
                }
                else
                {
                    signal = BotTickerPredictionSignal.Sell;
                    priceGuess = latestPrice * 0.98f; // to sell on the downward price cycle we have to guess below the 'current' price
                }



                //...brute force to get  next open time
                var openTimesArray = openTimes.GetAsArray1D();
                var openTimesArrayLimited = openTimesArray.TakeLast(2);
                var kLineTimespan = openTimesArrayLimited.Last() - openTimesArrayLimited.First();

                return new BotTickerPrediction()
                {
                    Prediction = (decimal)priceGuess,
                    Symbol = symbol,
                    OpenTimeTicks = (openTimesArray.TakeLast(1).Last() + kLineTimespan),
                    Current = (decimal)latestPrice,
                    Id = 0,
                    Signal = (int)signal
                };
            }
        }



        /// <summary>
        /// Calc_SimpleMovingAverage"
        /// Perform Simple Moving Average on price input
        /// Accelerated by GPU and transformed into a 1D Mempory buffer response
        /// </summary>
        /// <param name="accel"></param>
        /// <param name="prices"></param>
        /// <param name="stripeSize"> the number of preceding points of the price curve that moving average will be applied to</param>
        /// <returns></returns>
        public MemoryBuffer1D<float, Stride1D.Dense> Calc_SimpleMovingAverage(Accelerator accel, MemoryBuffer1D<float, Stride1D.Dense> prices, int stripeSize)
        {
            // Only stripeSize is tested. A window longer than the input still works because the
            // kernel clips each window at index 0.
            if (stripeSize < 3)
            {
                throw new Exception($"SMA: Too small of a window, size needs to be greater than {stripeSize}, size given was {prices.Length}");
            }
            var outputResults = accel.Allocate1D<float>(prices.Length);
            // This kernel is kept in its own field, apart from the weighted one, and is loaded on
            // first use.
            if (htSMAKernal == null)
            {
                htSMAKernal = accel.LoadAutoGroupedStreamKernel<Index1D, int, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>(
                       gpu_CalcSimpleMovingAvg);
            }

            var numThreads = Math.Min(accel.MaxNumThreads, prices.IntExtent.X);
            // Same band scheme as the weighted average: numGroups becomes the number of
            // consecutive elements each index handles, and the +1 covers any remainder.
            var numGroups = (prices.IntExtent.X / numThreads) + 1;
            htSMAKernal(numThreads, numGroups, stripeSize, prices, outputResults);
            accel.DefaultStream.Synchronize();

            return outputResults;
        }

        /// <summary>
        /// Each output is the plain mean of the values from c-windowSize through c, clipped at 0,
        /// so an unclipped window spans windowSize+1 values. Example: windowSize 3 at c=5 averages
        /// positions 2 to 5 with a divisor of 4.
        /// </summary>
        protected static void gpu_CalcSimpleMovingAvg(Index1D index, int bandSize, int windowSize, ArrayView1D<float, Stride1D.Dense> input, ArrayView1D<float, Stride1D.Dense> output)
        {
            var start = index.X * bandSize;
            var end = start + bandSize;
            if (end > input.IntExtent.X)
                end = input.IntExtent.X;

            for (var c = start; c < end; c++)
            {
                var ws = c - windowSize;

                if (ws < 0)
                    ws = 0;

                float arrayVal = input[new Index1D(ws)];
                // total counts the values summed, starting at 1 for the first value read.
                float total = 1;

                for (var x = ws + 1; x <= c; x++)
                {
                    arrayVal += input[new Index1D(x)];
                    total++;
                }
                output[new Index1D(c)] = arrayVal / total;
            }
        }





        /// <summary>
        /// Get RSI Prediction Strength"
        /// RSI 'Hilbert Transform'  prediction using trend-strength modulated to price trend
        /// </summary>
        /// <param name="ml"></param>
        /// <param name="accel"></param>
        /// <param name="symbol"></param>
        /// <param name="prices"></param>
        /// <param name="windowSize"></param>
        /// <returns></returns>
        public BotTickerPrediction GetRSIPredictionStrength(MLContext ml, Accelerator accel, string symbol, int windowSize,
            MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices,
            MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes,
            MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            // windowSize is passed unchanged here, with no minimum applied as in the
            // moving-average methods.
            using (var tmpResult = Calc_RSIndex(accel, windowSize, prices))
            {

                BotTickerPredictionSignal signal = BotTickerPredictionSignal.Neutral;
                var rsiArray = tmpResult.GetAsArray1D();
                var openTimesArray = openTimes.GetAsArray1D();
                float latestPrice = prices.GetAsArray1D().TakeLast(1).Last();
                var openTimesArrayLimited = openTimesArray.TakeLast(2);
                var kLineTimespan = openTimesArrayLimited.Last() - openTimesArrayLimited.First();
                // Only the index at the newest position is used.
                float rsi = rsiArray.Last();
                float priceGuess = latestPrice;
                // Above 70 gives Sell and below 30 gives Buy; values from 30 to 70 inclusive stay
                // Neutral, with the guess equal to the last price. The shift grows with distance
                // from the middle: RSI 80 gives latestPrice*(1-0.8*SIGNAL_SIZE), and RSI 20 gives
                // latestPrice*(1+0.8*SIGNAL_SIZE).
                if (rsi > 70)
                {
                    signal = BotTickerPredictionSignal.Sell;
                    priceGuess = latestPrice * (1 - rsi * SIGNAL_SIZE / 100);
                }
                else if (rsi < 30)
                {
                    signal = BotTickerPredictionSignal.Buy;
                    priceGuess = latestPrice * (1 + (100 - rsi) * SIGNAL_SIZE / 100);
                }

                return new BotTickerPrediction()
                {
                    Prediction = (decimal)priceGuess,
                    Symbol = symbol,
                    OpenTimeTicks = (openTimesArray.TakeLast(1).Last() + kLineTimespan),
                    Current = (decimal)latestPrice,
                    Id = 0,
                    Signal = (int)signal
                };
            }
        }

        public BotTickerPrediction GetRSIPredictionStrengthVolume(MLContext ml, Accelerator accel, string symbol, int windowSize,
            MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices,
            MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes,
            MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            // The index is computed over volume rather than prices, while the guess still scales
            // the last value of prices.
            using (var tmpResult = Calc_RSIndex(accel, windowSize, volume))
            {

                BotTickerPredictionSignal signal = BotTickerPredictionSignal.Neutral;
                var rsiArray = tmpResult.GetAsArray1D();
                var openTimesArray = openTimes.GetAsArray1D();
                float latestPrice = prices.GetAsArray1D().TakeLast(1).Last();
                var openTimesArrayLimited = openTimesArray.TakeLast(2);
                var kLineTimespan = openTimesArrayLimited.Last() - openTimesArrayLimited.First();
                float rsi = rsiArray.Last();
                float priceGuess = latestPrice;
                // The mapping is reversed from the price version: above 70 gives Buy and below 30
                // gives Sell. Both branches scale by rsi/100, so RSI 80 gives
                // latestPrice*(1+0.8*SIGNAL_SIZE) and RSI 20 gives
                // latestPrice*(1-0.2*SIGNAL_SIZE).
                if (rsi > 70)
                {
                    signal = BotTickerPredictionSignal.Buy;
                    priceGuess = latestPrice * (1 + rsi / 100 * SIGNAL_SIZE);
                }
                else if (rsi < 30)
                {
                    signal = BotTickerPredictionSignal.Sell;
                    priceGuess = latestPrice * (1 - rsi / 100 * SIGNAL_SIZE);
                }

                return new BotTickerPrediction()
                {
                    Prediction = (decimal)priceGuess,
                    Symbol = symbol,
                    OpenTimeTicks = (openTimesArray.TakeLast(1).Last() + kLineTimespan),
                    Current = (decimal)latestPrice,
                    Id = 0,
                    Signal = (int)signal
                };
            }
        }

        /// <summary>
        /// Calc_RSIndex"
        /// Perform RSI 'Hilber Transform' on price input
        /// Accelerated by GPU and transformed into a 1D Mempory buffer response
        /// </summary>
        /// <param name="accel"></param>
        /// <param name="windowSize"></param>
        /// <param name="prices"></param>
        /// <returns></returns>
        public MemoryBuffer1D<float, Stride1D.Dense> Calc_RSIndex(Accelerator accel, int windowSize, MemoryBuffer1D<float, Stride1D.Dense> prices)
        {
            // The length is tested against the RSI_WINDOW_SIZE member, while the kernel's window
            // comes from the windowSize argument.
            if (prices.Length < RSI_WINDOW_SIZE)
            {
                throw new Exception($"RSI: Too small of a window, size needs to be greater than {RSI_WINDOW_SIZE}, size given was {prices.Length}");
            }
            var outputResults = accel.Allocate1D<float>(prices.Length);
            if (htRSIKernal == null)
            {
                htRSIKernal = accel.LoadAutoGroupedStreamKernel<Index1D, int, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>(
                       gpuPara_RSI);
            }

            var numThreads = Math.Min(accel.MaxNumThreads, prices.IntExtent.X);
            var numGroups = (prices.IntExtent.X / numThreads) + 1;
            // The windowSize argument becomes the kernel's window, and numGroups becomes the band
            // length each index processes.
            htRSIKernal(numThreads, numGroups, windowSize, prices, outputResults);
            accel.DefaultStream.Synchronize();

            return outputResults;
        }

        /// <summary>
        /// gpuPara_RSI
        /// Kernal for the RSI Algo
        /// NOTE: needs to be a static
        /// </summary>
        /// <param name="index"></param>
        /// <param name="bandSize"></param>
        /// <param name="windowSize"> the number of preceding points of the price curve that the index will be applied to</param>
        /// <param name="input"></param>
        /// <param name="output"></param>
        protected static void gpuPara_RSI(Index1D index, int bandSize, int windowSize, ArrayView1D<float, Stride1D.Dense> input, ArrayView1D<float, Stride1D.Dense> output)
        {
            // For each position c, the kernel sums the rises and the falls between consecutive
            // values in the window ending at c and turns their averages into an index from 0 to
            // 100.
            var start = index.X * bandSize;
            var end = start + bandSize;
            if (end > input.IntExtent.X)
                end = input.IntExtent.X;

            for (var c = start; c < end; c++)
            {
                // Starting at c-windowSize gives up to windowSize differences; near the start the
                // window is cut at 0 and holds fewer.
                var ws = c - windowSize;

                if (ws < 0)
                    ws = 0;

                float gain = 0;
                float loss = 0;

                float prev = input[new Index1D(ws)];

                for (var x = ws + 1; x <= c; x++)
                {
                    float _price = input[new Index1D(x)];

                    float diff = _price - prev;

                    // A zero difference takes the loss branch but adds nothing, so loss stays zero
                    // or negative.
                    if (diff > 0)
                        gain += diff;
                    else
                        loss += diff;

                    prev = _price;
                }

                // range is the number of differences taken, which is 0 only at c=0.
                int range = c - ws;
                // Example with windowSize 3 at c=3 over 10, 12, 11, 14: the differences +2, -1 and
                // +3 give gain 5 and loss -1. The averages are 5/3 and 1/3, the ratio is 5, and
                // the result is 100-100/6, about 83.3.
                float avgGain = range > 0 ? gain / range : 0;
                float avgLoss = range > 0 ? -loss / range : 0; //...this is previously loss which is decreasing
                // When there are no losses, the division is skipped. Any gain then gives the
                // top value of 100, and a window with neither gains nor losses gives 0. The
                // output therefore stays within 0 to 100.
                output[c] = avgLoss == 0 ? (avgGain > 0 ? 100 : 0) : 100 - (100 / (1 + avgGain / avgLoss));
            }
        }



        /// <summary>
        /// Get Hilbert Transform Price Trend Prediction"
        /// Preform the 'Hilbert Transform' (HT) of price curve
        /// </summary>
        /// <param name="ml"></param>
        /// <param name="accel"></param>
        /// <param name="symbol"></param>
        /// <param name="prices"></param>
        /// <returns></returns>
        public BotTickerPrediction GetHTTrendPredictionPrice(MLContext ml, Accelerator accel, string symbol, int minDecisionRounds,
            MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices,
            MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes,
            MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {

            BotTickerPredictionSignal signal = BotTickerPredictionSignal.Neutral;
            // The device buffer from Calc_HTTrendline is disposed by the using block after the
            // trend values are copied to the host.
            using (var tmpResult = Calc_HTTrendline(accel, prices))
            {

                var trendArray = tmpResult.GetAsArray1D();
                var openTimesArray = openTimes.GetAsArray1D();
                float latestPrice = prices.GetAsArray1D().TakeLast(1).Last();
                // The guess starts as the newest trend value, and both branches below replace it
                // with a scaled price.
                float priceGuess = trendArray.TakeLast(1).Last();
                // absObs is the largest magnitude over the whole trend series, so the newest value
                // divided by it lies between -1 and 1.
                var absObs = trendArray.Max(m => Math.Abs(m));
                // Taking at least 2 trailing values guarantees at least one difference, so Average
                // has input.
                var trendArrayLimited = trendArray.TakeLast(minDecisionRounds < 2 ? 2 : minDecisionRounds);
                var hillDifferences = trendArrayLimited.Zip(trendArrayLimited.Skip(1), (x, y) => y - x);
                // The mean of consecutive differences equals (last-first)/(count-1), so only the
                // ends of the slice decide the sign. Example: 4, 5, 7 gives differences 1 and 2,
                // an average of 1.5, and Buy.
                if (hillDifferences.Average() > 0)
                {
                    signal = BotTickerPredictionSignal.Buy;
                    // Example: with absObs 10 and a newest trend value of 7, the guess is
                    // latestPrice*(1+0.7*SIGNAL_SIZE).
                    priceGuess = latestPrice * (1 + priceGuess / absObs * SIGNAL_SIZE);
                }
                else
                {
                    // A zero average, meaning the slice ends are equal, also lands here as Sell,
                    // and the same ratio is subtracted instead of added.
                    signal = BotTickerPredictionSignal.Sell;
                    priceGuess = latestPrice * (1 - priceGuess / absObs * SIGNAL_SIZE);
                }

                var openTimesArrayLimited = openTimesArray.TakeLast(2);
                var kLineTimespan = openTimesArrayLimited.Last() - openTimesArrayLimited.First();
                return new BotTickerPrediction()
                {
                    Prediction = (decimal)priceGuess,
                    Symbol = symbol,
                    OpenTimeTicks = (openTimesArray.TakeLast(1).Last() + kLineTimespan),
                    Current = (decimal)latestPrice,
                    Id = 0,
                    Signal = (int)signal
                };
            }
        }
    }
}
