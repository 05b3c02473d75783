/*
 * Classifies each symbol in a batch into bullish, bearish, chop or volatile on an ILGPU
 * accelerator, using a fast/slow EMA spread and an average true range. Evaluate packs history into
 * a reused host batch and passes it to Dispatch. Dispatch uploads closes, highs, lows and counts
 * into device buffers that grow on demand, then launches a kernel in which each thread walks one
 * contiguous band of symbols, and reads back integer codes. Evaluate then tallies those codes into
 * a vote outcome with timings. All device state, the host batch and the scratch array are shared
 * across calls under one lock until Dispose releases them.
 */
using MelriVel.Data;

using ILGPU;
using ILGPU.Runtime;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace MelriVel.Services
{
    public sealed class AcceleratedRegimeDetectionService : IDisposable
    {
        /// <summary>
        /// Each symbol owns a fixed stride of 96 slots in the flat price arrays, so symbol s starts
        /// at s * 96, and its count says how many leading slots the kernel reads.
        /// </summary>
        private const int MaximumCandleCount = 96;
        /// <summary>
        /// A symbol with fewer candles than this is reported as chop without any EMA or range work.
        /// </summary>
        private const int MinimumCandlesForSpread = 48;
        /// <summary>
        /// The ATR window is the last 14 slot indices before the count, not the last 14 positive
        /// closes.
        /// </summary>
        private const int RangeLength = 14;
        /// <summary>
        /// Both thresholds are compared against QuantizePpb results: first the ATR-to-last-close
        /// ratio, then the EMA spread over the last close.
        /// </summary>
        private const long VolatileAtrPpb = 25_000_000L;
        private const long TrendSpreadPpb = 3_500_000L;
        /// <summary>
        /// The kernel writes these integer codes, and RegimeClassifierContract.ToRegime maps them
        /// back to MarketRegime on the host.
        /// </summary>
        private const int BullishCode = 0;
        private const int BearishCode = 1;
        private const int ChopCode = 2;
        private const int VolatileCode = 3;

        /// <summary>
        /// Serializes buffer, kernel and scratch access. Evaluate holds it while calling Dispatch,
        /// which takes it again; C# lock is reentrant, so this does not deadlock.
        /// </summary>
        private readonly object gate = new();
        private readonly Accelerator accelerator;
        /// <summary>
        /// Compiled lazily by LoadKernel and reused for every dispatch. The first argument is the
        /// band index, followed by bandSize and symbolCount.
        /// </summary>
        private Action<Index1D, int, int, ArrayView1D<double, Stride1D.Dense>, ArrayView1D<double, Stride1D.Dense>, ArrayView1D<double, Stride1D.Dense>, ArrayView1D<int, Stride1D.Dense>, ArrayView1D<int, Stride1D.Dense>> kernel;
        /// <summary>
        /// Device buffers sized for capacitySymbols symbols; each dispatch works on subviews sized
        /// to the current batch.
        /// </summary>
        private MemoryBuffer1D<double, Stride1D.Dense>? closeBuffer;
        private MemoryBuffer1D<double, Stride1D.Dense>? highBuffer;
        private MemoryBuffer1D<double, Stride1D.Dense>? lowBuffer;
        private MemoryBuffer1D<int, Stride1D.Dense>? countBuffer;
        private MemoryBuffer1D<int, Stride1D.Dense>? regimeBuffer;
        private int capacitySymbols;
        /// <summary>
        /// Packing target kept across Evaluate calls and replaced only when it no longer fits the
        /// universe.
        /// </summary>
        private RegimeCandleBatch? hostBatch;
        private int[] regimeScratch = Array.Empty<int>();
        private long dispatchCount;
        private bool disposed;

        public AcceleratedRegimeDetectionService(Accelerator accelerator)
        {
            ArgumentNullException.ThrowIfNull(accelerator);
            this.accelerator = accelerator;
        }

        public Accelerator Accelerator => accelerator;

        /// <summary>
        /// Read with Interlocked because the increment happens inside the lock while this getter
        /// does not take it.
        /// </summary>
        public long DispatchCount => Interlocked.Read(ref dispatchCount);

        /// <summary>
        /// When set, replaces the device thread limit as the cap on band count.
        /// </summary>
        internal int? ThreadCapacityOverride { get; set; }

        internal int CapacitySymbols => capacitySymbols;

        public RegimeBatchExecution Evaluate(
            RegimeSymbolUniverse universe,
            IEnumerable<SymbolHistory> history,
            long? asOfOpenTimeInclusive = null)
        {
            long totalStart = Stopwatch.GetTimestamp();
            // An empty or null universe returns before the lock and the disposed check, reporting
            // zero symbols, bands and kernel time.
            if (universe is null || universe.IsEmpty)
            {
                return new RegimeBatchExecution(
                    RegimeBatchResult.Empty,
                    accelerator.Name,
                    accelerator.AcceleratorType,
                    0,
                    0, 0,
                    ToMicroseconds(Stopwatch.GetTimestamp() - totalStart), 0L,
                    ToMicroseconds(Stopwatch.GetTimestamp() - totalStart));
            }

            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                if (hostBatch is null || !hostBatch.Fits(universe))
                {
                    hostBatch = RegimeCandleBatch.ForUniverse(universe);
                }
                RegimeCandleBatch batch = RegimeBatchPacker.PackInto(
                    hostBatch, universe, history, asOfOpenTimeInclusive);

                // The second timing span covers upload, kernel and readback together, because
                // Dispatch synchronizes the stream before returning.
                long copyStart = Stopwatch.GetTimestamp();
                (MarketRegime[] regimes, int bandCount, int bandSize) = Dispatch(batch);
                long kernelEnd = Stopwatch.GetTimestamp();

                RegimeVoteOutcome outcome = RegimeVotePolicy.Tally(batch.Symbols, regimes);
                return new RegimeBatchExecution(
                    outcome,
                    accelerator.Name,
                    accelerator.AcceleratorType,
                    batch.SymbolCount,
                    bandCount, bandSize,
                    ToMicroseconds(copyStart - totalStart),
                    ToMicroseconds(kernelEnd - copyStart),
                    ToMicroseconds(Stopwatch.GetTimestamp() - totalStart));
            }
        }

        /// <summary>
        /// Classifies a pre-packed batch.
        /// </summary>
        public MarketRegime[] ClassifyBatch(RegimeCandleBatch batch)
        {
            ArgumentNullException.ThrowIfNull(batch);
            // An empty batch returns without taking the lock, so it does not throw after Dispose.
            if (batch.IsEmpty)
            {
                return Array.Empty<MarketRegime>();
            }
            // Unlike Evaluate, this path neither packs history nor tallies votes.
            return Dispatch(batch).Regimes;
        }

        private (MarketRegime[] Regimes, int BandCount, int BandSize) Dispatch(RegimeCandleBatch batch)
        {
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                // Capacity must be ensured before the subviews below are taken, since a growth
                // replaces every buffer.
                EnsureCapacity(batch.SymbolCount);

                int symbolCount = batch.SymbolCount;
                int sourceLength = symbolCount * MaximumCandleCount;
                LoadKernel();

                ArrayView1D<double, Stride1D.Dense> closeView = closeBuffer!.View.SubView(0, sourceLength);
                ArrayView1D<double, Stride1D.Dense> highView = highBuffer!.View.SubView(0, sourceLength);
                ArrayView1D<double, Stride1D.Dense> lowView = lowBuffer!.View.SubView(0, sourceLength);
                ArrayView1D<int, Stride1D.Dense> countView = countBuffer!.View.SubView(0, symbolCount);
                ArrayView1D<int, Stride1D.Dense> regimeView = regimeBuffer!.View.SubView(0, symbolCount);

                AcceleratorStream stream = accelerator.DefaultStream;
                closeView.CopyFromCPU(stream, batch.Closes);
                highView.CopyFromCPU(stream, batch.Highs);
                lowView.CopyFromCPU(stream, batch.Lows);
                countView.CopyFromCPU(stream, batch.Counts);

                // Example: 1000 symbols with 256 threads gives 256 bands of (1000 + 255) / 256 = 4
                // symbols. Bands 0–249 cover symbols 0–999, and bands 250–255 start at or past
                // 1000 and return at once.
                int maxThreads = Math.Max(1, ThreadCapacityOverride ?? accelerator.MaxNumThreads);
                int bandCount = Math.Max(1, Math.Min(maxThreads, symbolCount));
                int bandSize = (symbolCount + bandCount - 1) / bandCount;

                kernel(bandCount, bandSize, symbolCount, closeView, highView, lowView, countView, regimeView);
                Interlocked.Increment(ref dispatchCount);

                // Reallocated only when the symbol count changes, because CopyToCPU fills it from
                // a view of exactly symbolCount elements.
                if (regimeScratch.Length != symbolCount)
                {
                    regimeScratch = new int[symbolCount];
                }
                regimeView.CopyToCPU(stream, regimeScratch);
                // The uploads, kernel and readback are queued on one stream. Waiting here
                // guarantees regimeScratch holds the kernel results before it is read.
                stream.Synchronize();

                var regimes = new MarketRegime[symbolCount];
                for (int i = 0; i < symbolCount; i++)
                {
                    regimes[i] = RegimeClassifierContract.ToRegime(regimeScratch[i]);
                }
                return (regimes, bandCount, bandSize);
            }
        }

        /// <summary>
        /// Compiles the kernel onto this device ahead of the first dispatch.
        /// Exceptions propagate to the caller.
        /// </summary>
        public void EnsureKernelLoaded()
        {
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                LoadKernel();
            }
        }

        private void LoadKernel()
        {
            kernel ??= accelerator.LoadAutoGroupedStreamKernel<
                Index1D, int, int,
                ArrayView1D<double, Stride1D.Dense>,
                ArrayView1D<double, Stride1D.Dense>,
                ArrayView1D<double, Stride1D.Dense>,
                ArrayView1D<int, Stride1D.Dense>,
                ArrayView1D<int, Stride1D.Dense>>(gpu_RegimeBatch);
        }

        private void EnsureCapacity(int symbolCount)
        {
            // Buffers are kept while the request fits. Their old contents do not matter, because
            // every dispatch uploads fresh data.
            if (symbolCount <= capacitySymbols && closeBuffer is not null)
            {
                return;
            }

            // Growth at least doubles: with capacity 10, a request for 12 allocates 20, while a
            // request for 50 allocates 50.
            int newCapacity = Math.Max(symbolCount, capacitySymbols * 2);
            ReleaseBuffers();

            // The multiplication is done in long so a large capacity times 96 does not overflow
            // int.
            long doubleLength = (long)newCapacity * MaximumCandleCount;
            closeBuffer = accelerator.Allocate1D<double>(doubleLength);
            highBuffer = accelerator.Allocate1D<double>(doubleLength);
            lowBuffer = accelerator.Allocate1D<double>(doubleLength);
            countBuffer = accelerator.Allocate1D<int>(newCapacity);
            regimeBuffer = accelerator.Allocate1D<int>(newCapacity);
            capacitySymbols = newCapacity;
        }

        private void ReleaseBuffers()
        {
            closeBuffer?.Dispose();
            highBuffer?.Dispose();
            lowBuffer?.Dispose();
            countBuffer?.Dispose();
            regimeBuffer?.Dispose();
            closeBuffer = null;
            highBuffer = null;
            lowBuffer = null;
            countBuffer = null;
            regimeBuffer = null;
            // Zeroing capacity makes the next EnsureCapacity allocate again even if this object is
            // reused.
            capacitySymbols = 0;
        }

        private static long ToMicroseconds(long ticks)
        {
            // Multiplying before dividing keeps sub-microsecond precision from truncating to zero
            // early.
            return ticks * 1_000_000L / Stopwatch.Frequency;
        }

        /// <summary>
        /// One thread per symbol band.
        /// </summary>
        internal static void gpu_RegimeBatch(
            Index1D index,
            int bandSize,
            int symbolCount,
            ArrayView1D<double, Stride1D.Dense> closes,
            ArrayView1D<double, Stride1D.Dense> highs,
            ArrayView1D<double, Stride1D.Dense> lows,
            ArrayView1D<int, Stride1D.Dense> counts,
            ArrayView1D<int, Stride1D.Dense> regimes)
        {
            // Band b covers symbols [b * bandSize, min(symbolCount, (b + 1) * bandSize)).
            int start = index.X * bandSize;
            int end = start + bandSize;
            if (end > symbolCount)
            {
                end = symbolCount;
            }
            if (start >= symbolCount)
            {
                return;
            }

            // The usual EMA smoothing 2 / (N + 1) with N = 12 and N = 48.
            const double fastAlpha = 2.0d / 13.0d;
            const double slowAlpha = 2.0d / 49.0d;

            for (int symbol = start; symbol < end; symbol++)
            {
                int baseIndex = symbol * MaximumCandleCount;
                int count = counts[new Index1D(symbol)];
                if (count < MinimumCandlesForSpread)
                {
                    regimes[new Index1D(symbol)] = ChopCode;
                    continue;
                }

                double fast = 0.0d;
                double slow = 0.0d;
                double rangeSum = 0.0d;
                int rangeCount = 0;
                double previousClose = 0.0d;
                bool seeded = false;

                // Slots are read in order, so the EMAs and previousClose end up reflecting the
                // most recent positive close.
                for (int i = 0; i < count; i++)
                {
                    double close = closes[new Index1D(baseIndex + i)];
                    if (close <= 0.0d)
                    {
                        // Non-positive closes are skipped outright: the EMAs, the
                        // ATR window, and the carried prior close all stay untouched.
                        continue;
                    }
                    // Both EMAs start at the first positive close rather than at zero, so early
                    // values are not pulled toward zero.
                    if (!seeded)
                    {
                        fast = close;
                        slow = close;
                        seeded = true;
                    }
                    else
                    {
                        fast += (close - fast) * fastAlpha;
                        slow += (close - slow) * slowAlpha;
                    }

                    // With count 96, indices 82 to 95 contribute. Skipped non-positive closes in
                    // that range simply reduce rangeCount.
                    if (i >= count - RangeLength)
                    {
                        double rawHigh = highs[new Index1D(baseIndex + i)];
                        double rawLow = lows[new Index1D(baseIndex + i)];
                        // A non-positive high or low falls back to the close, giving a range of
                        // zero on that side.
                        double high = rawHigh > 0.0d ? rawHigh : close;
                        double low = rawLow > 0.0d ? rawLow : close;
                        double trueRange = high - low;
                        // previousClose is still zero before the first positive close, so that
                        // candle's true range is only high minus low.
                        if (previousClose > 0.0d)
                        {
                            double gapUp = high - previousClose;
                            if (gapUp < 0.0d) gapUp = -gapUp;
                            if (gapUp > trueRange) trueRange = gapUp;
                            double gapDown = low - previousClose;
                            if (gapDown < 0.0d) gapDown = -gapDown;
                            if (gapDown > trueRange) trueRange = gapDown;
                        }
                        // A negative range, where low exceeds high, is left out of the average.
                        if (trueRange >= 0.0d)
                        {
                            rangeSum += trueRange;
                            rangeCount++;
                        }
                    }
                    previousClose = close;
                }

                if (previousClose <= 0.0d)
                {
                    // No usable close anywhere in the history: report chop.
                    regimes[new Index1D(symbol)] = ChopCode;
                    continue;
                }

                // With no counted ranges the ATR is zero, so the symbol cannot be volatile and
                // falls through to the trend test.
                double atr = rangeCount > 0 ? rangeSum / rangeCount : 0.0d;
                double atrRatio = atr / previousClose;
                // Volatility is tested first, so a volatile symbol is never labelled bullish or
                // bearish.
                if (RegimeClassifierContract.QuantizePpb(atrRatio) >= VolatileAtrPpb)
                {
                    regimes[new Index1D(symbol)] = VolatileCode;
                    continue;
                }

                // Example: fast 101, slow 100, last close 100 gives a spread ratio of 0.01, which
                // QuantizePpb turns into the value compared against ±TrendSpreadPpb.
                long normalized = RegimeClassifierContract.QuantizePpb((fast - slow) / previousClose);
                if (normalized >= TrendSpreadPpb)
                {
                    regimes[new Index1D(symbol)] = BullishCode;
                }
                else if (normalized <= -TrendSpreadPpb)
                {
                    regimes[new Index1D(symbol)] = BearishCode;
                }
                else
                {
                    regimes[new Index1D(symbol)] = ChopCode;
                }
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                // Repeated Dispose calls return here. Afterwards, Evaluate, Dispatch and
                // EnsureKernelLoaded throw ObjectDisposedException.
                if (disposed)
                {
                    return;
                }
                disposed = true;
                // Only this service's buffers and state are released; the accelerator passed to
                // the constructor is left alive.
                ReleaseBuffers();
                kernel = null!;
                hostBatch = null;
                regimeScratch = Array.Empty<int>();
            }
        }
    }
}
