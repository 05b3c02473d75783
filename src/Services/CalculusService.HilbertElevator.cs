/*
 * Turns candle series held in accelerator buffers into next-candle predictions with a price, a buy
 * or sell signal and a timestamp. One group of methods builds a cycle-adaptive trendline of prices
 * or volume. Calc_HTTrendline copies the series to the host, runs CalcHTTrendlineHost over it and
 * copies the result back into a new buffer. The other group builds an elevator series with a GPU
 * kernel through Calc_Elevator and scales its last value by the high-low price range. Each
 * prediction method disposes the buffer it gets back, reads only the last values, and sets the
 * predicted open time one candle interval past the last open time.
 */
using Microsoft.ML;
using ILGPU.Runtime;
using MelriVel.Data;
using MelriVel.Services;
using ILGPU;

namespace MelriVel.Services
{
    public partial class CalculusService
    {
        /// <summary>
        /// Predicts from the trendline of the volume series, choosing the direction by the mean
        /// step of its last lookback values. Only prices, openTimes and volume are read. The trend
        /// buffer is disposed when the method returns.
        /// </summary>
        public BotTickerPrediction GetHTTrendPredictionVolume(MLContext ml,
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

            var prediction = BotTickerPredictionSignal.Neutral;

            using var trend = Calc_HTTrendline(accel, volume);

            var trendArray = trend.GetAsArray1D();
            var openTimesArray = openTimes.GetAsArray1D();

            var currentPrice = prices.GetAsArray1D().Last();
            var currentTrend = trendArray.Last();
            // Dividing by the largest absolute trend value puts currentTrend / maxTrend in [-1,
            // 1]. A too-short input leaves the trendline all zeros, so the 0.0001f floor avoids
            // dividing by zero; the ratio is then 0 and the price is passed on unchanged.
            var maxTrend = trendArray.Max(m => Math.Abs(m));
            if (maxTrend == 0)
                maxTrend = 0.0001f;

            // At least two values are needed to form one difference, so values below 2 are raised
            // to 2.
            var lookback = minDecisionRounds < 2 ? 2 : minDecisionRounds;


            // Zipping the last lookback values with themselves shifted by one gives lookback - 1
            // consecutive differences, whose mean equals (last - first) / (lookback - 1). Example:
            // trend tail 1, 3, 4 with lookback 3 gives differences 2 and 1, mean 1.5. With fewer
            // than two trend values the zipped sequence is empty and Average throws.
            var avgTrendSlope = trendArray
                .TakeLast(lookback)
                .Zip(trendArray.TakeLast(lookback).Skip(1), (x, y) => y - x)
                .Average();

            // Only a strictly positive mean step gives Buy; zero or negative gives Sell, so
            // Neutral is never returned.
            if (avgTrendSlope > 0)
            {
                prediction = BotTickerPredictionSignal.Buy;
                // Example: price 100, currentTrend 5, maxTrend 10 gives ratio 0.5 and a prediction
                // of 100 * (1 + 0.5 * SIGNAL_SIZE). The Sell branch subtracts the same scaled
                // ratio instead.
                currentPrice = currentPrice * (1 + (currentTrend / maxTrend) * SIGNAL_SIZE);
            }
            else
            {
                prediction = BotTickerPredictionSignal.Sell;
                currentPrice = currentPrice * (1 - (currentTrend / maxTrend) * SIGNAL_SIZE);
            }




            // The next open time is the last open time plus the last interval. Example: open times
            // 1000 and 1060 give 1060 + 60 = 1120. A single element makes the interval 0.
            var lastTwo = openTimesArray.TakeLast(2);
            var diffTick = (lastTwo.Last() - lastTwo.First());

            return new BotTickerPrediction
            {
                Prediction = (decimal)currentPrice,
                Symbol = symbol,
                OpenTimeTicks = openTimesArray.Last() + diffTick,
                Current = (decimal)prices.GetAsArray1D().Last(),
                Id = 0,
                Signal = (int)prediction
            };
        }

        // HT_Trend from prices
        public BotTickerPrediction GetHTTrendPredictionSlope(MLContext ml,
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
            // The trendline here is built from prices. The direction comes from the sign of the
            // latest trend value itself, not from a difference between values, so
            // minDecisionRounds is not read.
            using var trend = Calc_HTTrendline(accel, prices);

            var prediction = BotTickerPredictionSignal.Neutral;

            var trendArray = trend.GetAsArray1D();
            var openTimesArray = openTimes.GetAsArray1D();

            var currentPrice = prices.GetAsArray1D().Last();
            var currentTrend = trendArray.Last();
            var maxTrend = trendArray.Max(d => Math.Abs(d));
            if (maxTrend == 0)
                maxTrend = 0.0001f;

            var lastTwo = openTimesArray.TakeLast(2);
            var diffTick = (lastTwo.Last() - lastTwo.First());


            // currentTrend / maxTrend lies in [-1, 1] because maxTrend is the largest absolute
            // value, and it is 0 when the trendline is still all zeros.
            var slopeValue = currentTrend / maxTrend;
            var price = currentPrice;
            // A trend value of exactly zero, as on a too-short input, falls to Sell with the price
            // unchanged.
            if (currentTrend > 0)
            {
                prediction = BotTickerPredictionSignal.Buy;
                price = currentPrice * (1 + slopeValue * SIGNAL_SIZE);
            }
            else
            {
                prediction = BotTickerPredictionSignal.Sell;
                price = currentPrice * (1 - slopeValue * SIGNAL_SIZE);
            }

            return new BotTickerPrediction
            {
                Prediction = (decimal)price,
                Symbol = symbol,
                OpenTimeTicks = openTimesArray.Last() + diffTick,
                Current = (decimal)currentPrice,
                Id = 0,
                Signal = (int)prediction
            };
        }

        /// <summary>
        /// Same sign-based rule as GetHTTrendPredictionSlope, but the trendline is taken over the
        /// volume series while the predicted value is still scaled from the last price.
        /// </summary>
        public BotTickerPrediction GetHTTrendPredictionVolumeSlope(MLContext ml,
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
            using var trend = Calc_HTTrendline(accel, volume);

            var prediction = BotTickerPredictionSignal.Neutral;

            var trendArray = trend.GetAsArray1D();
            var openTimesArray = openTimes.GetAsArray1D();

            var currentPrice = prices.GetAsArray1D().Last();
            var currentTrend = trendArray.Last();
            var maxTrend = trendArray.Max(d => Math.Abs(d));
            if (maxTrend == 0)
                maxTrend = 0.0001f;

            var lastTwo = openTimesArray.TakeLast(2);
            var diffTick = (lastTwo.Last() - lastTwo.First());

            var slopeValue = currentTrend / maxTrend;
            var price = currentPrice;
            if (currentTrend > 0)
            {
                prediction = BotTickerPredictionSignal.Buy;
                price = currentPrice * (1 + slopeValue * SIGNAL_SIZE);
            }
            else
            {
                prediction = BotTickerPredictionSignal.Sell;
                price = currentPrice * (1 - slopeValue * SIGNAL_SIZE);
            }

            return new BotTickerPrediction
            {
                Prediction = (decimal)price,
                Symbol = symbol,
                OpenTimeTicks = openTimesArray.Last() + diffTick,
                Current = (decimal)currentPrice,
                Id = 0,
                Signal = (int)prediction
            };
        }

        /// <summary>
        /// Calculates the Hilbert Transform trendline of the given values.
        /// The result stays zero where there is not enough history.
        /// </summary>
        public MemoryBuffer1D<float, Stride1D.Dense> Calc_HTTrendline(Accelerator accel,
                                                                      MemoryBuffer1D<float, Stride1D.Dense> values)
        {

            var output = accel.Allocate1D<float>(values.Length);
            output.MemSetToZero();

            // Inputs no longer than HT_TRENDLINE_LOOKBACK_TOTAL get back the zeroed buffer. The
            // prediction methods rely on this, because their zero guard on maxTrend handles
            // exactly that case.
            if (values.Length <= HT_TRENDLINE_LOOKBACK_TOTAL)
                return output;

            var input = values.GetAsArray1D();
            var outTrend = new float[input.Length];

            CalcHTTrendlineHost(input, outTrend);

            // The caller owns the returned buffer and must dispose it. Waiting on the default
            // stream makes sure the copy has finished before a caller reads the buffer back.
            output.CopyFromCPU(outTrend);
            accel.DefaultStream.Synchronize();

            return output;
        }

        /// <summary>
        /// Runs sequentially on the CPU over the whole input. It keeps a 4-bar weighted smoothing,
        /// a chain of filter stages split by bar parity, and a cycle period estimate that sets how
        /// many bars the trend averages. Results go into output, which the caller supplies already
        /// zeroed.
        /// </summary>
        private static void CalcHTTrendlineHost(float[] input, float[] output)
        {
            int startIdx = HT_TRENDLINE_LOOKBACK_TOTAL;
            if (input.Length <= startIdx)
                return;

            int endIdx = input.Length;
            int outIdx = startIdx;
            // trailingIdx and today both start at 0. trailingIdx trails today and feeds the oldest
            // value back out of the running sums.
            int trailingIdx = startIdx - HT_TRENDLINE_LOOKBACK_TOTAL;
            int today = trailingIdx;

            // Prime the weighted moving average with the first three values
            float tempReal = input[today++];
            // periodSub is a plain sum and periodSum a weighted sum with weights 1, 2, 3 for the
            // first three values. Example: 10, 11, 12 give periodSub 33 and periodSum 10 + 22 + 36
            // = 68.
            float periodSub = tempReal;
            float periodSum = tempReal;
            tempReal = input[today++];
            periodSub += tempReal;
            periodSum += tempReal * 2.0f;
            tempReal = input[today++];
            periodSub += tempReal;
            periodSum += tempReal * 3.0f;
            float trailingValue = 0.0f;

            // Each step adds the new value with weight 4 and then subtracts periodSub, which
            // lowers every weight by one. That keeps a 1-2-3-4 weighting over the last four
            // values. Trace: after priming, adding x3 gives x0 + 2x1 + 3x2 + 4x3; subtracting x0 +
            // x1 + x2 + x3 leaves x1 + 2x2 + 3x3. The loop consumes 34 more values, so today
            // reaches 37.
            for (int warmup = 34; warmup != 0; warmup--)
            {
                tempReal = input[today++];
                periodSub += tempReal;
                periodSub -= trailingValue;
                periodSum += tempReal * 4.0f;
                trailingValue = input[trailingIdx++];
                periodSum -= periodSub;
            }

            // Three-slot ring buffers per filter stage, kept separately for even and odd bars, so
            // each stage compares against a value from its own parity.
            float[] detrenderOdd = new float[3],
                    detrenderEven = new float[3],
                    q1Odd = new float[3],
                    q1Even = new float[3],
                    jIOdd = new float[3],
                    jIEven = new float[3],
                    jQOdd = new float[3],
                    jQEven = new float[3];
            // hilbertIdx is shared by all eight buffers. Only even bars advance it, so each slot
            // of a parity buffer is rewritten every third call of that parity, which is six bars
            // apart.
            int hilbertIdx = 0;

            float prevDetrenderOdd = 0, prevDetrenderEven = 0, prevDetrenderInputOdd = 0, prevDetrenderInputEven = 0;
            float prevQ1Odd = 0, prevQ1Even = 0, prevQ1InputOdd = 0, prevQ1InputEven = 0;
            float prevJIOdd = 0, prevJIEven = 0, prevJIInputOdd = 0, prevJIInputEven = 0;
            float prevJQOdd = 0, prevJQEven = 0, prevJQInputOdd = 0, prevJQInputEven = 0;

            float period = 0, smoothPeriod = 0;
            float prevQ2 = 0, prevI2 = 0, re = 0, im = 0;
            float i1ForOddPrev2 = 0, i1ForOddPrev3 = 0, i1ForEvenPrev2 = 0, i1ForEvenPrev3 = 0;
            float trendPrev1 = 0, trendPrev2 = 0, trendPrev3 = 0;
            // 45 / atan(1) is 180 / pi, turning the radians from MathF.Atan into degrees.
            float rad2Deg = 45.0f / MathF.Atan(1.0f);

            // Builds the result as 0.0962 * value, minus the scaled value stored in this slot
            // three same-parity calls ago, minus the old prevOutput, plus 0.5769 * prevInput.
            // prevOutput keeps that 0.5769 * prevInput term, not the previous result. The slot and
            // both refs are then updated, and the sum is multiplied by adjustedPrevPeriod.
            static float HilbertStep(float[] buffer, int idx, float value, ref float prevOutput, ref float prevInput, float adjustedPrevPeriod)
            {
                float scaled = 0.0962f * value;
                float result = scaled - buffer[idx];
                buffer[idx] = scaled;
                result -= prevOutput;
                prevOutput = 0.5769f * prevInput;
                result += prevOutput;
                prevInput = value;
                return result * adjustedPrevPeriod;
            }

            for (; today < endIdx; today++)
            {
                // Scales the filter gain by the previous period. Example: period 20 gives 0.075 *
                // 20 + 0.54 = 2.04; on the first bar period is 0, giving 0.54.
                float adjustedPrevPeriod = 0.075f * period + 0.54f;
                float todayValue = input[today];
                periodSub += todayValue;
                periodSub -= trailingValue;
                periodSum += todayValue * 4.0f;
                trailingValue = input[trailingIdx++];
                // Taking 0.1 of periodSum while it still has weights 1 to 4 divides by their total
                // of 10, giving the weighted mean of the last four values. periodSum is then
                // shifted down for the next bar.
                float smoothedPrice = periodSum * 0.1f;
                periodSum -= periodSub;

                float detrender, q1, jI, jQ, q2, i2;
                // Even and odd bars use separate state, and the four stages feed one another:
                // smoothed price to detrender, detrender to q1, delayed detrender history to jI,
                // q1 to jQ.
                if (today % 2 == 0)
                {
                    detrender = HilbertStep(detrenderEven, hilbertIdx, smoothedPrice, ref prevDetrenderEven, ref prevDetrenderInputEven, adjustedPrevPeriod);
                    q1 = HilbertStep(q1Even, hilbertIdx, detrender, ref prevQ1Even, ref prevQ1InputEven, adjustedPrevPeriod);
                    jI = HilbertStep(jIEven, hilbertIdx, i1ForEvenPrev3, ref prevJIEven, ref prevJIInputEven, adjustedPrevPeriod);
                    jQ = HilbertStep(jQEven, hilbertIdx, q1, ref prevJQEven, ref prevJQInputEven, adjustedPrevPeriod);

                    // Advancing only here, after the even-bar calls, means an odd bar reuses the
                    // index of the even bar before it.
                    hilbertIdx++;
                    if (hilbertIdx == 3)
                        hilbertIdx = 0;

                    // Advance the phase of I2 and Q2 by 90 degrees
                    q2 = 0.2f * (q1 + jI) + 0.8f * prevQ2;
                    i2 = 0.2f * (i1ForEvenPrev3 - jQ) + 0.8f * prevI2;

                    // Even bars fill the odd-bar history and odd bars fill the even-bar history.
                    // The Prev3 value read on one parity is therefore a detrender written two
                    // opposite-parity bars earlier.
                    i1ForOddPrev3 = i1ForOddPrev2;
                    i1ForOddPrev2 = detrender;
                }
                else
                {
                    detrender = HilbertStep(detrenderOdd, hilbertIdx, smoothedPrice, ref prevDetrenderOdd, ref prevDetrenderInputOdd, adjustedPrevPeriod);
                    q1 = HilbertStep(q1Odd, hilbertIdx, detrender, ref prevQ1Odd, ref prevQ1InputOdd, adjustedPrevPeriod);
                    jI = HilbertStep(jIOdd, hilbertIdx, i1ForOddPrev3, ref prevJIOdd, ref prevJIInputOdd, adjustedPrevPeriod);
                    jQ = HilbertStep(jQOdd, hilbertIdx, q1, ref prevJQOdd, ref prevJQInputOdd, adjustedPrevPeriod);

                    // Advance the phase of I2 and Q2 by 90 degrees
                    q2 = 0.2f * (q1 + jI) + 0.8f * prevQ2;
                    i2 = 0.2f * (i1ForOddPrev3 - jQ) + 0.8f * prevI2;

                    i1ForEvenPrev3 = i1ForEvenPrev2;
                    i1ForEvenPrev2 = detrender;
                }

                // re and im are smoothed real and imaginary parts of the current (i2, q2) pair
                // multiplied by the conjugate of the previous pair. This needs prevI2 and prevQ2
                // before they are overwritten below.
                re = 0.2f * (i2 * prevI2 + q2 * prevQ2) + 0.8f * re;
                im = 0.2f * (i2 * prevQ2 - q2 * prevI2) + 0.8f * im;
                prevQ2 = q2;
                prevI2 = i2;

                // Estimate the period of the dominant cycle
                float prevPeriod = period;
                if (im != 0.0f && re != 0.0f)
                {
                    // The angle between consecutive pairs, in degrees, gives the cycle length as
                    // 360 / angle. Example: atan(im / re) = 0.1 rad is about 5.73 degrees, a
                    // period of about 62.8. If either part is exactly zero, the previous period is
                    // kept.
                    period = 360.0f / (MathF.Atan(im / re) * rad2Deg);
                }

                // The new period is held within 0.67 to 1.5 times the previous one, then within 6
                // to 50. Trace from the start: prevPeriod 0 makes both limits 0, so period becomes
                // 0, then 6, then 0.2 * 6 = 1.2. Next bar: the limits are 1.8 and 0.804, the floor
                // gives 6, and the smoothing gives 1.2 + 0.96 = 2.16, so the period climbs toward
                // 6.
                var limit = 1.5f * prevPeriod;
                if (period > limit)
                {
                    period = limit;
                }

                limit = 0.67f * prevPeriod;
                if (period < limit)
                {
                    period = limit;
                }

                if (period < 6.0f)
                {
                    period = 6.0f;
                }
                else if (period > 50.0f)
                {
                    period = 50.0f;
                }
                // Two exponential smoothings follow: period keeps 80% of its previous value and
                // smoothPeriod keeps 67% of its own.
                period = 0.2f * period + 0.8f * prevPeriod;
                smoothPeriod = 0.33f * period + 0.67f * smoothPeriod;

                // Average the input over the dominant cycle period
                int dcPeriod = (int)(smoothPeriod + 0.5f);
                // dcPeriod is smoothPeriod rounded half up, e.g. 15.6 gives 16. The window runs
                // back from today, and the idx >= 0 check drops positions before the start, so an
                // early window averages fewer values.
                int idx = today;
                float average = 0.0f;
                int count = 0;
                for (int i = 0; i < dcPeriod; i++)
                {
                    if (idx >= 0)
                    {
                        average += input[idx];
                        count++;
                    }
                    idx--;
                }

                // count is 0 only when dcPeriod is 0. That happens while smoothPeriod is below
                // 0.5, e.g. 0.33 * 1.2 = 0.396 on the first bar, and average then stays 0.
                if (count > 0)
                {
                    average /= count;
                }

                // Weighted combination of the current and the three previous averages
                var instantTrend = (4.0f * average + 3.0f * trendPrev1 + 2.0f * trendPrev2 + trendPrev3) / 10.0f;

                // The history holds raw averages, not past instantTrend values, so the 4-3-2-1
                // weighting applies to the last four averages.
                trendPrev3 = trendPrev2;
                trendPrev2 = trendPrev1;
                trendPrev1 = average;

                // Results are written consecutively from index startIdx, one per processed bar.
                // Positions not written keep the zeros they were created with.
                if (today >= startIdx)
                {
                    output[outIdx] = instantTrend;
                    outIdx++;
                }
            }
        }

        /// <summary>
        /// Predicts a value by scaling the last elevator value of the price series by the full
        /// high-low range of the window. The signal is not chosen here, so Signal keeps its default
        /// value.
        /// </summary>
        public BotTickerPrediction GetElevatorPrediction(MLContext ml,
                                                        Accelerator accel,
                                                        string symbol,
                                                        int windowSize,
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

            // Price-based elevator series, with volume, open, high and low prices passed as extra
            // inputs. It is disposed at method exit.
            using var elevator = Calc_Elevator(accel,
                                                            windowSize,
                                                            prices,
                                                            openTimes,
                                                            volume,
                                                            openPrices,
                                                            highPrices,
                                                            lowPrices);

            var elevatorArray = elevator.GetAsArray1D();
            var elevatorLast = elevatorArray.Last();
            var lowPricesMin = lowPrices.GetAsArray1D().Min();
            // Range of the whole window: highest high minus lowest low. Example: max high 110 and
            // min low 90 give 20.
            var maximum = (highPrices.GetAsArray1D().Max() - lowPricesMin);
            var openTimesArray = openTimes.GetAsArray1D();
            // Reading the second-to-last element needs at least two open times; the difference is
            // the last candle interval.
            var timeIntervalTicks = (openTimesArray.Last() - openTimesArray.ElementAt(openTimesArray.Length - 2));
            var lastPriceValue = prices.GetAsArray1D().Last();



            // Example: range 20 and last elevator value 0.5 give a prediction of 10.
            var prediction = maximum * elevatorLast;


            return new BotTickerPrediction
            {
                Prediction = (decimal)prediction,
                Symbol = symbol,
                OpenTimeTicks = openTimesArray.Last() + timeIntervalTicks,
                Current = (decimal)lastPriceValue,
                Id = 0,
            };
        }

        /// <summary>
        /// Same scaling as GetElevatorPrediction, but the elevator series is built from volume,
        /// with quoteVolumes passed in the slot that the price-based variant fills with volume.
        /// </summary>
        public BotTickerPrediction GetElevatorPredictionVolume(MLContext ml,
                                                               Accelerator accel,
                                                               string symbol,
                                                               int windowSize,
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

            using var elevator = Calc_Elevator(accel,
                                                            windowSize,
                                                            volume,
                                                            openTimes,
                                                            quoteVolumes,
                                                            openPrices,
                                                            highPrices,
                                                            lowPrices);

            var elevatorArray = elevator.GetAsArray1D();
            var elevatorLast = elevatorArray.Last();
            var lowPricesMin = lowPrices.GetAsArray1D().Min();
            // The scale is still the price range and Current is still the last price, so only the
            // elevator factor comes from volume.
            var maximum = (highPrices.GetAsArray1D().Max() - lowPricesMin);
            var openTimesArray = openTimes.GetAsArray1D();
            var timeIntervalTicks = (openTimesArray.Last() - openTimesArray.ElementAt(openTimesArray.Length - 2));
            var lastPriceValue = prices.GetAsArray1D().Last();


            var prediction = maximum * elevatorLast;


            return new BotTickerPrediction
            {
                Prediction = (decimal)prediction,
                Symbol = symbol,
                OpenTimeTicks = openTimesArray.Last() + timeIntervalTicks,
                Current = (decimal)lastPriceValue,
                Id = 0,
            };
        }

        /// <summary>
        /// Runs the elevator kernel over the series and returns a new buffer of the same length,
        /// which the caller must dispose. windowSize and the per-thread count lenData are passed
        /// straight to the kernel.
        /// </summary>
        public ILGPU.Runtime.MemoryBuffer1D<float, Stride1D.Dense> Calc_Elevator(Accelerator accel,
                                                                  int windowSize,
                                                                  MemoryBuffer1D<float, Stride1D.Dense> prices,
                                                                  MemoryBuffer1D<long, Stride1D.Dense> openTimes,
                                                                  MemoryBuffer1D<float, Stride1D.Dense> volume,
                                                                  MemoryBuffer1D<float, Stride1D.Dense> openPrices,
                                                                  MemoryBuffer1D<float, Stride1D.Dense> highPrices,
                                                                  MemoryBuffer1D<float, Stride1D.Dense> lowPrices)
        {

            var output = accel.Allocate1D<float>(prices.Length);


            // The kernel is loaded once, with the accelerator of the first call, and kept in
            // htElevatorKernal. Later calls reuse it.
            if (htElevatorKernal == null)
            {
                htElevatorKernal = accel.LoadAutoGroupedStreamKernel<Index1D,
                            ArrayView1D<float, Stride1D.Dense>,
                            ArrayView1D<long, Stride1D.Dense>,
                            ArrayView1D<float, Stride1D.Dense>,
                            ArrayView1D<float, Stride1D.Dense>,
                            ArrayView1D<float, Stride1D.Dense>,
                            ArrayView1D<float, Stride1D.Dense>,
                            Int32,
                            Int32,
                            ArrayView1D<float, Stride1D.Dense>>(gpuPara_Elevator);
            }

            // The thread count is capped at the accelerator maximum, and lenData = length /
            // threads + 1, so threads * lenData is always more than the length. Example: 10000
            // values with a 1024-thread limit give 1024 threads and lenData 10. 500 values give
            // 500 threads and lenData 2.
            var kernelSize = (int)Math.Min(prices.Length, (long)accel.MaxNumThreads);
            var kernelRange = new Index1D(kernelSize);
            var lenData = (int)Math.Max(prices.Length / kernelSize, 1L) + 1;
            htElevatorKernal(
                                kernelRange,
                                prices,
                                openTimes,
                                volume,
                                openPrices,
                                highPrices,
                                lowPrices,
                                windowSize,
                                lenData,
                                output);
            // Launches are asynchronous, so waiting here makes sure the kernel has written output
            // before callers copy it back with GetAsArray1D.
            accel.DefaultStream.Synchronize();
            return output;
        }

    }
}
