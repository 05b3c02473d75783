/*
 * Produces next-bar price forecasts for a symbol from GPU-resident candle buffers, one method per
 * indicator: MACD, Bollinger Bands, rate of change, on-balance volume, VWAP bands and a weighted
 * moving average. Each Get...Prediction method copies the buffers it needs into host arrays and
 * reduces the indicator to a Buy, Sell or Neutral signal. It then moves the last price up or down
 * by a fraction tied to SIGNAL_SIZE. Calc_VWAP and its kernel gpu_CalcVWAP supply the VWAP series,
 * and the compiled kernel is cached in a shared field on first use. Every result projects the next
 * bar's open time by adding the gap between the last two open times to the last one.
 */
using MelriVel.Data;
using ILGPU;
using ILGPU.Runtime;
using Microsoft.ML;
using Microsoft.ML.Data;
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq;
using static ILGPU.Runtime.MemoryBuffer;


namespace MelriVel.Services
{
    public partial class CalculusService
    {
        public BotTickerPrediction GetMACDPrediction(MLContext ml, Accelerator accel, string symbol, int minDecisionRounds, MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices, MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes, MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            BotTickerPredictionSignal signal = BotTickerPredictionSignal.Neutral;
            (var macd, var signalLine, var histogram) = Calc_MACD(accel, prices, 0, 12, 26, 9);
            var histogram_data = histogram.GetAsArray1D();

            var lastPrice = prices.GetAsArray1D().Last();
            var currPrice = lastPrice;
            var currhistogram = histogram_data.Last();

            // Normalises the latest histogram value by price and clamps it to ±SIGNAL_SIZE. For
            // example, histogram 0.5 at price 100 gives 0.005. A price of zero or below yields 0,
            // so the signal stays Neutral.
            var estSignalSize = Math.Clamp(((lastPrice > 0f) ? (currhistogram / lastPrice) : 0f), -SIGNAL_SIZE, SIGNAL_SIZE);
            // Signals fire only when the normalised histogram magnitude exceeds this fixed 0.1%
            // cutoff.
            var threshold = 0.001F;

            // This needs at least two histogram values; with one, the index [1] below throws.
            var lastHistogram = histogram_data.TakeLast(2).ToArray();
            // True when the latest histogram value is larger than the one before it.
            var Falling = lastHistogram[0] < lastHistogram[1];

            // With estSignalSize 0.005 and Falling true, this becomes Buy and the prediction is
            // 100 * 1.005 = 100.5, provided SIGNAL_SIZE is at least 0.005.
            if (Math.Abs(estSignalSize) > threshold)
            {
                if (estSignalSize > 0 & Falling == true)
                {
                    signal = BotTickerPredictionSignal.Buy;                    
                    currPrice += currPrice * estSignalSize;
                }
                else if (estSignalSize < 0 && Falling == false)
                {
                    signal = BotTickerPredictionSignal.Sell;                    
                    currPrice += currPrice * estSignalSize;

                }
            }

            macd.Dispose();
            signalLine.Dispose();
            histogram.Dispose();

            // Casting NaN or infinity to decimal throws OverflowException, so both prices are
            // forced finite before the decimal conversions in the return.
            if (!float.IsFinite(lastPrice))
            {
                lastPrice = 0f;
            }
            if (!float.IsFinite(currPrice))
            {
                currPrice = lastPrice;
            }

            // Adds the spacing of the last two open times to the last open to project the next
            // bar. For example, opens 1000 and 1060 give 1120. With a single bar the gap is 0.
            var timeOpen = openTimes.GetAsArray1D().TakeLast(2);
            var timeTimeSpan = timeOpen.Last() - timeOpen.First();     
            // Signal is stored as the enum's integer value.
            return new BotTickerPrediction { Prediction = (decimal)currPrice, Symbol = symbol, OpenTimeTicks = openTimes.GetAsArray1D().Last() + timeTimeSpan, Current = (decimal)lastPrice, Signal = (int)signal };
        }

        public BotTickerPrediction GetBollingerBandsPrediction(MLContext ml, Accelerator accel, string symbol, int minDecisionRounds, MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices, MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes, MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            // The band window is never shorter than 20 bars, whatever minDecisionRounds is.
            var window = Math.Max(minDecisionRounds, 20);
            using var sma = Calc_SimpleMovingAverage(accel, prices, window);
            var sma_data = sma.GetAsArray1D();
            var price_data = prices.GetAsArray1D();
            var openTimes_data = openTimes.GetAsArray1D();
            var lastPrice = price_data.Last();
            var currSma = sma_data.Last();

            // The standard deviation divides by the sample count rather than count minus one. It
            // is taken around the mean of these last window prices, not around the SMA buffer's
            // last value.
            var stdValues = price_data.TakeLast(window).ToArray();
            var sma_mean = stdValues.Average();
            var std = (float)Math.Sqrt(stdValues.Average(p => (p - sma_mean) * (p - sma_mean)));
            // The bands sit two standard deviations either side of the SMA.
            var upper = currSma + 2f * std;
            var lower = currSma - 2f * std;

            var signal = BotTickerPredictionSignal.Neutral;
            var prediction = lastPrice;

            // std > 0 keeps a flat price series Neutral even when float rounding puts the price
            // just outside a zero-width band.
            if (lastPrice < lower && std > 0f)
            {
                signal = BotTickerPredictionSignal.Buy;
                // This is the relative distance below the lower band, capped at 1. For example,
                // lower 95 and price 90 give 5/95 ≈ 0.053, so the price is scaled by 1 +
                // SIGNAL_SIZE * 1.053.
                var overshoot = Math.Min((lower - lastPrice) / lower, 1f);
                prediction = lastPrice * (1f + SIGNAL_SIZE * (1f + overshoot));
            }
            else if (lastPrice > upper && std > 0f)
            {
                signal = BotTickerPredictionSignal.Sell;
                // This mirrors the Buy case: the relative distance above the upper band, capped at
                // 1, shrinks the prediction by up to twice SIGNAL_SIZE.
                var overshoot = Math.Min((lastPrice - upper) / upper, 1f);
                prediction = lastPrice * (1f - SIGNAL_SIZE * (1f + overshoot));
            }

            var timeOpen = openTimes_data.TakeLast(2);
            var timeTimeSpan = timeOpen.Last() - timeOpen.First();
            return new BotTickerPrediction { Prediction = (decimal)prediction, Symbol = symbol, OpenTimeTicks = openTimes_data.Last() + timeTimeSpan, Current = (decimal)lastPrice, Signal = (int)signal };
        }

        public BotTickerPrediction GetRateOfChangePrediction(MLContext ml, Accelerator accel, string symbol, int minDecisionRounds, MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices, MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes, MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            var price_data = prices.GetAsArray1D();
            var openTimes_data = openTimes.GetAsArray1D();
            var lastPrice = price_data.Last();
            // The lookback is at least one bar.
            var window = Math.Max(minDecisionRounds, 1);
            // Compares against the price window bars back. When the series is too short, it falls
            // back to the first price.
            var previousPrice = price_data.Length > window ? price_data[price_data.Length - 1 - window] : price_data.First();
            // This is the percent change, with 0 when the older price is zero. For example, 100 →
            // 102 gives roc 2.
            var roc = previousPrice != 0f ? (lastPrice - previousPrice) / previousPrice * 100f : 0f;

            var signal = BotTickerPredictionSignal.Neutral;
            var prediction = lastPrice;

            // Any non-zero change produces a signal, so only an exactly unchanged price stays
            // Neutral.
            if (roc > 0f)
            {
                signal = BotTickerPredictionSignal.Buy;
                // A 5% move saturates the overshoot. roc 2 gives 0.4, so the prediction is
                // lastPrice * (1 + SIGNAL_SIZE * 1.4).
                var overshoot = Math.Min(Math.Abs(roc) / 5f, 1f);
                prediction = lastPrice * (1f + SIGNAL_SIZE * (1f + overshoot));
            }
            else if (roc < 0f)
            {
                signal = BotTickerPredictionSignal.Sell;
                var overshoot = Math.Min(Math.Abs(roc) / 5f, 1f);
                prediction = lastPrice * (1f - SIGNAL_SIZE * (1f + overshoot));
            }

            var timeOpen = openTimes_data.TakeLast(2);
            var timeSpan = timeOpen.Last() - timeOpen.First();
            return new BotTickerPrediction { Prediction = (decimal)prediction, Symbol = symbol, OpenTimeTicks = openTimes_data.Last() + timeSpan, Current = (decimal)lastPrice, Signal = (int)signal };
        }

        public BotTickerPrediction GetOBVPrediction(MLContext ml, Accelerator accel, string symbol, int minDecisionRounds, MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices, MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes, MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            var price_data = prices.GetAsArray1D();
            var volume_data = volume.GetAsArray1D();
            var openTimes_data = openTimes.GetAsArray1D();
            var lastPrice = price_data.Last();

            // Builds on-balance volume: a running total that adds the bar's volume on an up close,
            // subtracts it on a down close, and carries it over when the close is unchanged. This
            // needs volume to be at least as long as prices.
            var obv = new float[price_data.Length];
            obv[0] = 0f;
            for (var i = 1; i < price_data.Length; i++)
            {
                if (price_data[i] > price_data[i - 1])
                {
                    obv[i] = obv[i - 1] + volume_data[i];
                }
                else if (price_data[i] < price_data[i - 1])
                {
                    obv[i] = obv[i - 1] - volume_data[i];
                }
                else
                {
                    obv[i] = obv[i - 1];
                }
            }

            var emaWindow = Math.Max(minDecisionRounds, 10);
            // The host OBV array is uploaded so the EMA helper can run on the accelerator. Both
            // buffers are released when the method exits.
            using var obvBuffer = accel.Allocate1D(obv);
            using var obvEma = Calc_ExponentialMovingAverage(accel, obvBuffer, emaWindow);
            var obvEma_data = obvEma.GetAsArray1D();

            var lastObv = obv.Last();
            var lastObvEma = obvEma_data.Last();
            // The horizon is at least 3 bars but never longer than the series.
            var horizon = Math.Min(Math.Max(minDecisionRounds, 3), obv.Length);
            // With 100 bars and horizon 3, this is obv[99] - obv[97], the OBV change over the last
            // two steps.
            var obvSlope = obv[obv.Length - 1] - obv[obv.Length - horizon];

            var signal = BotTickerPredictionSignal.Neutral;
            var prediction = lastPrice;
            var denom = Math.Abs(lastObvEma);
            // This is the relative gap between OBV and its EMA, capped at 1. It is 0 when the EMA
            // is exactly zero, which avoids dividing by it.
            var overshoot = (denom > 0f) ? Math.Min(Math.Abs(lastObv - lastObvEma) / denom, 1f) : 0f;

            // A signal needs both conditions to agree: OBV on the same side of its EMA as the
            // direction of its recent slope. Otherwise the result stays Neutral.
            if (lastObv > lastObvEma && obvSlope > 0f)
            {
                signal = BotTickerPredictionSignal.Buy;
                prediction = lastPrice * (1f + SIGNAL_SIZE * (1f + overshoot));
            }
            else if (lastObv < lastObvEma && obvSlope < 0f)
            {
                signal = BotTickerPredictionSignal.Sell;
                prediction = lastPrice * (1f - SIGNAL_SIZE * (1f + overshoot));
            }

            var timeOpen = openTimes_data.TakeLast(2);
            var timeSpan = timeOpen.Last() - timeOpen.First();
            return new BotTickerPrediction { Prediction = (decimal)prediction, Symbol = symbol, OpenTimeTicks = openTimes_data.Last() + timeSpan, Current = (decimal)lastPrice, Signal = (int)signal };
        }

        public BotTickerPrediction GetVWAPPrediction(MLContext ml, Accelerator accel, string symbol, int minDecisionRounds, MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices, MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes, MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            // The VWAP window is at least 20 bars.
            var window = Math.Max(minDecisionRounds, 20);
            using var vwap = Calc_VWAP(accel, prices, highPrices, lowPrices, volume, window);
            var vwap_data = vwap.GetAsArray1D();
            var price_data = prices.GetAsArray1D();
            var high_data = highPrices.GetAsArray1D();
            var low_data = lowPrices.GetAsArray1D();
            var volume_data = volume.GetAsArray1D();
            var openTimes_data = openTimes.GetAsArray1D();

            var lastPrice = price_data.Last();
            var currVwap = vwap_data.Last();
            // The deviation loop covers the last window bars, or the whole series when it is
            // shorter.
            var starti = Math.Max(price_data.Length - window, 0);

            var numerator = 0f;
            var denominator = 0f;
            for (var i = starti; i < price_data.Length; i++)
            {
                // The typical price is the mean of high, low and close, matching the formula used
                // by the kernel.
                var typicalPrice = (high_data[i] + low_data[i] + price_data[i]) / 3f;
                var deviation = typicalPrice - currVwap;
                // This builds a volume-weighted variance of typical price around the latest VWAP
                // value. Bars with higher volume pull the band width more.
                numerator += volume_data[i] * deviation * deviation;
                denominator += volume_data[i];
            }

            // With zero total volume the width is 0, and the std > 0 checks below keep the signal
            // Neutral.
            var std = denominator > 0f ? (float)Math.Sqrt(numerator / denominator) : 0f;
            var upper = currVwap + 2f * std;
            var lower = currVwap - 2f * std;

            var signal = BotTickerPredictionSignal.Neutral;
            var prediction = lastPrice;

            if (lastPrice < lower && std > 0f)
            {
                signal = BotTickerPredictionSignal.Buy;
                // The band logic and overshoot scaling follow the Bollinger method, with the VWAP
                // line as the centre.
                var overshoot = Math.Min((lower - lastPrice) / lower, 1f);
                prediction = lastPrice * (1f + SIGNAL_SIZE * (1f + overshoot));
            }
            else if (lastPrice > upper && std > 0f)
            {
                signal = BotTickerPredictionSignal.Sell;
                var overshoot = Math.Min((lastPrice - upper) / upper, 1f);
                prediction = lastPrice * (1f - SIGNAL_SIZE * (1f + overshoot));
            }

            var timeOpen = openTimes_data.TakeLast(2);
            var timeSpan = timeOpen.Last() - timeOpen.First();
            return new BotTickerPrediction { Prediction = (decimal)prediction, Symbol = symbol, OpenTimeTicks = openTimes_data.Last() + timeSpan, Current = (decimal)lastPrice, Signal = (int)signal };
        }

        public MemoryBuffer1D<float, Stride1D.Dense> Calc_VWAP(Accelerator accel, MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices, MemoryBuffer1D<float, Stride1D.Dense> volume, int windowSize)
        {
            // The output buffer has one slot per price and is returned to the caller, who owns and
            // must dispose it.
            var data = accel.Allocate1D<float>(prices.Length);
            
            // The kernel is compiled on the first call and then reused through this shared field
            // for all later calls.
            if (htVWAPKernal == null)
            {
                htVWAPKernal = accel.LoadAutoGroupedStreamKernel<Index1D, int, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>(gpu_CalcVWAP);
            }

            // The thread count never exceeds the series length. Each thread handles a contiguous
            // band of bandSize elements.
            var maxThreads = Math.Min(accel.MaxNumThreads, prices.IntExtent.X);
            // The +1 makes the bands cover every element when the length doesn't divide evenly.
            // For example, length 10 with 10 threads gives bandSize 2. Threads 5 to 9 then start
            // at index 10 or later, and the kernel clips them to empty ranges.
            var bandSize = prices.IntExtent.X / maxThreads + 1;
            htVWAPKernal((Index1D)maxThreads, bandSize, windowSize, prices, highPrices, lowPrices, volume, data);
            // The kernel launch is asynchronous, so the method waits here before handing the
            // buffer back for host reads.
            accel.DefaultStream.Synchronize();
            return data;           
        }

        static protected void gpu_CalcVWAP(Index1D index, int bandSize, int windowSize, ArrayView1D<float, Stride1D.Dense> prices, ArrayView1D<float, Stride1D.Dense> highPrices, ArrayView1D<float, Stride1D.Dense> lowPrices, ArrayView1D<float, Stride1D.Dense> vol, ArrayView1D<float, Stride1D.Dense> output)
        {
            var i = index.X * bandSize;
            var endi = i + bandSize;

            // This clips the last bands to the array end, as bands are sized with slack.
            if (endi > prices.IntExtent.X)
            {
                endi = prices.IntExtent.X;
            }
            for (var ii = i; ii < endi; ii++)
            {
                // The window is inclusive at both ends, so it spans windowSize + 1 bars. For
                // example, windowSize 20 at ii 30 covers indices 10 to 30, and earlier bars use a
                // shorter window starting at 0.
                var startWindow = ii - windowSize;
                if (startWindow < 0)
                {
                    startWindow = 0;
                }

                var totVolPrc = 0f;
                var totVol = 0f;

                for (var wi = startWindow; wi <= ii; wi++)
                {
                    var typicalPrice = (highPrices[wi] + lowPrices[wi] + prices[wi]) / 3f;
                    totVolPrc += (typicalPrice * vol[wi]);
                    totVol += vol[wi];
                }

                // When the window has no volume, the close price is written in place of a VWAP.
                var use = prices[ii];
                if (totVol > 0f)
                {
                    use = totVolPrc / totVol;
                }

                output[ii] = use;
            }
        }

        public BotTickerPrediction GetWMAPrediction(MLContext ml, Accelerator accel, string symbol, int minDecisionRounds, MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices, MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes, MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            BotTickerPredictionSignal signal = BotTickerPredictionSignal.Neutral;

            // The weighted moving average window is at least 3 bars.
            using var wmaPredicton = Calc_WeightedMovingAverage(accel, prices, minDecisionRounds < 3 ? 3 : minDecisionRounds);
            var data = wmaPredicton.GetAsArray1D();
            var lastPrice = prices.GetAsArray1D().Last();
            var curr = lastPrice;
            
            // This compares the last two WMA values. A rising WMA gives Buy; anything else,
            // including equal values, gives Sell. This method never returns Neutral.
            if (data.TakeLast(2).First() < data.Last())
            {
                signal = BotTickerPredictionSignal.Buy;
                // The prediction moves by exactly SIGNAL_SIZE of the last price, with no scaling
                // by signal strength.
                curr += curr * SIGNAL_SIZE;
            }
            else
            {
                signal = BotTickerPredictionSignal.Sell;
                curr -= curr * SIGNAL_SIZE;
            }

            var timeOpen = openTimes.GetAsArray1D().TakeLast(2);
            var timeTimeSpan = timeOpen.Last() - timeOpen.First();
            return new BotTickerPrediction { Prediction = (decimal)curr, Symbol = symbol, OpenTimeTicks = openTimes.GetAsArray1D().Last() + timeTimeSpan, Current = (decimal)lastPrice, Signal = (int)signal };
        }

    }
}
