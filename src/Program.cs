using System.Security.Cryptography;
using MelriVel.Data;
using MelriVel.Logging;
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

    public MelriVelHost(IConfiguration configuration)
    {
        DbConnection = configuration.GetConnectionString("Main") ?? "Data Source=melrivel.db";
        DbSessionConnection = configuration.GetConnectionString("Session") ?? "Data Source=melrivel_session.db";
        DbAlertsConnection = configuration.GetConnectionString("Alerts") ?? "Data Source=melrivel_alerts.db";
    }

    public void ConsoleLogError(string message) => Logger.LogError("{Message}", message);

    public void ConsoleLogWarning(string message) => Logger.LogWarning("{Message}", message);

    /// <summary>The key that signs and checks bearer tokens: made on first start and kept in the main DB.</summary>
    public byte[] GetOrCreateJwtSigningKey()
    {
        var stored = MelriVelJwtSigningKey.Get(DbConnection);
        if (stored == null || string.IsNullOrWhiteSpace(stored.KeyMaterial))
        {
            MelriVelJwtSigningKey.Save(Convert.ToBase64String(RandomNumberGenerator.GetBytes(64)), DbConnection);
            stored = MelriVelJwtSigningKey.Get(DbConnection)!;
        }
        return Convert.FromBase64String(stored.KeyMaterial);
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
        builder.Services.AddControllers();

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

        var app = builder.Build();
        melriVel.Logger = app.Logger;
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        app.Lifetime.ApplicationStarted.Register(() =>
            app.Logger.LogInformation("MelriVel started on {Urls}", string.Join(", ", app.Urls)));
        return app;
    }
}
