/*
 * Settings read by ColorConsoleLogger: an event-id filter where 0 means all, a per-level color map
 * in which unmapped levels such as Trace keep the console color, and a minimum level that defaults
 * to Debug.
 */
using Microsoft.Extensions.Logging;

namespace MelriVel.Logging;

public sealed class ColorConsoleLoggerConfiguration
{
    public int EventId { get; set; }

    public Dictionary<LogLevel, ConsoleColor> LogLevelToColorMap { get; set; } = new()
    {
        [LogLevel.Critical] = ConsoleColor.Red,
        [LogLevel.Error] = ConsoleColor.Red,
        [LogLevel.Warning] = ConsoleColor.DarkYellow,
        [LogLevel.Information] = ConsoleColor.DarkCyan,
        [LogLevel.Debug] = ConsoleColor.DarkGray
    };

    public LogLevel MinimumLevel { get; set; } = LogLevel.Debug;
}
