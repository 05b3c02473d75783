/*
 * Stores two kinds of alerts, blueprint configuration drift and critical infrastructure failure,
 * as MelriVelAlertRecord rows in the alerts database reached through Program.melriVel. Each public
 * method checks cancellation, resolves the connection string, builds a JSON payload plus a record
 * that repeats the same values as separate fields, and inserts it. Storage failures are logged
 * rather than thrown. The work runs synchronously, and a completed Task is returned afterwards.
 */
using MelriVel.Data;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text.Json;

namespace MelriVel.Services;

public sealed class BlueprintDriftAlertService
{
    private readonly ILogger<BlueprintDriftAlertService> _logger;

    public BlueprintDriftAlertService(ILogger<BlueprintDriftAlertService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Records one drift event for a bot. Callers awaiting it see an exception only when
    /// cancellation was requested before the work starts, never for storage failures.
    /// </summary>
    public Task SendDriftAlertAsync(
        string blueprintId,
        long botId,
        string botConfigHash,
        DateTime detectedAtUtc,
        CancellationToken ct,
        string? driftReasonCode = null,
        string? driftReasonDetail = null)
    {
        // This call sits outside the try block, so a cancelled token throws
        // OperationCanceledException to the caller instead of being logged.
        ct.ThrowIfCancellationRequested();

        try
        {
            var connectionString = GetAlertsConnectionString();
            // A whitespace-only string also counts as missing. In that case the alert is dropped
            // with an error log and nothing is inserted.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                _logger.LogError("Failed to store drift alert because the MelriVel alerts database connection is unavailable.");
                return Task.CompletedTask;
            }

            // The round-trip "O" format under the invariant culture keeps full tick precision and
            // the Kind marker, so a Utc value ends in Z.
            var detectedAtUtcValue = detectedAtUtc.ToString("O", CultureInfo.InvariantCulture);
            // Creation time is read separately from the caller's detection time, so the two values
            // can differ.
            var createdAtUtcValue = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

            // The JSON writes missing reason fields as null.
            var payloadJson = JsonSerializer.Serialize(new
            {
                eventType = "BLUEPRINT_CONFIG_DRIFT",
                blueprintId,
                botId,
                botConfigHash,
                detectedAtUtc = detectedAtUtcValue,
                driftReasonCode,
                driftReasonDetail
            });

            // The record repeats the payload values as columns. A missing reason code or detail
            // becomes an empty string here while staying null in PayloadJson.
            var alert = new MelriVelAlertRecord
            {
                EventType = "BLUEPRINT_CONFIG_DRIFT",
                BlueprintId = blueprintId,
                BotId = botId,
                BotConfigHash = botConfigHash,
                DetectedAtUtc = detectedAtUtcValue,
                DriftReasonCode = driftReasonCode ?? string.Empty,
                DriftReasonDetail = driftReasonDetail ?? string.Empty,
                PayloadJson = payloadJson,
                CreatedAtUtc = createdAtUtcValue
            };

            MelriVelAlertRecord.Insert(alert, connectionString);
        }
        catch (Exception ex)
        {
            // Only identifying values are logged. The exception is swallowed and the method still
            // returns a completed task.
            _logger.LogError(ex,
                "Failed to store drift alert for Blueprint {BlueprintId}, Bot {BotId}, Hash {BotConfigHash}.",
                blueprintId, botId, botConfigHash);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Follows the same flow as the drift alert, but for an infrastructure failure described by a
    /// type and free-text detail.
    /// </summary>
    public Task SendCriticalFailureAlertAsync(string failureType, string detail, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        try
        {
            var connectionString = GetAlertsConnectionString();
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                _logger.LogError("Failed to store critical failure alert because the MelriVel alerts database connection is unavailable.");
                return Task.CompletedTask;
            }

            // One timestamp serves as both the detection and the creation time for this alert
            // type.
            var detectedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            var payloadJson = JsonSerializer.Serialize(new
            {
                eventType = "CRITICAL_INFRASTRUCTURE_FAILURE",
                failureType,
                detail,
                detectedAtUtc,
            });

            // Drift fields such as BlueprintId, BotId and BotConfigHash are left unset on this
            // record.
            var alert = new MelriVelAlertRecord
            {
                EventType = "CRITICAL_INFRASTRUCTURE_FAILURE",
                DetectedAtUtc = detectedAtUtc,
                FailureType = failureType,
                Detail = detail,
                PayloadJson = payloadJson,
                CreatedAtUtc = detectedAtUtc,
            };

            MelriVelAlertRecord.Insert(alert, connectionString);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to store critical failure alert. FailureType: {FailureType}, Detail: {Detail}.",
                failureType, detail);
        }

        return Task.CompletedTask;
    }

    private static string GetAlertsConnectionString()
    {
        // Empty when Program.melriVel is null, which the callers treat as no alerts database.
        return Program.melriVel?.DbAlertsConnection ?? string.Empty;
    }
}
