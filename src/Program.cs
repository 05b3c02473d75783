using System.Security.Cryptography;
using MelriVel.Controllers;
using MelriVel.Data;
using MelriVel.Logging;
using MelriVel.Services;
using MelriVel.ViewModels;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;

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

    public ILogger Logger { get; set; } = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    /// <summary>The engine: backtests, sessions and their archives.</summary>
    public Analyzer? AnalyzerEngine { get; private set; }

    /// <summary>Runs the engine's lifecycle commands one at a time.</summary>
    public SessionCoordinator? SessionCoordinator { get; private set; }

    /// <summary>Set when the engine has new work (a started backtest); the round loop waits on it.</summary>
    public AutoResetEvent AnalyzerWake { get; } = new(false);

    public MelriVelHost(IConfiguration configuration)
    {
        DbConnection = configuration.GetConnectionString("Main") ?? "Data Source=melrivel.db";
        DbSessionConnection = configuration.GetConnectionString("Session") ?? "Data Source=melrivel_session.db";
        DbAlertsConnection = configuration.GetConnectionString("Alerts") ?? "Data Source=melrivel_alerts.db";
    }

    public void ConsoleLogError(string message) => Logger.LogError("{Message}", message);

    public void ConsoleLogWarning(string message) => Logger.LogWarning("{Message}", message);

    public void SignalAnalyzerWake() => AnalyzerWake.Set();

    /// <summary>Makes the engine (which creates every table of the main and session DBs) and its coordinator.</summary>
    public void StartAnalyzer(ILogger analyzerLogger)
    {
        AnalyzerEngine = new Analyzer(DbConnection, DbSessionConnection, new List<MelriVelOptionsViewModel>(),
            new List<MelriVelOptionsViewModel>(), new List<MelriVelOptionsViewModel>(), analyzerLogger, MelriVelSettings.Get(DbConnection));
        SessionCoordinator = new SessionCoordinator(AnalyzerEngine);
    }

    /// <summary>Runs the engine's round loop until the host stops; a backtest whose feed is complete is
    /// ended through the coordinator, like a stop without selling.</summary>
    public async Task RunAnalyzerLoopAsync(CancellationToken ct)
    {
        if (AnalyzerEngine == null) return;
        try
        {
            await AnalyzerEngine.RunRoundLoopAsync(AnalyzerWake, ct, async token =>
                (await SessionCoordinator!.StopSessionAsync(false, token, string.Empty)).Outcome == AnalyzerCommandOutcome.Success);
        }
        finally
        {
            // The host is stopping: the engine's accelerator goes with it.
            AnalyzerEngine.ShutdownAcceleratorResources();
        }
    }

    /// <summary>The key that signs and checks bearer tokens: made on first start and kept in the main DB.</summary>
    public byte[] GetOrCreateJwtSigningKey()
    {
        var keyMaterial = MelriVelJwtSigningKey.Get(DbConnection)?.KeyMaterial;
        if (string.IsNullOrWhiteSpace(keyMaterial))
        {
            keyMaterial = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
            MelriVelJwtSigningKey.Save(keyMaterial, DbConnection);
        }
        return Convert.FromBase64String(keyMaterial);
    }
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
        // The controllers are found in this assembly also when another one (a test host) starts the program.
        builder.Services.AddControllers(o => o.Filters.Add<CloudServiceExceptionFilter>()).AddApplicationPart(typeof(Program).Assembly);

        melriVel = new MelriVelHost(builder.Configuration);
        var signingKey = melriVel.GetOrCreateJwtSigningKey();
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(o => o.TokenValidationParameters = new TokenValidationParameters
            {
                IssuerSigningKey = new SymmetricSecurityKey(signingKey),
                ValidateIssuer = false,
                ValidateAudience = false,
            });
        builder.Services.AddAuthorization();
        // The controllers carry [DisableCors], which needs the CORS middleware to be present.
        builder.Services.AddCors();
        builder.Services.AddHostedService<AnalyzerLoopService>();

        var app = builder.Build();
        melriVel.Logger = app.Logger;
        melriVel.StartAnalyzer(app.Services.GetRequiredService<ILoggerFactory>().CreateLogger<Analyzer>());
        app.UseCors();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        app.Lifetime.ApplicationStarted.Register(() =>
            app.Logger.LogInformation("MelriVel started on {Urls}", string.Join(", ", app.Urls)));
        return app;
    }
}

/// <summary>Runs the analyzer's round loop on a background task from the host's start until it stops.</summary>
public sealed class AnalyzerLoopService : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.Run(() => Program.melriVel?.RunAnalyzerLoopAsync(stoppingToken) ?? Task.CompletedTask, CancellationToken.None);
}
