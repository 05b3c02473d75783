using MelriVel.Logging;

namespace MelriVel;

/// <summary>
/// The program's one host object: the connection strings of its three SQLite files and the
/// console log calls the controllers and services reach through <c>Program.melriVel</c>.
/// </summary>
public class MelriVelHost
{
    public string DbConnection { get; }
    public string DbSessionConnection { get; }
    public string DbAlertsConnection { get; }

    private readonly ILogger logger;

    public MelriVelHost(IConfiguration configuration, ILogger logger)
    {
        DbConnection = configuration.GetConnectionString("Main") ?? "Data Source=melrivel.db";
        DbSessionConnection = configuration.GetConnectionString("Session") ?? "Data Source=melrivel_session.db";
        DbAlertsConnection = configuration.GetConnectionString("Alerts") ?? "Data Source=melrivel_alerts.db";
        this.logger = logger;
    }

    public void ConsoleLogError(string message) => logger.LogError("{Message}", message);

    public void ConsoleLogWarning(string message) => logger.LogWarning("{Message}", message);
}

public static partial class Program
{
    public static MelriVelHost? melriVel;

    public static void Main(string[] args)
    {
        Build(args).Run();
    }

    /// <summary>Builds the web host and the host object; the caller runs it.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        builder.Logging.AddColorConsoleLogger();
        builder.Services.AddControllers();

        var app = builder.Build();
        melriVel = new MelriVelHost(app.Configuration, app.Logger);
        app.MapControllers();
        app.Lifetime.ApplicationStarted.Register(() =>
            app.Logger.LogInformation("MelriVel started on {Urls}", string.Join(", ", app.Urls)));
        return app;
    }
}
