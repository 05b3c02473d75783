/*
 * Registers the color console provider with a logging builder. It adds configuration support,
 * registers the provider once, and binds ColorConsoleLoggerConfiguration as the provider's
 * options. The second overload also applies a caller-supplied configuration delegate.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;

namespace MelriVel.Logging;

public static class ColorConsoleLoggerExtensions
{
    public static ILoggingBuilder AddColorConsoleLogger(this ILoggingBuilder builder)
    {
        builder.AddConfiguration();

        // TryAddEnumerable skips the registration if this provider type is already registered, so
        // calling the method twice adds only one provider.
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, ColorConsoleLoggerProvider>());

        LoggerProviderOptions.RegisterProviderOptions
            <ColorConsoleLoggerConfiguration, ColorConsoleLoggerProvider>(builder.Services);

        return builder;
    }

    public static ILoggingBuilder AddColorConsoleLogger(
        this ILoggingBuilder builder,
        Action<ColorConsoleLoggerConfiguration> configure)
    {
        builder.AddColorConsoleLogger();
        // Runs after the base registration, so the delegate's values are layered onto the bound
        // options.
        builder.Services.Configure(configure);

        return builder;
    }
}
