using ILGPU;
using ILGPU.Runtime;

using Microsoft.Extensions.Logging;

using System;
using System.Linq;

namespace MelriVel.Services
{
    /// <summary>
    /// Run-scoped ownership of the ILGPU context, the selected device, and the
    /// accelerated services built on them.
    /// </summary>
    public sealed class AnalyzerAcceleratorRuntime : IDisposable
    {
        private readonly Context context;
        private readonly Accelerator accelerator;
        private bool disposed;

        /// <summary>
        /// Every runtime builds its own regime service on the accelerator it wraps.
        /// </summary>
        private AnalyzerAcceleratorRuntime(Context context, Accelerator accelerator, bool ownsDevice)
        {
            this.context = context;
            this.accelerator = accelerator;
            OwnsDevice = ownsDevice;
            Regime = new AcceleratedRegimeDetectionService(accelerator);
        }

        public Accelerator Accelerator => accelerator;

        public Context Context => context;

        public AcceleratedRegimeDetectionService Regime { get; }

        public bool OwnsDevice { get; }

        public string DeviceName => accelerator.Name;

        public AcceleratorType DeviceType => accelerator.AcceleratorType;

        public int MaxNumThreads => accelerator.MaxNumThreads;

        public bool IsDisposed => disposed;

        /// <summary>
        /// Creates a run-scoped context, selects the operator-chosen device when
        /// one is named, and compiles the regime kernel for it. If the named
        /// device is not available, the first enumerated device is used instead
        /// and a warning is logged. A kernel that fails to compile throws.
        /// </summary>
        /// <param name="preferredMathProcessor">
        /// Accelerator device name from appSettings. Null or empty selects the
        /// first enumerated device.
        /// </param>
        /// <param name="logger">
        /// Receives the warning when the preferred device is not available.
        /// </param>
        public static AnalyzerAcceleratorRuntime Create(string preferredMathProcessor, ILogger? logger = null)
        {
            // The nested tries release the accelerator before the context it was created from, and
            // both are released if anything after creation throws.
            Context context = Context.Create(builder => builder.Default().EnableAlgorithms());
            try
            {
                Device device = ResolveDevice(context, preferredMathProcessor, logger);
                Accelerator accelerator = device.CreateAccelerator(context);
                try
                {
                    var runtime = new AnalyzerAcceleratorRuntime(context, accelerator, ownsDevice: true);
                    // Compiling here makes a kernel failure surface from Create rather than from
                    // the first Evaluate.
                    runtime.Regime.EnsureKernelLoaded();
                    return runtime;
                }
                catch
                {
                    accelerator.Dispose();
                    // A bare throw keeps the original exception and stack.
                    throw;
                }
            }
            catch
            {
                context.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Wraps a context and accelerator owned by someone else. Disposing the
        /// wrapper releases only its own service state; the borrowed device
        /// outlives it.
        /// </summary>
        public static AnalyzerAcceleratorRuntime Borrow(Context context, Accelerator accelerator)
        {
            ArgumentNullException.ThrowIfNull(context);
            ArgumentNullException.ThrowIfNull(accelerator);
            var runtime = new AnalyzerAcceleratorRuntime(context, accelerator, ownsDevice: false);
            // The kernel is compiled now so a failure surfaces at Borrow time.
            runtime.Regime.EnsureKernelLoaded();
            return runtime;
        }

        /// <summary>
        /// Resolves the operator-chosen device. If
        /// <paramref name="preferredMathProcessor"/> is non-empty but no
        /// enumerated device carries that exact name, the first available device
        /// is used and a warning is logged.
        /// </summary>
        private static Device ResolveDevice(Context context, string? preferredMathProcessor, ILogger? logger)
        {
            if (string.IsNullOrEmpty(preferredMathProcessor))
            {
                // First throws if the context enumerates no devices.
                return context.Devices.First();
            }

            // Matching is exact and case-sensitive against the device name.
            Device? preferred = context.Devices.FirstOrDefault(device => device.Name == preferredMathProcessor);
            if (preferred is not null)
            {
                return preferred;
            }

            // The fallback is simply the first enumerated device, whatever its type.
            Device fallback = context.Devices.First();
            if (logger is not null)
            {
                logger.LogWarning(
                    "Preferred math processor '{Preferred}' is not available; running this session's kernels on '{Fallback}' ({Type}) instead.",
                    preferredMathProcessor, fallback.Name, fallback.AcceleratorType);
            }
            return fallback;
        }

        /// <summary>One compact line naming what this run will execute on.</summary>
        public string Describe()
        {
            return $"AnalyzerAcceleratorRuntime device={DeviceName} type={DeviceType} " +
                   $"maxThreads={MaxNumThreads} owned={OwnsDevice}";
        }

        public void Dispose()
        {
            // A repeat call is a no-op.
            if (disposed)
            {
                return;
            }
            disposed = true;

            // The regime service's buffers live on the accelerator, so they are released first.
            // The finally still releases an owned device and context if that throws, and a
            // borrowed device is never released here.
            try
            {
                Regime.Dispose();
            }
            finally
            {
                if (OwnsDevice)
                {
                    try
                    {
                        accelerator.Dispose();
                    }
                    finally
                    {
                        context.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Disposes a run-scoped runtime, logging rather than throwing any
        /// failure.
        /// </summary>
        public static void SafeDispose(AnalyzerAcceleratorRuntime? runtime, ILogger? logger)
        {
            // A null runtime is ignored, and any exception from Dispose is logged instead of
            // rethrown.
            if (runtime is null)
            {
                return;
            }
            try
            {
                runtime.Dispose();
            }
            catch (Exception ex)
            {
                if (logger is not null)
                {
                    logger.LogWarning(ex, "Releasing the run-scoped accelerator runtime failed: {Message}", ex.Message);
                }
            }
        }
    }
}
