/*
 * Console logger that colors each line by level. On every call it rereads its configuration
 * through a callback, filtering by minimum level and optionally by a single event id, and it
 * restores the previous foreground color after writing. Scopes are not tracked.
 */
using Microsoft.Extensions.Logging;

namespace MelriVel.Logging;

public sealed class ColorConsoleLogger(string name, Func<ColorConsoleLoggerConfiguration> getCurrentConfig) : ILogger
{
    private readonly string _name = name;
    private readonly Func<ColorConsoleLoggerConfiguration> _getCurrentConfig = getCurrentConfig;

    public IDisposable BeginScope<TState>(TState state)
    {
        return null!;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        var config = _getCurrentConfig();
        // A MinimumLevel of None turns the logger off whatever level is asked for.
        return config.MinimumLevel != LogLevel.None &&
               logLevel != LogLevel.None && logLevel >= config.MinimumLevel;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        var config = _getCurrentConfig();
        // An EventId of 0 lets every event through; any other value passes only that id.
        if (config.EventId == 0 || config.EventId == eventId.Id)
        {
            // The current color is saved so that the shared console color is put back after this
            // line is written.
            var color = Console.ForegroundColor;
            if (config.LogLevelToColorMap.TryGetValue(logLevel, out var logLevelColor))
            {
                Console.ForegroundColor = logLevelColor;
            }

            Console.WriteLine($"{DateTime.Now.ToString("hh:mm:ss")} {formatter(state, exception)}");

            Console.ForegroundColor = color;
        }
    }
}
