/*
 * Computes a directional-movement indicator from high, low and close price series on an ILGPU
 * accelerator, and turns the recent slope of an indicator series into a buy or sell prediction
 * with a projected next-candle price. Calc_DMIIndex runs a per-bar kernel for true range and
 * plus/minus movement, smooths each series with the banded Wilder scan, then combines the three in
 * a final kernel. Kernels are cached in nullable delegate fields, compiled the first time they are
 * needed against the accelerator passed to that call, and reused for later calls on the same
 * instance. Intermediate buffers are disposed before returning; the returned indicator buffer
 * belongs to the caller.
 */
using MelriVel.Data;
using ILGPU;
using ILGPU.Algorithms;
using ILGPU.Runtime;
using Microsoft.ML;

namespace MelriVel.Services
{
    public partial class CalculusService
    {
        private readonly Dictionary<string, CachedStackModel> stackModelCache = new();
        public int StackingRetrainEvery { get; set; } = 1;
        public const int DefaultStackingRetrainEvery = 8;

        #region Kernal Definitions

        // rsi
        protected Action<Index1D, int, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>? htRSIKernal;
        protected const int RSI_WINDOW_SIZE = 14;

        // DMI
        protected Action<Index1D, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>? htDMIKernal;
        /// <summary>
        /// htFinalDMI holds the compiled gpuPara_FinalCalcDMI kernel after Calc_DMIIndex first
        /// runs, and its generic argument list must match that kernel's parameters exactly or
        /// loading fails.
        /// </summary>
        protected Action<Index1D, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>? htFinalDMI;
        protected Action<Index1D, int, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>? htDMKernal;
        protected const int DMI_WINDOW_SIZE = 14;

        // SMA
        protected Action<Index1D, int, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>? htSMAKernal;
        protected const int ADX_WINDOW_SIZE = 100;

        // DX
        protected Action<Index1D, int, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>? htDXKernal;

        // WILDER
        protected Action<Index1D, int, int, int, float, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>? htWilderScanKernel;

        // EMA
        protected Action<Index1D, int, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>? htEMAKernal;
        protected Action<Index1D, int, float, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>? htEMASequentialKernel;

        // WMA
        protected Action<Index1D, int, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>? htWMAKernal;

        // MACD
        protected Action<Index1D, int, int, int, int, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>? htMACDFullKernal;

        // Weighted Linear
        protected Action<Index1D, int, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>? htWeightedLinearKernal;

        // Elevator
        protected Action<Index1D, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<long, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, int, int, ArrayView1D<float, Stride1D.Dense>>? htElevatorKernal;

        // VWAP
        protected Action<Index1D, int, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>? htVWAPKernal;

        // SSA
        protected const int HT_TRENDLINE_LOOKBACK_TOTAL = 60;
        protected Microsoft.ML.Transforms.TimeSeries.SsaForecastingEstimator? htSSAEstimator;

        #endregion Kernal Definitions

        /// <summary>
        /// Multiplier for the ADX-based price move: price * 0.02 * |last value| / 100, so a last
        /// reading of 25 shifts a price of 100 by 0.5.
        /// </summary>
        protected const float SIGNAL_SIZE = 0.02f;

        /// <summary>
        /// Starting with every kernel unloaded means each calc method compiles its kernel on first
        /// use, against the accelerator that call supplies.
        /// </summary>
        public CalculusService()
        {
            htRSIKernal = null;
            htDMIKernal = null;
            htFinalDMI = null;
            htDMKernal = null;
            htSMAKernal = null;
            htDXKernal = null;
            htEMAKernal = null;
            htWMAKernal = null;
            htMACDFullKernal = null;
            htElevatorKernal = null;
            htVWAPKernal = null;
            htWeightedLinearKernal = null;
            htWilderScanKernel = null;
            htSSAEstimator = null;
        }

        #region Public Methods

        /// <summary>
        /// Uses only prices, highs, lows and open times; the prediction is the current close moved
        /// a fixed 2% in the direction of the recent DMI slope, stamped with the next candle's open
        /// time.
        /// </summary>
        public BotTickerPrediction GetDMIPredictionPrice(MLContext ml, Accelerator accel, string symbol, int minDecisionRounds, MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices, MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes, MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            BotTickerPredictionSignal signal = BotTickerPredictionSignal.Neutral;

            // The using block disposes the buffer Calc_DMIIndex hands back, which this method owns
            // once returned.
            using (MemoryBuffer1D<float, Stride1D.Dense> dmiPredictions = Calc_DMIIndex(accel, highPrices, lowPrices, prices))
            {
                float[] dmiPredictionsArray = dmiPredictions.GetAsArray1D();

                long[] openTimesArray = openTimes.GetAsArray1D();
                // Last() throws on an empty price buffer, so at least one bar is required.
                float currentPriceNormal = prices.GetAsArray1D().Last();
                // At least three values are taken so the slope averages two or more differences; a
                // shorter series yields fewer.
                IEnumerable<float> lastPredictions = dmiPredictionsArray.TakeLast(minDecisionRounds < 3 ? 3 : minDecisionRounds);
                // Mean of consecutive differences, e.g. 20, 22, 21 gives (2 + -1) / 2 = 0.5; with
                // fewer than two values the Zip is empty and Average throws.
                float lpa = lastPredictions.Zip(lastPredictions.Skip(1), (x, y) => y - x).Average();
                float currentPriceUsePredictionIndex = currentPriceNormal;
                // A flat slope of exactly 0 counts as Buy here.
                if (lpa >= 0)
                {
                    // The move is a fixed 2% whatever the slope's size: a close of 100 predicts
                    // 102 here or 98 below.
                    currentPriceUsePredictionIndex *= 1.02f;
                    signal = BotTickerPredictionSignal.Buy;
                }
                else
                {
                    currentPriceUsePredictionIndex *= 0.98f;
                    signal = BotTickerPredictionSignal.Sell;
                }

                IEnumerable<long> lasttimes = openTimesArray.TakeLast(2);
                // Gap between the last two open times, projected one candle ahead; with a single
                // candle it is 0, so the prediction reuses the last open time.
                long candleInterval = lasttimes.Last() - lasttimes.First();

                return new BotTickerPrediction()
                {
                    Prediction = (decimal)(currentPriceUsePredictionIndex),
                    Symbol = symbol,
                    OpenTimeTicks = lasttimes.Last() + candleInterval,
                    Current = (decimal)(currentPriceNormal),
                    Id = 0,
                    Signal = (int)(signal)
                };
            }

        }

        #endregion Public Methods

        #region Helpers
        /// <summary>
        /// Runs gpu_WilderScan over raw into outv, splitting the series into contiguous bands, one
        /// per launched worker, and blocks until the kernel finishes.
        /// </summary>
        private void WilderSmoothParallel(Accelerator accel, MemoryBuffer1D<float, Stride1D.Dense> raw, MemoryBuffer1D<float, Stride1D.Dense> outv, int N, float bScale)
        {
            int len = raw.IntExtent.X;
            // Clamped to 1 so the kernel's beta = (N-1)/N never divides by zero; N = 1 gives beta
            // 0.
            int w = Math.Max(1, N);
            // window cap (long enough to anchor Wilder seed)
            int W = Math.Min(len, 17 * w);

            // worker count = how many parallel strands we allocate
            // must not exceed hardware threads, and no more than len
            int workers = Math.Max(1, Math.Min(accel.MaxNumThreads, len));

            // band size = how many indices each worker will own
            int bandSize = (len / workers) + 1;

            // compile once
            if (htWilderScanKernel == null)
            {
                // The first accelerator used here compiles the kernel; later calls reuse this
                // delegate.
                htWilderScanKernel = accel.LoadAutoGroupedStreamKernel<
                    Index1D, int, int, int, float,
                    ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>(
                    gpu_WilderScan);
            }

            // Index1D(workers) → iterate over "bands"
            htWilderScanKernel(
                new Index1D(workers),
                bandSize,
                w,
                W,
                bScale,
                raw.View,
                outv.View);

            // Waiting here lets the caller read outv or feed it to the next kernel with every band
            // written.
            accel.DefaultStream.Synchronize();
        }

        /// <summary>
        /// Host-array wrapper around WilderSmoothParallel: copies raw to the device, runs the scan,
        /// and copies the result back.
        /// </summary>
        internal float[] WilderSmoothParallelForTest(
            Accelerator accel,
            float[] raw,
            int N,
            float bScale)
        {
            using MemoryBuffer1D<float, Stride1D.Dense> inBuf = accel.Allocate1D(raw);
            using MemoryBuffer1D<float, Stride1D.Dense> outBuf = accel.Allocate1D<float>(raw.Length);

            // ensure output is zero‑initialised even if the kernel leaves earlier bands untouched
            outBuf.MemSetToZero();

            WilderSmoothParallel(accel, inBuf, outBuf, N, bScale);

            // The result is a host array, so it outlives the two device buffers the using
            // declarations dispose on return.
            return outBuf.GetAsArray1D();
        }
        #endregion Helpers

        ///<summary>DMI</summary>
        public MemoryBuffer1D<float, Stride1D.Dense> Calc_DMIIndex(Accelerator accel, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices, MemoryBuffer1D<float, Stride1D.Dense> prices)
        {

            // All four outputs match prices in length; gpuPara_DM bounds rows by prices only, so
            // highs and lows must be at least that long.
            MemoryBuffer1D<float, Stride1D.Dense> _trueRange = accel.Allocate1D<float>(prices.Length);
            MemoryBuffer1D<float, Stride1D.Dense> _pdm = accel.Allocate1D<float>(prices.Length);
            MemoryBuffer1D<float, Stride1D.Dense> _ndm = accel.Allocate1D<float>(prices.Length);
            MemoryBuffer1D<float, Stride1D.Dense> _dmi = accel.Allocate1D<float>(prices.Length);
            // Build the kernel and dynamically calculate the stripe size to break the array into pieces
            if (htDMIKernal == null)
            {
                htDMIKernal = accel.LoadAutoGroupedStreamKernel<Index1D, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, int, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>(gpuPara_DM);
            }

            // Rows per thread: 1000 prices with 1024 threads per group gives 0, raised to 2, so
            // index launches 1000 / 2 + 1 = 501 threads, the last of which finds no rows.
            int stripeSize = Math.Max((int)(prices.Length / accel.MaxNumThreadsPerGroup), 2);
            Index1D index = new Index1D((prices.IntExtent.X / stripeSize) + 1);
            htDMIKernal(index, highPrices.View, lowPrices.View, prices.View, stripeSize, _trueRange.View, _pdm.View, _ndm.View);
            // True range and both DM series must be complete before the smoothing passes read
            // them.
            accel.DefaultStream.Synchronize();
            MemoryBuffer1D<float, Stride1D.Dense> smoothedTrueRange = accel.Allocate1D<float>(prices.Length);
            MemoryBuffer1D<float, Stride1D.Dense> smoothedPlusDm = accel.Allocate1D<float>(prices.Length);
            MemoryBuffer1D<float, Stride1D.Dense> smoothedMinusDm = accel.Allocate1D<float>(prices.Length);
            // All three series share window 14 and scale 1, so the smoothing factor cancels in the
            // plus/tr and minus/tr ratios of the final kernel.
            WilderSmoothParallel(accel, _trueRange, smoothedTrueRange, DMI_WINDOW_SIZE, 1f);
            WilderSmoothParallel(accel, _pdm, smoothedPlusDm, DMI_WINDOW_SIZE, 1f);
            WilderSmoothParallel(accel, _ndm, smoothedMinusDm, DMI_WINDOW_SIZE, 1f);
            // 2) final DIs + DX
            if (htFinalDMI == null)
            {
                htFinalDMI = accel.LoadAutoGroupedStreamKernel<Index1D, int
                    , ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>, ArrayView1D<float, Stride1D.Dense>>(gpuPara_FinalCalcDMI);
            }


            // Reuses the same stripe layout, so each thread combines exactly the rows it produced
            // in the first kernel.
            htFinalDMI(index, stripeSize,
             (smoothedTrueRange.View), (smoothedPlusDm.View), (smoothedMinusDm.View), (_dmi.View));
            accel.DefaultStream.Synchronize();
            // Only intermediate buffers are released; _dmi is returned and must be disposed by the
            // caller.
            _trueRange.Dispose();
            _pdm.Dispose();
            _ndm.Dispose();
            smoothedTrueRange.Dispose();
            smoothedPlusDm.Dispose();
            smoothedMinusDm.Dispose();
            return _dmi;
        }

        /// <summary>
        /// Per row, turns smoothed TR, +DM and -DM into +DI and -DI as percentages of TR, then
        /// outputs |+DI - -DI| / (+DI + -DI) * 100, giving 0 when TR or the DI sum is not positive.
        /// </summary>
        protected static void gpuPara_FinalCalcDMI(Index1D index, int stripeSize,
          ArrayView1D<float, Stride1D.Dense> tr,
          ArrayView1D<float, Stride1D.Dense> pdm,
          ArrayView1D<float, Stride1D.Dense> ndm,
          ArrayView1D<float, Stride1D.Dense> dmi)
        {
            // Each thread owns rows [index * stripeSize, +stripeSize), clamped to the buffer end
            // so the extra final thread does nothing.
            int startRow = index.X * stripeSize;
            int endRow = startRow + stripeSize;
            if (endRow > tr.IntExtent.X)
                endRow = tr.IntExtent.X;

            for (int row = startRow; row < endRow; row++)
            {
                var id = new Index1D(row);

                // 1) pull out the raw Wilder‐smoothed TR, PDM, NDM
                float wst = tr[id];
                float wpd = pdm[id];
                float wnd = ndm[id];

                // 2) compute directional indicators
                float pdi = wst > 0f ? (wpd / wst) * 100f : 0f;
                float ndi = wst > 0f ? (wnd / wst) * 100f : 0f;

                // Example: TR 10, +DM 3, -DM 1 gives +DI 30 and -DI 10, so diff 20, sum 40, value
                // 50; rows the scan left at 0 yield 0.
                float diffDI = XMath.Abs(pdi - ndi);
                float sumDI = pdi + ndi;

                // 3) final DMI value (bounded)
                float value = (sumDI > 0f)
                              ? (diffDI / sumDI) * 100f
                              : 0f;

                // Non-negative inputs keep the value within 0 to 100.
                dmi[id] = value;
            }
        }

        /// <summary>
        /// For each output j from N onward, sums up to W+1 recent raw terms weighted by beta^k,
        /// beta = (N-1)/N, and while the terms reach back to the tail adds beta^i times the scaled
        /// sum of the first N items as seed.
        /// </summary>
        protected static void gpu_WilderScan(
            Index1D index,        // one iteration per “band” (worker)
            int bandSize,     // length to process per iteration
            int N,        // Wilder seed length
            int W,        // window cap
            float bScale,   // optional scale (1 or α)
            ArrayView1D<float, Stride1D.Dense> raw,
            ArrayView1D<float, Stride1D.Dense> outv)
        {
            int len = (int)raw.Extent.X;

            // How big is my slice?
            int startIdx = index.X * bandSize;   // inclusive
            int endIdx = startIdx + bandSize;      // exclusive
            if (endIdx > len) endIdx = len;
            // Because bandSize is len / workers + 1, the trailing workers can start past the end
            // and exit here.
            if (startIdx >= len) return;               // nothing to do

            // For N = 14, beta = 13/14 ≈ 0.9286, so each step back weighs about 7% less.
            float beta = (float)(N - 1) / N;
            // 1. ------------ Wilder anchor seed ------------------------------
            float s0Seed = 0f;
            // Every worker recomputes this same seed from the first N items (or all of them if len
            // < N), so bands need no shared state.
            for (int i = 0; i < N && i < len; ++i)
                s0Seed += raw[new Index1D(i)];
            s0Seed *= bScale;

            // 2. ------------ My chunk ----------------------------------------
            for (int j = startIdx; j < endIdx; ++j)
            {
                // leading zeros
                if (j < N)
                {
                    // The first N outputs have no full seed window and are set to 0.
                    outv[new Index1D(j)] = 0f;
                    continue;
                }

                int i = j - N;                  // index of the tail item
                // maxK stays at most W, so the inner loop never exceeds W+1 reads however long the
                // series grows; once i-1 passes W the seed is dropped.
                int maxK = Math.Min(i - 1, W);    // ≤ W terms
                float sum = 0f;
                float scale = 1f;            // β⁰

                // 2a. normal EMA terms
                for (int k = 0; k <= maxK; ++k)
                {
                    // Term k reads raw[j-k] scaled by bScale and weighted by beta^k.
                    sum += scale * (bScale * raw[new Index1D(j - k)]);
                    scale *= beta;
                }

                // 2b. if the terms reach the true tail (k = i‑1), add Wilder seed
                if (maxK == i - 1)
                    sum += scale * s0Seed;       // scale == β^{i}

                // At j = N, i = 0 and maxK = -1, so the loop is skipped, the seed condition holds,
                // and outv[N] equals the seed itself.
                outv[new Index1D(j)] = sum;
            }
        }
        /// <summary>
        /// Per row, writes true range and plus/minus directional movement from the current bar and
        /// the previous bar's high, low and close, each thread covering one stripe.
        /// </summary>
        protected static void gpuPara_DM(
            Index1D index,
            ArrayView1D<float, Stride1D.Dense> highPrices,
            ArrayView1D<float, Stride1D.Dense> lowPrices,
            ArrayView1D<float, Stride1D.Dense> prices,
            int stripeSize,
            ArrayView1D<float, Stride1D.Dense> trueRange,
            ArrayView1D<float, Stride1D.Dense> pdm,
            ArrayView1D<float, Stride1D.Dense> ndm)
        {
            int startRow = index.X * stripeSize;
            int endRow = startRow + stripeSize;

            // Rows past prices' length are skipped, which also bounds the last stripe.
            for (int row = startRow; row < endRow && row < prices.Extent.X; row++)
            {
                var curId = new Index1D(row);
                // Row 0 has no previous bar, so all three outputs are 0.
                if (row == 0)
                {
                    trueRange[curId] = 0;
                    pdm[curId] = 0;
                    ndm[curId] = 0;
                }
                else
                {
                    var prevId = new Index1D(row - 1);

                    // true range
                    float hl = highPrices[curId] - lowPrices[curId];
                    // True range is the largest of H-L, |H-prevClose| and |L-prevClose|: H 12, L
                    // 10, prev close 9 give 2, 3 and 1, so 3.
                    float hc = highPrices[curId] - prices[prevId];
                    float lc = lowPrices[curId] - prices[prevId];
                    if (hc < 0) hc *= -1f;
                    if (lc < 0) lc *= -1f;
                    float tempMax = (hc > lc) ? hc : lc;
                    float finalMax = (hl > tempMax) ? hl : tempMax;
                    trueRange[curId] = finalMax;

                    // plus‑DM & minus‑DM
                    float upMove = highPrices[curId] - highPrices[prevId];
                    // With prev high 11 and prev low 10.5, H 12 and L 10 give up 1 and down 0.5,
                    // so +DM = 1 and -DM = 0.
                    float downMove = lowPrices[prevId] - lowPrices[curId];
                    float tempMax2 = (upMove > downMove) ? upMove : 0f;
                    pdm[curId] = (tempMax2 > 0) ? tempMax2 : 0f;
                    // Only the larger positive move counts; equal moves give 0 to both.
                    float tempMax3 = (downMove > upMove) ? downMove : 0f;
                    ndm[curId] = (tempMax3 > 0) ? tempMax3 : 0f;
                }
            }
        }

        /// <summary>
        /// Same flow as GetDMIPredictionPrice, but the price moves in proportion to the last
        /// indicator value rather than a fixed 2%.
        /// </summary>
        public BotTickerPrediction GetADXPredictionSlope(MLContext ml, Accelerator accel, string symbol, int minDecisionRounds, MemoryBuffer1D<float, Stride1D.Dense> prices, MemoryBuffer1D<float, Stride1D.Dense> highPrices, MemoryBuffer1D<float, Stride1D.Dense> lowPrices, MemoryBuffer1D<float, Stride1D.Dense> quoteVolumes, MemoryBuffer1D<long, Stride1D.Dense> openTimes, MemoryBuffer1D<long, Stride1D.Dense> closeTimes, MemoryBuffer1D<float, Stride1D.Dense> volume, MemoryBuffer1D<float, Stride1D.Dense> openPrices, MemoryBuffer1D<float, Stride1D.Dense> highLowDiffPrices)
        {
            BotTickerPredictionSignal signal = BotTickerPredictionSignal.Neutral;



            // The window passed is at least DMI_WINDOW_SIZE (14); the using block disposes the
            // returned buffer.
            using (MemoryBuffer1D<float, Stride1D.Dense> adxPredictions = Calc_AvgDirectionalIndex(accel, highPrices, lowPrices, prices, minDecisionRounds < DMI_WINDOW_SIZE ? DMI_WINDOW_SIZE : minDecisionRounds))
            {
                float[] adxPredictionsArray = adxPredictions.GetAsArray1D();

                long[] openTimesArray = openTimes.GetAsArray1D();
                float currentPrice = prices.GetAsArray1D().Last();
                float currentPriceUsePredictionIndex = currentPrice;
                IEnumerable<float> lastPredictions = adxPredictionsArray.TakeLast(minDecisionRounds < 3 ? 3 : minDecisionRounds);
                float lpa = lastPredictions.Zip(lastPredictions.Skip(1), (x, y) => y - x).Average();
                // Here the test is strict, so a flat slope of 0 produces Sell.
                if (lpa > 0)
                {
                    signal = BotTickerPredictionSignal.Buy;
                    // A close of 100 with last value 25 moves by 100 * 0.02 * 25 / 100 = 0.5,
                    // giving 100.5 for Buy or 99.5 for Sell.
                    currentPriceUsePredictionIndex += currentPriceUsePredictionIndex * ((SIGNAL_SIZE * Math.Abs(adxPredictionsArray.Last())) / 100);
                }
                else
                {
                    signal = BotTickerPredictionSignal.Sell;
                    currentPriceUsePredictionIndex -= currentPriceUsePredictionIndex * ((SIGNAL_SIZE * Math.Abs(adxPredictionsArray.Last())) / 100);
                }

                IEnumerable<long> lasttimes = openTimesArray.TakeLast(2);
                long candleInterval = lasttimes.Last() - lasttimes.First();

                // openTimesArray.Last() is the same value as lasttimes.Last(), so this matches the
                // DMI method's stamping.
                return new BotTickerPrediction()
                {
                    Prediction = (decimal)currentPriceUsePredictionIndex,
                    Symbol = symbol,
                    OpenTimeTicks = openTimesArray.Last() + candleInterval,
                    Current = (decimal)currentPrice,
                    Id = 0,
                    Signal = (int)(signal)
                };
            }
        }
    }
}
