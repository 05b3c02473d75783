/*
 * Serves the simulation and live-deployment HTTP API. It covers pre-flight validation of bundled
 * historical candles, running a starter simulation that returns a readiness summary with
 * deployment gates, reading back per-session signal audits, and a confirmation flow that issues
 * short-lived activation tokens which the pre-live health check later verifies. Handlers load
 * scenario history from the analyzer on the static Program instance, filter and validate it, and
 * turn DataIntegrityException codes into JSON failure payloads through shared builders that also
 * attach user guidance. Activation tokens and per-session locks live in static dictionaries keyed
 * by "botId:sessionId", so every request in the process shares them. A FULL-scope confirmation
 * must mint a token before a TOKEN_ONLY confirmation or the health check can succeed, and a short
 * most-recent-first list records which tracked failure codes have occurred.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelriVel.Data;
using MelriVel.Data.Binance;
using MelriVel.Services;
using MelriVel.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelriVel.Controllers;

/// <summary>
/// Every action requires an authenticated user except the funnel-tracking endpoint, which opts out
/// with AllowAnonymous. Cross-origin requests are refused for the whole controller.
/// </summary>
[DisableCors]
[Authorize]
public class SimulationController : Controller
{
    /// <summary>
    /// Holds one activation token per "botId:sessionId" key, together with the config hash it was
    /// issued against (empty when no bot id was given) and its absolute UTC expiry. Because it is a
    /// record, a with-expression can produce a copy with a different expiry and leave the token
    /// string untouched.
    /// </summary>
    private sealed record ActivationTokenEntry(string Token, string IssuedConfigHash, DateTime ExpiresAtUtc);

    /// <summary>Per-session deployment lock entry. Holds the semaphore and includes a reference counter
    /// so the entry can be safely removed from <see cref="_deploymentLocks"/> when all waiters have exited
    /// and no valid token remains (prevents unbounded dictionary growth).</summary>
    private sealed class LockEntry
    {
        /// <summary>
        /// Counts the threads registered on this entry, whether they are waiting on the gate or
        /// holding it. It changes only through Interlocked, so concurrent requests see one
        /// consistent count, and reaching zero is the signal that the entry may leave the
        /// dictionary.
        /// </summary>
        private int _waiterCount;
        /// <summary>
        /// Has a capacity of one, so at most one request per key runs the confirmation body at a
        /// time while later requests queue behind it.
        /// </summary>
        public readonly SemaphoreSlim Gate = new(1, 1);
        public void AddWaiter() => Interlocked.Increment(ref _waiterCount);
        /// <summary>Decrements the waiter count. Returns true if this was the last waiter.</summary>
        public bool RemoveWaiter() => Interlocked.Decrement(ref _waiterCount) == 0;
    }

    /// <summary>Lock held while a deployment confirmation request is in progress. Disposing it releases
    /// the per-session semaphore and removes the dictionary entry if all waiters are done.</summary>
    private sealed class LockReleaser : IDisposable
    {
        private readonly LockEntry _entry;
        private readonly string _key;
        internal LockReleaser(LockEntry entry, string key) { _entry = entry; _key = key; }
        /// <summary>
        /// The order matters. The gate is released before the waiter count drops, so a thread still
        /// queued can take the gate. When the count reaches zero, the key-and-value overload of
        /// TryRemove deletes the entry only if the dictionary still maps the key to this exact
        /// instance, which leaves any newer entry for the same key in place.
        /// </summary>
        public void Dispose()
        {
            _entry.Gate.Release();
            if (_entry.RemoveWaiter())
                _deploymentLocks.TryRemove(new KeyValuePair<string, LockEntry>(_key, _entry));
        }
    }

    /// <summary>
    /// These strings are sent to clients and are also matched by ordinal comparison in catch
    /// filters, guidance lookup and the tracked-failure set. Changing a value therefore changes the
    /// wire contract and can change which handler or guidance entry is chosen.
    /// </summary>
    internal const string MIN_CANDLE_VIOLATION_CODE = "MIN_CANDLE_VIOLATION";
    internal const string DATA_VALIDATION_FAILURE_CODE = "FAILED_DATA_VALIDATION";
    internal const string DATA_INTEGRITY_EXCEPTION_CODE = "DATA_INTEGRITY_EXCEPTION";
    internal const string SESSION_NOT_FOUND_CODE = "SESSION_NOT_FOUND";
    internal const string SYSTEM_INITIALIZING_CODE = "SYSTEM_INITIALIZING";
    internal const string INVALID_REQUEST_FORMAT_CODE = "INVALID_REQUEST_FORMAT";
    internal const string SYMBOL_REQUIRED_CODE = "SYMBOL_REQUIRED";
    internal const string UNSUPPORTED_SYMBOL_CODE = "UNSUPPORTED_SYMBOL";
    internal const string HISTORY_UNAVAILABLE_CODE = "HISTORY_UNAVAILABLE";
    internal const string BOT_NOT_FOUND_CODE = "BOT_NOT_FOUND";
    internal const string HASH_MISMATCH_CODE = "HASH_MISMATCH";
    internal const string GATE_DATA_UNAVAILABLE_CODE = "GATE_DATA_UNAVAILABLE";
    internal const string AUDIT_PERSISTENCE_FAILURE_CODE = "AUDIT_PERSISTENCE_FAILURE";
    internal const string BLUEPRINT_NOT_FOUND_CODE = "BLUEPRINT_NOT_FOUND";
    internal const string BLUEPRINT_SNAPSHOT_INVALID_CODE = "BLUEPRINT_SNAPSHOT_INVALID";
    internal const string BLUEPRINT_HISTORY_INVALID_DATE_CODE = "BLUEPRINT_HISTORY_INVALID_DATE";
    internal const string BLUEPRINT_HISTORY_DATE_RANGE_CODE = "BLUEPRINT_HISTORY_DATE_RANGE_ERROR";
    internal const string SIMULATION_REQUEST_FAILED_CODE = "SIMULATION_REQUEST_FAILED";
    internal const string CREDENTIAL_MISMATCH_CODE = "CREDENTIAL_MISMATCH";
    internal const string CONNECTION_ERROR_CODE = "CONNECTION_ERROR";
    private const string VALIDATION_PASS_STATUS = "PASS";
    private const string VALIDATION_FAIL_STATUS = "FAIL";
    private const string VALIDATION_REQUEST_FAILED_CODE = "VALIDATION_REQUEST_FAILED";
    internal const string CONNECTION_ERROR_NETWORK_LIMIT_DIAG_CODE = "CONNECTION_ERROR_NETWORK_LIMIT";
    internal const string CONNECTION_ERROR_SERVICE_UNAVAILABLE_DIAG_CODE = "CONNECTION_ERROR_SERVICE_UNAVAILABLE";
    internal const string CONNECTION_ERROR_UNCLASSIFIED_DIAG_CODE = "CONNECTION_ERROR_UNCLASSIFIED";
    internal const string DEPLOYMENT_READY_STATUS = "DEPLOYMENT_READY";
    internal const string DEPLOYMENT_BUSY_CODE = "DEPLOYMENT_BUSY";
    internal const string HASH_VERIFIED_CODE = "HASH_VERIFIED";
    internal const string TOKEN_VALID_CODE = "TOKEN_VALID";
    internal const string TOKEN_EXPIRED_CODE = "TOKEN_EXPIRED";
    internal const string SCOPE_HASH_ONLY = "HASH_ONLY";
    internal const string SCOPE_TOKEN_ONLY = "TOKEN_ONLY";
    internal const string SCOPE_FULL = "FULL";
    internal const string HEALTH_CHECK_SERVICE_UNAVAILABLE_STATUS = "SERVICE_UNAVAILABLE";
    internal const string HEALTH_CHECK_TOKEN_INVALID_CODE = "HEALTH_CHECK_TOKEN_INVALID";
    /// <summary>
    /// Applies only to wizard runs. A durationCandles of 9 throws MIN_CANDLE_VIOLATION and 10
    /// passes. Non-wizard runs are bounded only by the engine's lookback minimum.
    /// </summary>
    private const int WIZARD_MIN_CANDLES = 10;
    private const string HELP_ROUTE = "/docs";
    private const int TOP_CONTRIBUTOR_LIMIT = 3;
    /// <summary>
    /// Used both as the wait advised in rate-limit messages and as retryAfterSeconds in the health
    /// check response when the service reports RATE_LIMITED.
    /// </summary>
    private const int CONNECTION_ERROR_RETRY_WAIT_SECONDS = 60;
    /// <summary>
    /// An activation token minted at time T is accepted while the current UTC time is before T plus
    /// 300 seconds. Every check in this class treats it as expired from that instant on, because
    /// they compare with &gt;= against ExpiresAtUtc.
    /// </summary>
    private const int TOKEN_TTL_SECONDS = 300;
    /// <summary>
    /// The longest a confirmation request waits for the per-key gate before it gives up and answers
    /// DEPLOYMENT_BUSY with status 503.
    /// </summary>
    private const int LOCK_ACQUIRE_TIMEOUT_MS = 5000;
    private const int MAX_RECENT_DEPLOYMENT_FAILURE_CODES = 5;
    private const int MAX_RECENT_BLUEPRINT_ALERTS = 10;
    internal const string BLUEPRINT_DRIFT_WEBHOOK_MISSING_FIELD_CODE = "MISSING_REQUIRED_FIELD";
    internal const string BOT_BLUEPRINT_OWNER_MISMATCH_CODE = "BOT_BLUEPRINT_OWNER_MISMATCH";
    internal const string MISSING_MARKET_REGIME_CODE = "MISSING_MARKET_REGIME";
    private const int BLUEPRINT_VALIDATION_KPI_DEFAULT_WINDOW_DAYS = 30;
    /// <summary>
    /// The field is static because ASP.NET Core creates a controller per request, and the per-key
    /// gate has to be visible to every concurrent request. An entry is removed when its last waiter
    /// leaves and no unexpired token remains for the key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, LockEntry> _deploymentLocks = new();
    /// <summary>
    /// An in-memory token store keyed "botId:sessionId". Only the FULL confirmation path and the
    /// test helper write to it. Gate status, the TOKEN_ONLY scope and the pre-live health check
    /// read it. Being a static field, it is emptied when the process restarts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ActivationTokenEntry> _activationTokens = new();
    /// <summary>
    /// Only these five codes enter the recent list, compared case-insensitively. Any other code
    /// passed to TrackDeploymentFailureCode, such as FAILED_DATA_VALIDATION, is dropped silently.
    /// </summary>
    private static readonly HashSet<string> _trackedDeploymentFailureCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        HASH_MISMATCH_CODE,
        CREDENTIAL_MISMATCH_CODE,
        CONNECTION_ERROR_CODE,
        HEALTH_CHECK_TOKEN_INVALID_CODE,
        DATA_INTEGRITY_EXCEPTION_CODE
    };
    /// <summary>
    /// A separate lock object guards the list, because List&lt;T&gt; has no thread safety of its
    /// own and requests run concurrently.
    /// </summary>
    private static readonly object _recentDeploymentFailureCodesLock = new();
    /// <summary>
    /// Kept most-recent-first with no duplicates and at most MAX_RECENT_DEPLOYMENT_FAILURE_CODES
    /// entries. Only TrackDeploymentFailureCode changes it, and only under the lock.
    /// </summary>
    private static readonly List<string> _recentDeploymentFailureCodes = new();

    /// <summary>Test-only override for the per-session lock acquire timeout.
    /// When &gt; 0 takes precedence over <see cref="LOCK_ACQUIRE_TIMEOUT_MS"/>.</summary>
    internal static int _lockTimeoutMsOverride = 0;

    /// <summary>Forces the activation token for the given lock key to expire immediately.
    /// Called by security-regression tests to simulate a token that has aged past its TTL
    /// without waiting five real minutes.</summary>
    internal static void ExpireTokenForTesting(string lockKey)
    {
        // A key with no stored token is left alone. An existing entry is replaced by a copy whose
        // expiry is one second in the past, so every expiry comparison in the controller
        // (DateTime.UtcNow >= ExpiresAtUtc) treats it as expired at once.
        if (_activationTokens.TryGetValue(lockKey, out var existing))
            _activationTokens[lockKey] = existing with { ExpiresAtUtc = DateTime.UtcNow.AddSeconds(-1) };
    }

    /// <summary>
    /// Acquires the per-key deployment lock (increments waiter count, waits for gate) and returns
    /// a <see cref="LockReleaser"/> that releases the gate and decrements the waiter count.
    /// Used by security-regression tests to simulate a concurrent in-flight operation.
    /// Keep in sync with the inline lock-acquire pattern in <see cref="ConfirmLiveDeployment"/>.
    /// </summary>
    internal static IDisposable AcquireLockForTesting(string lockKey)
    {
        // The caller registers as a waiter before the blocking, untimed Wait. A releasing thread
        // therefore sees a non-zero count and cannot remove this entry while the caller is still
        // queued on it.
        var entry = _deploymentLocks.GetOrAdd(lockKey, _ => new LockEntry());
        entry.AddWaiter();
        entry.Gate.Wait();
        return new LockReleaser(entry, lockKey);
    }

    private static void TrackDeploymentFailureCode(string failureCode)
    {
        // Null, empty and whitespace codes return at once, so callers can pass optional codes
        // without checking them first.
        if (string.IsNullOrWhiteSpace(failureCode))
            return;

        // Trims and upper-cases the code, so " hash_mismatch " becomes "HASH_MISMATCH" before the
        // membership test and before it is stored.
        var normalizedCode = failureCode.Trim().ToUpperInvariant();
        if (!_trackedDeploymentFailureCodes.Contains(normalizedCode))
            return;

        lock (_recentDeploymentFailureCodesLock)
        {
            // Moves the code to the front. With [CONNECTION_ERROR, HASH_MISMATCH] stored, tracking
            // HASH_MISMATCH removes the old copy and inserts it at index 0, giving [HASH_MISMATCH,
            // CONNECTION_ERROR] and never a duplicate.
            _recentDeploymentFailureCodes.RemoveAll(code =>
                string.Equals(code, normalizedCode, StringComparison.OrdinalIgnoreCase));
            _recentDeploymentFailureCodes.Insert(0, normalizedCode);

            // Trims the list from the tail. If a sixth distinct code arrives, the list briefly
            // holds six entries and RemoveRange(5, 1) drops the oldest one.
            if (_recentDeploymentFailureCodes.Count > MAX_RECENT_DEPLOYMENT_FAILURE_CODES)
                _recentDeploymentFailureCodes.RemoveRange(
                    MAX_RECENT_DEPLOYMENT_FAILURE_CODES,
                    _recentDeploymentFailureCodes.Count - MAX_RECENT_DEPLOYMENT_FAILURE_CODES);
        }
    }

    private static string[] SnapshotRecentDeploymentFailureCodes()
    {
        lock (_recentDeploymentFailureCodesLock)
        {
            // Copies the list while holding the same lock the writer uses, so callers get a stable
            // array that later tracking cannot change.
            return _recentDeploymentFailureCodes.ToArray();
        }
    }

    private readonly ILogger<SimulationController> _logger;
    private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly Dictionary<string, string> _symbolScenarioMap = new(StringComparer.OrdinalIgnoreCase)
    {
        { "ETHUSDT", "default" },
        { "BTCUSDT", "btc" },
        { "ADAUSDT", "ada" },
        { "DOGEUSDT", "doge" },
        { "LTCUSDT", "ltc" },
        { "SOLUSDT", "sol" },
        { "XRPUSDT", "xrp" },
        { "XLMUSDT", "xlm" },
        { "SHIBUSDT", "shib" },
        { "TRXUSDT", "trx" }
    };

    public SimulationController(ILogger<SimulationController> logger)
    {
        // A null logger falls back to the no-op NullLogger. The logger is later handed to
        // IndicatorRecommendationService, so it is never null there.
        _logger = logger ?? NullLogger<SimulationController>.Instance;
    }

    /// <summary>
    /// The strict variant. A blank connection string raises DataIntegrityException instead of
    /// skipping, and a valid one bumps the "run_sample" counter stored through that connection.
    /// </summary>
    internal static void TrackRunSampleUsage(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new DataIntegrityException("Simulation endpoint usage tracking requires a connection string.");

        SimulationEndpointUsageCounter.Increment("run_sample", connectionString);
    }

    private static void TryTrackRunSampleUsage(string? connectionString)
    {
        // Returns before calling the strict method, so its blank-string throw can never fire from
        // here. Any other failure is logged as a console warning and the simulation request
        // continues.
        if (string.IsNullOrWhiteSpace(connectionString))
            return;

        try
        {
            TrackRunSampleUsage(connectionString);
        }
        catch (Exception ex)
        {
            Program.melriVel?.ConsoleLogWarning(
                $"Simulation endpoint usage tracking failed: {ex.Message}");
        }
    }

    private static void TryTrackFunnelStep(
        string? connectionString,
        string? sessionId,
        string funnelStage,
        string funnelStep,
        bool successFlag)
    {
        // Tracking needs both a connection and a session id. With either missing, nothing is
        // recorded and no error is raised.
        if (string.IsNullOrWhiteSpace(connectionString) || string.IsNullOrWhiteSpace(sessionId))
            return;

        // Failures are swallowed after a warning, so funnel analytics can never fail the
        // simulation or deployment request that triggered them.
        try
        {
            EngineeringFunnelTrackingService.Track(
                connectionString,
                sessionId,
                funnelStage,
                funnelStep,
                successFlag);
        }
        catch (Exception ex)
        {
            Program.melriVel?.ConsoleLogWarning(
                $"Engineering funnel tracking failed: {ex.Message}");
        }
    }

    private async Task<string> ReadJsonAsync(HttpRequest request)
    {
        try
        {
            // Reads the whole body as one string. Disposing the StreamReader also disposes the
            // request body stream, so the body can be read only once per request.
            using var reader = new StreamReader(request.Body);
            return await reader.ReadToEndAsync();
        }
        catch (Exception ex)
        {
            Program.melriVel?.ConsoleLogError(
                $"Simulation request read failed: {ex.Message}");
            // A read failure is logged and turned into an empty string. The caller treats an empty
            // string like an empty body, so a broken stream also ends as INVALID_REQUEST_FORMAT.
            return string.Empty;
        }
    }

    private static FailureGuidance GetFailureGuidance(string code)
    {
        // Built on every call from the map keys, so the unsupported-symbol message lists exactly
        // the symbols that RunSample accepts.
        var supportedSymbols = string.Join(", ", _symbolScenarioMap.Keys);

        // The switch matches the code by exact ordinal string. A code not listed here, such as
        // MISSING_MARKET_REGIME or CONNECTION_ERROR, falls to the generic entry at the end.
        // ChecklistKey tells the client which checklist area (symbol, lookback, ohlcv, simulation
        // or deployment) the failure belongs to.
        return code switch
        {
            SYSTEM_INITIALIZING_CODE => new FailureGuidance
            {
                UserTitle = "MelriVel is still starting up",
                Diagnosis = "Simulation service unavailable",
                UserMessage = "The simulation service is not ready yet, so the wizard could not start the run.",
                UserAction = "Wait a moment for MelriVel to finish starting, then retry the simulation.",
                ChecklistKey = "simulation",
                NextSteps = new List<string>
                {
                    "Wait for MelriVel startup to finish.",
                    "Run the wizard simulation again."
                }
            },
            INVALID_REQUEST_FORMAT_CODE => new FailureGuidance
            {
                UserTitle = "The wizard request could not be read",
                Diagnosis = "Invalid request format",
                UserMessage = "MelriVel could not parse the simulation request, so the run stopped before loading any data.",
                UserAction = "Return to the wizard and submit the simulation again.",
                ChecklistKey = "simulation",
                NextSteps = new List<string>
                {
                    "Return to the previous wizard step.",
                    "Submit the mandatory simulation again."
                }
            },
            BLUEPRINT_HISTORY_INVALID_DATE_CODE => new FailureGuidance
            {
                UserTitle = "Dates must use yyyy-MM-dd",
                Diagnosis = "Invalid historical date format",
                UserMessage = "MelriVel could not parse one or both historical validation dates. Use the yyyy-MM-dd format.",
                UserAction = "Correct the start and end dates, then retry the Blueprint validation.",
                ChecklistKey = "lookback",
                NextSteps = new List<string>
                {
                    "Enter both dates in yyyy-MM-dd format.",
                    "Retry the Blueprint historical validation request."
                }
            },
            BLUEPRINT_HISTORY_DATE_RANGE_CODE => new FailureGuidance
            {
                UserTitle = "Choose an end date after the start date",
                Diagnosis = "Invalid historical date range",
                UserMessage = "MelriVel requires the historical end date to be later than the start date before it can validate the Blueprint.",
                UserAction = "Adjust the historical date range and retry the validation.",
                ChecklistKey = "lookback",
                NextSteps = new List<string>
                {
                    "Set a start date earlier than the end date.",
                    "Retry the Blueprint historical validation request."
                }
            },
            SYMBOL_REQUIRED_CODE => new FailureGuidance
            {
                UserTitle = "Choose a symbol before running the simulation",
                Diagnosis = "Missing symbol",
                UserMessage = "The wizard cannot start until a supported trading pair is selected.",
                UserAction = "Pick a symbol in Step 1, then rerun the simulation.",
                ChecklistKey = "symbol",
                NextSteps = new List<string>
                {
                    "Go back to Step 1.",
                    "Select one of the supported symbols and try again."
                }
            },
            UNSUPPORTED_SYMBOL_CODE => new FailureGuidance
            {
                UserTitle = "This symbol is not available in starter history",
                Diagnosis = "Unsupported symbol history",
                UserMessage = $"The starter wizard only includes bundled historical data for {supportedSymbols}.",
                UserAction = "Choose one of the supported symbols and rerun the simulation.",
                ChecklistKey = "symbol",
                NextSteps = new List<string>
                {
                    "Select one of the supported symbols shown in the wizard.",
                    "Run the mandatory simulation again."
                }
            },
            HISTORY_UNAVAILABLE_CODE => new FailureGuidance
            {
                UserTitle = "Historical data could not be loaded",
                Diagnosis = "Missing historical data",
                UserMessage = "MelriVel could not find stored price history for the selected symbol, so the wizard stopped before the simulation began.",
                UserAction = "Choose a different supported symbol or restore the missing dataset, then try again.",
                ChecklistKey = "lookback",
                NextSteps = new List<string>
                {
                    "Pick another supported symbol with available history.",
                    "Retry the simulation after the dataset is restored."
                }
            },
            "INSUFFICIENT_DATA_LOOKBACK" => new FailureGuidance
            {
                UserTitle = "More price history is needed",
                Diagnosis = "Insufficient price history",
                UserMessage = $"This simulation needs at least {SimulationEngineService.MINIMUM_LOOKBACK_CANDLES} candles before it can check the strategy safely.",
                UserAction = "Try a symbol with deeper history, such as BTCUSDT or ETHUSDT, and run the check again.",
                ChecklistKey = "lookback",
                NextSteps = new List<string>
                {
                    $"Use a symbol or dataset with at least {SimulationEngineService.MINIMUM_LOOKBACK_CANDLES} candles.",
                    "Retry the simulation after selecting a deeper history source."
                }
            },
            DATA_VALIDATION_FAILURE_CODE => new FailureGuidance
            {
                UserTitle = "Historical data is missing required values",
                Diagnosis = "Invalid OHLCV data",
                UserMessage = "The selected history contains incomplete candles, so MelriVel stopped before running the simulation.",
                UserAction = "Try a different symbol or date range, then run the check again.",
                ChecklistKey = "ohlcv",
                NextSteps = new List<string>
                {
                    "Use historical candles with non-zero open, high, low, close, and volume values.",
                    "Run the simulation again after correcting the data source."
                }
            },
            DATA_INTEGRITY_EXCEPTION_CODE => new FailureGuidance
            {
                UserTitle = "MelriVel found a data integrity issue",
                Diagnosis = "Data integrity check failed",
                UserMessage = "MelriVel stopped because the selected history or simulation record did not pass the required integrity checks.",
                UserAction = "Refresh the data or restart MelriVel, then try the simulation again.",
                ChecklistKey = "simulation",
                NextSteps = new List<string>
                {
                    "Refresh the wizard inputs or reload the selected history source.",
                    "Retry the simulation after the integrity check passes.",
                    "If the issue repeats, restart MelriVel before continuing."
                }
            },
            MIN_CANDLE_VIOLATION_CODE => new FailureGuidance
            {
                UserTitle = "Increase the candle count",
                Diagnosis = "Wizard minimum candle requirement",
                UserMessage = $"The starter wizard needs at least {WIZARD_MIN_CANDLES} candles before it can begin the required simulation.",
                UserAction = "Raise the candle count to 10 or more and try again.",
                ChecklistKey = "lookback",
                NextSteps = new List<string>
                {
                    $"Set the wizard candle count to at least {WIZARD_MIN_CANDLES}.",
                    "Retry the mandatory simulation."
                }
            },
            BOT_NOT_FOUND_CODE => new FailureGuidance
            {
                UserTitle = "The saved bot configuration could not be found",
                Diagnosis = "Missing bot configuration",
                UserMessage = "MelriVel could not verify the requested bot before running the simulation.",
                UserAction = "Reload the bot, then start the simulation again.",
                ChecklistKey = "simulation",
                NextSteps = new List<string>
                {
                    "Refresh the bot configuration screen.",
                    "Restart the wizard simulation after the bot loads."
                }
            },
            BLUEPRINT_NOT_FOUND_CODE => new FailureGuidance
            {
                UserTitle = "The requested Blueprint Draft could not be found",
                Diagnosis = "Missing archived Blueprint",
                UserMessage = "MelriVel could not locate the Blueprint Draft required for historical validation.",
                UserAction = "Confirm the Blueprint ID and try the validation again.",
                ChecklistKey = "simulation",
                NextSteps = new List<string>
                {
                    "Confirm the Blueprint ID matches a saved Blueprint Draft.",
                    "Retry the historical validation after locating the archived Blueprint."
                }
            },
            BLUEPRINT_SNAPSHOT_INVALID_CODE => new FailureGuidance
            {
                UserTitle = "The archived Blueprint snapshot is incomplete",
                Diagnosis = "Invalid Blueprint snapshot",
                UserMessage = "MelriVel could not reconstruct the archived bot configuration from this Blueprint Draft.",
                UserAction = "Save the Blueprint Draft again from a valid simulation session, then retry validation.",
                ChecklistKey = "simulation",
                NextSteps = new List<string>
                {
                    "Open the archived Blueprint source session.",
                    "Save a fresh Blueprint Draft, then retry the historical validation."
                }
            },
            HASH_MISMATCH_CODE => new FailureGuidance
            {
                UserTitle = "Bot settings changed before the simulation ran",
                Diagnosis = "Bot settings changed",
                UserMessage = "MelriVel detected that the saved bot settings no longer match the simulation request.",
                UserAction = "Reload the bot settings and start the simulation again.",
                ChecklistKey = "simulation",
                NextSteps = new List<string>
                {
                    "Reload the current bot configuration.",
                    "Run the simulation again with the refreshed settings."
                }
            },
            AUDIT_PERSISTENCE_FAILURE_CODE => new FailureGuidance
            {
                UserTitle = "MelriVel could not save the simulation audit",
                Diagnosis = "Audit persistence blocked",
                UserMessage = "The simulation did not finish because MelriVel could not commit the audit trail safely.",
                UserAction = "Try the simulation again. If the problem repeats, restart MelriVel before continuing.",
                ChecklistKey = "simulation",
                NextSteps = new List<string>
                {
                    "Retry the simulation to see if the audit store becomes available.",
                    "If the error repeats, restart MelriVel before continuing."
                }
            },
            GATE_DATA_UNAVAILABLE_CODE => new FailureGuidance
            {
                UserTitle = "Deployment readiness data is temporarily unavailable",
                Diagnosis = "Readiness gate status unavailable",
                UserMessage = "MelriVel finished the simulation but could not prepare the deployment readiness summary.",
                UserAction = "Retry the readiness view in a moment or re-run the simulation if the problem persists.",
                ChecklistKey = "deployment",
                NextSteps = new List<string>
                {
                    "Wait a moment and retry loading the deployment readiness summary.",
                    "If the issue persists, re-run the simulation to regenerate the readiness payload."
                }
            },
            SIMULATION_REQUEST_FAILED_CODE => new FailureGuidance
            {
                UserTitle = "MelriVel could not complete the simulation",
                Diagnosis = "Unexpected simulation failure",
                UserMessage = "An unexpected application error stopped the simulation before completion.",
                UserAction = "Try the simulation again. If the problem repeats, restart MelriVel and recheck the wizard inputs.",
                ChecklistKey = "simulation",
                NextSteps = new List<string>
                {
                    "Retry the mandatory simulation.",
                    "If the error repeats, restart MelriVel and review the selected inputs."
                }
            },
            _ => new FailureGuidance
            {
                UserTitle = "MelriVel could not complete the simulation",
                Diagnosis = "Simulation request blocked",
                UserMessage = "The simulation stopped before completion.",
                UserAction = "Review the wizard inputs and try again.",
                ChecklistKey = "simulation",
                NextSteps = new List<string>
                {
                    "Review the current symbol and wizard inputs.",
                    "Retry the simulation."
                }
            }
        };
    }

    /// <summary>
    /// Holds the user-facing texts that CreateFailureResult copies into the JSON payload. Every
    /// property defaults to a non-null value, so those payload fields are never null even if an
    /// entry leaves one unset.
    /// </summary>
    private sealed class FailureGuidance
    {
        public string UserTitle { get; init; } = string.Empty;
        public string Diagnosis { get; init; } = string.Empty;
        public string UserMessage { get; init; } = string.Empty;
        public string UserAction { get; init; } = string.Empty;
        public string ChecklistKey { get; init; } = string.Empty;
        public List<string> NextSteps { get; init; } = new();
    }

    private static bool IsAnalyzerConnectionHealthy(Analyzer.StatusType analyzerStatus)
    {
        // Only Idle, AnalyizingConditions and GettingSymbols count as a healthy live connection.
        // StartingUp, NoSettingsError and every other status make the deployment gates, the beta
        // check and FULL confirmation treat the connection as not ready.
        return analyzerStatus == Analyzer.StatusType.Idle
            || analyzerStatus == Analyzer.StatusType.AnalyizingConditions
            || analyzerStatus == Analyzer.StatusType.GettingSymbols;
    }

    private static ConnectionErrorDiagnosisViewModel BuildConnectionErrorDiagnosis(Analyzer analyzer)
    {
        // Active network reading or writing is read as a sign of rate limiting or network delay.
        var isRateLimitedCommState = analyzer.CurrentCommStatus == Analyzer.CommStatusType.NetReading
            || analyzer.CurrentCommStatus == Analyzer.CommStatusType.NetWriting;
        // Credentials count as missing when the secret is blank, or when both the wallet and the
        // API key are blank. With the secret and the API key set and the wallet blank, they are
        // not missing.
        var hasMissingCredentials = string.IsNullOrWhiteSpace(analyzer.Settings.MarketAPISec)
            || (string.IsNullOrWhiteSpace(analyzer.Settings.MarketWallet) && string.IsNullOrWhiteSpace(analyzer.Settings.MarketAPI));

        // This branch is checked first, but it wins only when credentials are present. With
        // missing credentials, even an active network state falls to the next branch and is
        // reported as service unavailable.
        if (isRateLimitedCommState && !hasMissingCredentials)
        {
            return new ConnectionErrorDiagnosisViewModel
            {
                code = CONNECTION_ERROR_NETWORK_LIMIT_DIAG_CODE,
                userTitle = "Exchange connection temporarily delayed",
                userMessage = $"Rate limit or network delay detected while MelriVel was checking the live exchange connection. Please wait {CONNECTION_ERROR_RETRY_WAIT_SECONDS} seconds and retry verification.",
                suggestedWaitSeconds = CONNECTION_ERROR_RETRY_WAIT_SECONDS,
                nextSteps = new List<string>
                {
                    $"Wait {CONNECTION_ERROR_RETRY_WAIT_SECONDS} seconds before retrying the deployment verification.",
                    "Keep MelriVel running so the analyzer can finish reconnecting to the exchange.",
                    "If the delay persists, confirm your exchange service is reachable and then retry."
                }
            };
        }

        // Startup, missing settings or missing credentials all give the same SERVICE_UNAVAILABLE
        // diagnosis, and no wait time is suggested.
        if (analyzer.CurrentStatus == Analyzer.StatusType.StartingUp ||
            analyzer.CurrentStatus == Analyzer.StatusType.NoSettingsError ||
            hasMissingCredentials)
        {
            return new ConnectionErrorDiagnosisViewModel
            {
                code = CONNECTION_ERROR_SERVICE_UNAVAILABLE_DIAG_CODE,
                userTitle = "Live exchange service unavailable",
                userMessage = "MelriVel could not confirm a healthy live exchange service. Check that your market credentials are current, verify the exchange service status, or contact support before retrying.",
                nextSteps = new List<string>
                {
                    "Open Settings and confirm your market credentials are current.",
                    "Check whether the exchange service or your local network access is currently unavailable.",
                    "If the problem persists, contact support with your market name and current startup logs."
                }
            };
        }

        // Any unhealthy state not matched above lands here. Each call writes a console warning
        // with both statuses so the case can be traced, and it returns a diagnosis that carries an
        // extra warning text.
        var warning = "MelriVel could not determine the exact connection failure yet. Internal diagnostics are being improved for this scenario.";

        Program.melriVel?.ConsoleLogWarning(
            $"ConfirmLiveDeployment: unclassified connection failure. Status={analyzer.CurrentStatus}, CommStatus={analyzer.CurrentCommStatus}.");

        return new ConnectionErrorDiagnosisViewModel
        {
            code = CONNECTION_ERROR_UNCLASSIFIED_DIAG_CODE,
            userTitle = "Live market connection not ready",
            userMessage = "MelriVel could not confirm an active live market connection. Check your exchange settings and try again.",
            warning = warning,
            nextSteps = new List<string>
            {
                "Wait for MelriVel to finish starting up or reconnecting, then try again.",
                "If the problem persists, review your exchange settings before re-running deployment verification."
            }
        };
    }

    private static ConnectionErrorDiagnosisViewModel BuildHealthyConnectionDiagnosis()
    {
        return new ConnectionErrorDiagnosisViewModel
        {
            code = "CONNECTION_OK",
            userTitle = "Live analyzer connection ready",
            userMessage = "MelriVel confirmed an active live analyzer connection for deployment.",
            nextSteps = new List<string>
            {
                "Review the readiness summary and activate the live bot when you are ready."
            }
        };
    }

    private JsonResult CreateConnectionErrorResponse(Analyzer analyzer)
    {
        var diagnosis = BuildConnectionErrorDiagnosis(analyzer);
        const string ixsanorGenericUserMessage = "MelriVel could not confirm an active live market connection. Check your exchange settings and try again.";
        // For an unclassified diagnosis, the top-level message and userMessage use the fixed
        // generic text. Classified diagnoses pass their own userMessage through, and the nested
        // diagnosis object is returned unchanged in both cases.
        var ixsanorUserMessage = diagnosis.code == CONNECTION_ERROR_UNCLASSIFIED_DIAG_CODE
            ? ixsanorGenericUserMessage
            : diagnosis.userMessage;

        // Records CONNECTION_ERROR in the recent-failure list and answers 503. The top-level code
        // stays CONNECTION_ERROR while the finer classification travels in diagnosis.code.
        TrackDeploymentFailureCode(CONNECTION_ERROR_CODE);
        Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        return Json(new
        {
            code = CONNECTION_ERROR_CODE,
            error = CONNECTION_ERROR_CODE,
            userTitle = diagnosis.userTitle,
            userMessage = ixsanorUserMessage,
            message = ixsanorUserMessage,
            helpRoute = HELP_ROUTE,
            diagnosis = diagnosis
        });
    }

    private static DeploymentGateStatusViewModel BuildDeploymentGateStatus(
        long botId,
        string sessionId,
        string simulationBotConfigHash,
        string botConnectionString,
        Analyzer analyzer)
    {
        // Each precondition throws with GATE_DATA_UNAVAILABLE, which RunSample catches and answers
        // with 503. The simulation has already run by then, so only the readiness payload is lost.
        if (string.IsNullOrWhiteSpace(sessionId))
            throw new DataIntegrityException(
                "Deployment gate status requires a simulation session ID.",
                GATE_DATA_UNAVAILABLE_CODE);

        if (string.IsNullOrWhiteSpace(simulationBotConfigHash))
            throw new DataIntegrityException(
                "Deployment gate status requires the simulation bot configuration hash.",
                GATE_DATA_UNAVAILABLE_CODE);

        // A connection string is needed only when a bot will be reloaded, so wizard runs without a
        // bot (botId 0 or less) may omit it.
        if (botId > 0 && string.IsNullOrWhiteSpace(botConnectionString))
            throw new DataIntegrityException(
                "Deployment gate status requires the bot database connection.",
                GATE_DATA_UNAVAILABLE_CODE);

        if (analyzer == null)
            throw new DataIntegrityException(
                "Deployment gate status requires an active analyzer instance.",
                GATE_DATA_UNAVAILABLE_CODE);

        var gateStatus = new DeploymentGateStatusViewModel
        {
            simulationBotConfigHash = simulationBotConfigHash
        };

        // Reloads the bot and recomputes its hash in the LiveBot context, then compares it
        // case-insensitively with the hash the simulation used. A difference gives DRIFTED, which
        // later keeps the token gate at PENDING.
        if (botId > 0)
        {
            var bot = TradeBot.GetById(botId, botConnectionString);
            if (bot == null)
            {
                throw new DataIntegrityException(
                    $"Deployment gate status could not reload bot ID {botId}.",
                    GATE_DATA_UNAVAILABLE_CODE);
            }

            var currentHash = TradeBot.ComputeConfigHash(bot, ConfigHashSourceContext.LiveBot);
            if (!string.Equals(currentHash, simulationBotConfigHash, StringComparison.OrdinalIgnoreCase))
            {
                gateStatus.hashCheckStatus = "DRIFTED";
                gateStatus.hashCheckDetails = "The saved bot configuration no longer matches the simulation snapshot.";
            }
            else
            {
                gateStatus.hashCheckStatus = "SUCCESS";
                gateStatus.hashCheckDetails = "The saved bot configuration still matches the simulation snapshot.";
            }
        }
        else
        {
            // With no saved bot there is nothing to drift from, so the hash gate passes on the
            // simulation's own hash.
            gateStatus.hashCheckStatus = "SUCCESS";
            gateStatus.hashCheckDetails = "This wizard simulation captured a valid deployment hash for the current setup snapshot.";
        }

        if (IsAnalyzerConnectionHealthy(analyzer.CurrentStatus))
        {
            var diagnosis = BuildHealthyConnectionDiagnosis();
            gateStatus.connectionHealthStatus = "OK";
            gateStatus.connectionHealthDetails = diagnosis.userMessage;
            gateStatus.diagnosis = diagnosis;
        }
        else
        {
            var diagnosis = BuildConnectionErrorDiagnosis(analyzer);
            // Only the network-limit diagnosis becomes RATE_LIMITED. The service-unavailable and
            // unclassified diagnoses both map to SERVICE_UNAVAILABLE.
            gateStatus.connectionHealthStatus = diagnosis.code == CONNECTION_ERROR_NETWORK_LIMIT_DIAG_CODE
                ? "RATE_LIMITED"
                : HEALTH_CHECK_SERVICE_UNAVAILABLE_STATUS;
            gateStatus.connectionHealthDetails = diagnosis.userMessage;
            gateStatus.diagnosis = diagnosis;
        }

        // Uses the same "botId:sessionId" key format as ConfirmLiveDeployment. RunSample passes a
        // freshly generated session id, so normally no token is stored and one of the last two
        // branches decides the token status.
        var lockKey = $"{botId}:{sessionId}";
        // Branches are tried in order: a live token reports SUCCESS with its expiry, an expired
        // token reports EXPIRED, no token with both other gates passing reports SUCCESS, and
        // anything else reports PENDING.
        if (_activationTokens.TryGetValue(lockKey, out var existingToken) &&
            existingToken != null &&
            DateTime.UtcNow < existingToken.ExpiresAtUtc &&
            existingToken != null)
        {
            gateStatus.tokenStatus = "SUCCESS";
            gateStatus.tokenDetails = "A deployment activation window is already available for this session.";
            gateStatus.expiresAtUtc = existingToken.ExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture);
        }
        else if (existingToken != null && DateTime.UtcNow >= existingToken.ExpiresAtUtc)
        {
            gateStatus.tokenStatus = "EXPIRED";
            gateStatus.tokenDetails = "A previous activation token expired. Request a fresh activation window before deploying.";
            gateStatus.expiresAtUtc = existingToken.ExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture);
        }
        else if (gateStatus.hashCheckStatus == "SUCCESS" && gateStatus.connectionHealthStatus == "OK")
        {
            // SUCCESS here means a token could be issued, not that one exists, so expiresAtUtc
            // stays unset in this branch.
            gateStatus.tokenStatus = "SUCCESS";
            gateStatus.tokenDetails = "MelriVel can issue an activation token as soon as you activate live trading.";
        }
        else
        {
            gateStatus.tokenStatus = "PENDING";
            gateStatus.tokenDetails = "Activation remains blocked until the hash and connection gates both pass.";
        }

        return gateStatus;
    }

    private static List<string> BuildDeploymentNextActionItems(
        SimulationSummaryViewModel summary,
        DeploymentGateStatusViewModel gateStatus)
    {
        // A run with no trades returns only these two items and skips every gate-based hint,
        // whatever the gate statuses are.
        if (summary.totalTrades <= 0)
        {
            return new List<string>
            {
                "Review the selected symbol and history window to understand why no trades were recorded.",
                "Adjust the setup or re-run the simulation before attempting live deployment."
            };
        }

        // Items add up independently. With negative P&L, a hash of SUCCESS, a connection of
        // RATE_LIMITED and a token of PENDING, the list holds the P&L warning, the wait hint and
        // the activation-blocked note.
        var actionItems = new List<string>();

        if (summary.totalPnl <= 0)
            actionItems.Add("Review the historical audit before proceeding. This simulation did not finish with positive P&L.");

        if (!string.Equals(gateStatus.hashCheckStatus, "SUCCESS", StringComparison.OrdinalIgnoreCase))
            actionItems.Add("Save the current bot settings and re-run the simulation so the deployment hash matches the tested configuration.");

        if (string.Equals(gateStatus.connectionHealthStatus, "RATE_LIMITED", StringComparison.OrdinalIgnoreCase))
            actionItems.Add($"Wait {CONNECTION_ERROR_RETRY_WAIT_SECONDS} seconds for the exchange connection to recover, then refresh the readiness view.");
        else if (!string.Equals(gateStatus.connectionHealthStatus, "OK", StringComparison.OrdinalIgnoreCase))
            actionItems.Add("Confirm that the live analyzer and exchange connection are healthy before activating live trading.");

        if (!string.Equals(gateStatus.tokenStatus, "SUCCESS", StringComparison.OrdinalIgnoreCase))
            actionItems.Add("Activation will stay unavailable until MelriVel can validate both the configuration hash and the live connection.");

        // The all-ready message appears only when no other item was added, so it never sits beside
        // a warning.
        if (actionItems.Count == 0)
            actionItems.Add("All deployment gates are ready. Activate the live bot when you are prepared to trade with real capital.");

        return actionItems;
    }

    private static string NormalizePublicValidationFailureCode(string? failureCode)
    {
        // A missing code is reported publicly as a data integrity failure rather than left blank.
        if (string.IsNullOrWhiteSpace(failureCode))
            return DATA_INTEGRITY_EXCEPTION_CODE;

        // Folds two internal codes into DATA_INTEGRITY_EXCEPTION for the public code field, and
        // passes every other code through unchanged.
        return failureCode switch
        {
            DATA_VALIDATION_FAILURE_CODE => DATA_INTEGRITY_EXCEPTION_CODE,
            AUDIT_PERSISTENCE_FAILURE_CODE => DATA_INTEGRITY_EXCEPTION_CODE,
            _ => failureCode
        };
    }

    private JsonResult CreateFailureResult(
        string code,
        string detail,
        int statusCode,
        bool includeValidationFields,
        string? failureCode = null,
        string? validationFailureCode = null)
    {
        // Both optional codes default to the primary code. When RunSample reports a data
        // validation failure, it passes DATA_INTEGRITY_EXCEPTION as the code and the validation
        // code, and FAILED_DATA_VALIDATION as the failure code. Guidance then comes from the
        // integrity entry while failureCode keeps the finer cause.
        var resolvedFailureCode = string.IsNullOrWhiteSpace(failureCode) ? code : failureCode;
        var resolvedValidationFailureCode = string.IsNullOrWhiteSpace(validationFailureCode) ? code : validationFailureCode;
        var guidance = GetFailureGuidance(resolvedValidationFailureCode);

        // Both codes are offered to the recent-failure list. In the case above, only
        // DATA_INTEGRITY_EXCEPTION is recorded, because FAILED_DATA_VALIDATION is not in the
        // tracked set. When the two codes are equal, the second call just moves the same code to
        // the front again.
        TrackDeploymentFailureCode(resolvedValidationFailureCode);
        TrackDeploymentFailureCode(resolvedFailureCode);

        // The status code must be set on Response before Json is returned, because Json always
        // builds the body with the default status.
        Response.StatusCode = statusCode;
        var payload = new Dictionary<string, object?>
        {
            ["code"] = resolvedValidationFailureCode,
            ["detail"] = detail,
            ["error"] = guidance.UserMessage,
            ["failureCode"] = resolvedFailureCode,
            ["message"] = guidance.UserMessage,
            ["validationFailureCode"] = resolvedValidationFailureCode,
            ["diagnosis"] = guidance.Diagnosis,
            ["userTitle"] = guidance.UserTitle,
            ["userMessage"] = guidance.UserMessage,
            ["userAction"] = guidance.UserAction,
            ["nextSteps"] = guidance.NextSteps,
            ["checklistKey"] = guidance.ChecklistKey,
            ["helpRoute"] = HELP_ROUTE
        };

        // isValid is added only on request. Every call in this class passes false, so the field
        // does not appear in these responses.
        if (includeValidationFields)
        {
            payload["isValid"] = false;
        }

        return Json(payload);
    }

    private JsonResult CreateBetaCheckResult(bool isBetaEligible, string message, int statusCode = StatusCodes.Status200OK)
    {
        // Defaults to 200, so most ineligible outcomes are still 200 responses with IsBetaEligible
        // false. Only startup (503) and a missing audit (404) pass another status.
        Response.StatusCode = statusCode;
        return Json(new BetaCheckResponseViewModel
        {
            IsBetaEligible = isBetaEligible,
            Message = message
        });
    }

    private static string GetValidationStatusMessage(string? code, string? failureCode = null)
    {
        // For DATA_INTEGRITY_EXCEPTION, the text depends on the original failure code.
        // FAILED_DATA_VALIDATION yields the missing, zero-value or inconsistent candle message,
        // and any other cause yields the generic integrity message.
        return code switch
        {
            SYSTEM_INITIALIZING_CODE => "MelriVel is starting up. Try validation again in a moment.",
            SYMBOL_REQUIRED_CODE => "Select a symbol before running validation.",
            "INSUFFICIENT_DATA_LOOKBACK" => $"Data check failed: at least {SimulationEngineService.MINIMUM_LOOKBACK_CANDLES} candles are required before the starter simulation can run.",
            DATA_INTEGRITY_EXCEPTION_CODE => string.Equals(failureCode, DATA_VALIDATION_FAILURE_CODE, StringComparison.Ordinal)
                ? "Data check failed: MelriVel found missing, zero-value, or inconsistent candles in the selected history."
                : "Data check failed: MelriVel found a data integrity issue in the selected history.",
            DATA_VALIDATION_FAILURE_CODE => "Data check failed: each candle must include non-zero open, high, low, close, and volume values.",
            _ => "MelriVel could not validate the selected historical data."
        };
    }

    private JsonResult CreateValidationStatusResult(
        string? code,
        int statusCode,
        string? message = null,
        string? failureCode = null)
    {
        // failureCode keeps the raw cause, while code and validationFailureCode carry the
        // normalised public code. For a FAILED_DATA_VALIDATION exception, code becomes
        // DATA_INTEGRITY_EXCEPTION, failureCode stays FAILED_DATA_VALIDATION, and the message is
        // the candle-values text.
        var resolvedFailureCode = string.IsNullOrWhiteSpace(failureCode) ? code : failureCode;
        var normalizedCode = NormalizePublicValidationFailureCode(code);

        Response.StatusCode = statusCode;
        return Json(new
        {
            status = VALIDATION_FAIL_STATUS,
            message = message ?? GetValidationStatusMessage(normalizedCode, resolvedFailureCode),
            code = normalizedCode,
            failureCode = resolvedFailureCode,
            validationFailureCode = normalizedCode
        });
    }

    internal static void ValidateLookbackPreCondition(int candleCount, string symbol)
    {
        // With a minimum of M candles, M-1 filtered candles throw INSUFFICIENT_DATA_LOOKBACK and
        // exactly M pass. An empty list also throws here.
        if (candleCount < SimulationEngineService.MINIMUM_LOOKBACK_CANDLES)
        {
            throw new DataIntegrityException(
                $"Symbol '{symbol}' returned {candleCount} candles after filtering, which is below the minimum of {SimulationEngineService.MINIMUM_LOOKBACK_CANDLES}.",
                "INSUFFICIENT_DATA_LOOKBACK");
        }
    }

    internal static void ValidateFilteredOhlcvHistory(List<SymbolHistory> history)
    {
        // Checks every candle in order and throws on the first bad one, naming its index and
        // openTime. Only prices are tested against zero. Volume fails only when it is negative, so
        // zero volume passes. An empty list passes and is left to the lookback check.
        if (history == null)
            throw new DataIntegrityException("OHLCV data validation failed: history list is null.", DATA_VALIDATION_FAILURE_CODE);

        for (int i = 0; i < history.Count; i++)
        {
            var candle = history[i];

            if (candle == null)
                throw new DataIntegrityException(
                    $"OHLCV data validation failed at candle index {i}: candle entry is null.",
                    DATA_VALIDATION_FAILURE_CODE);

            if (candle.openPrice == 0)
                throw new DataIntegrityException(
                    $"OHLCV data validation failed at candle index {i} (openTime={candle.openTime}): Open price is zero.",
                    DATA_VALIDATION_FAILURE_CODE);

            if (candle.highPrice == 0)
                throw new DataIntegrityException(
                    $"OHLCV data validation failed at candle index {i} (openTime={candle.openTime}): High price is zero.",
                    DATA_VALIDATION_FAILURE_CODE);

            if (candle.lowPrice == 0)
                throw new DataIntegrityException(
                    $"OHLCV data validation failed at candle index {i} (openTime={candle.openTime}): Low price is zero.",
                    DATA_VALIDATION_FAILURE_CODE);

            if (candle.lastPrice == 0)
                throw new DataIntegrityException(
                    $"OHLCV data validation failed at candle index {i} (openTime={candle.openTime}): Close price is zero.",
                    DATA_VALIDATION_FAILURE_CODE);

            if (candle.volume < 0)
                throw new DataIntegrityException(
                    $"OHLCV data validation failed at candle index {i} (openTime={candle.openTime}): Volume is negative.",
                    DATA_VALIDATION_FAILURE_CODE);
        }
    }

    internal static List<SymbolHistory> SelectScenarioHistory(
        IEnumerable<SymbolHistory> history,
        string symbol,
        int durationCandles)
    {
        // A null source becomes empty. Null entries and rows for other symbols (compared
        // case-insensitively) are dropped, and the rest are sorted by openTime ascending, so the
        // newest candles are at the end.
        var selected = (history ?? Enumerable.Empty<SymbolHistory>())
            .Where(h => h != null && string.Equals(h.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
            .OrderBy(h => h.openTime)
            .ToList();

        // Keeps the newest candles. With 120 matching candles and durationCandles 50, the last 50
        // by openTime remain. With durationCandles 0 or less, or with 30 candles against a request
        // for 50, every matching candle is kept.
        if (durationCandles > 0 && selected.Count > durationCandles)
            selected = selected.TakeLast(durationCandles).ToList();

        return selected;
    }

    internal static void ValidateWizardParameters(SimulationParametersViewModel parameters)
    {
        // Only wizard runs are checked. The thrown code is caught by the first filtered handler in
        // RunSample and answered with 400.
        if (parameters.isWizardRun && parameters.durationCandles < WIZARD_MIN_CANDLES)
        {
            throw new DataIntegrityException(
                $"Wizard simulation requires a minimum of {WIZARD_MIN_CANDLES} candles, but durationCandles was {parameters.durationCandles}.",
                MIN_CANDLE_VIOLATION_CODE);
        }
    }

    internal static string SymbolToScenario(string symbol)
    {
        // The map is case-insensitive, so "btcusdt" yields "btc". Other symbols fall back to their
        // lower-case form, for example "FOOUSDT" becomes "foousdt". RunSample rejects unsupported
        // symbols before this call, so the fallback is reached only through ValidateData.
        return _symbolScenarioMap.TryGetValue(symbol, out var scenario)
            ? scenario
            : symbol.ToLower(); // fallback: use symbol itself as scenario
    }

    private static List<SymbolHistory> FetchHistForSymbolAndRange(string symbol, DateTime start, DateTime end) =>
        symbol.ToUpperInvariant() switch
        {
            "BTCUSDT" => HistoricalDataSetFactory.GetBitcoinHist(start, end),
            "ETHUSDT" => HistoricalDataSetFactory.GetEthHist(start, end),
            "ADAUSDT" => HistoricalDataSetFactory.GetAdaHist(start, end),
            "DOGEUSDT" => HistoricalDataSetFactory.GetDogeHist(start, end),
            "LTCUSDT" => HistoricalDataSetFactory.GetLtcHist(start, end),
            "SOLUSDT" => HistoricalDataSetFactory.GetSolHist(start, end),
            "XRPUSDT" => HistoricalDataSetFactory.GetXrpHist(start, end),
            "XLMUSDT" => HistoricalDataSetFactory.GetXlmHist(start, end),
            "SHIBUSDT" => HistoricalDataSetFactory.GetShibHist(start, end),
            "TRXUSDT" => HistoricalDataSetFactory.GetTrxHist(start, end),
            _ => new List<SymbolHistory>()
        };

    /// <summary>
    /// A read-only pre-flight check. It loads the scenario for the symbol, applies the same
    /// filtering and the same two validators as RunSample, and answers PASS or FAIL without writing
    /// any audit. Unlike RunSample, it does not reject symbols missing from the supported map.
    /// </summary>
    [Route("/api/v1/simulate/validate-data")]
    [HttpGet("/api/v1/simulate/validate-data")]
    public async Task<JsonResult> ValidateData(
        [FromQuery] string symbol,
        [FromQuery] int durationCandles)
    {
        // Answers 503 until the analyzer exists, because scenario history comes from it.
        if (Program.melriVel == null || Program.melriVel.AnalyzerEngine == null)
        {
            return CreateValidationStatusResult(SYSTEM_INITIALIZING_CODE, StatusCodes.Status503ServiceUnavailable);
        }

        if (string.IsNullOrWhiteSpace(symbol))
        {
            return CreateValidationStatusResult(SYMBOL_REQUIRED_CODE, StatusCodes.Status400BadRequest);
        }

        try
        {
            var scenario = SymbolToScenario(symbol);
            var allHistory = await Program.melriVel.AnalyzerEngine.GetScenario(scenario);
            var filteredHistory = SelectScenarioHistory(allHistory, symbol, durationCandles);

            // OHLCV values are checked before the candle count, so a history that is both short
            // and holds a zero price reports the zero price.
            ValidateFilteredOhlcvHistory(filteredHistory);
            ValidateLookbackPreCondition(filteredHistory.Count, symbol); // Keep aligned with SimulationEngineService.MINIMUM_LOOKBACK_CANDLES.

            return Json(new
            {
                status = VALIDATION_PASS_STATUS,
                message = "Historical data passed validation. You can run the starter simulation."
            });
        }
        catch (DataIntegrityException ex)
        {
            // An exception without a classification is reported as DATA_INTEGRITY_EXCEPTION.
            // Classified codes are normalised by CreateValidationStatusResult while the raw cause
            // stays in failureCode.
            var classifiedFailureCode = string.IsNullOrWhiteSpace(ex.ValidationFailureCode)
                ? DATA_INTEGRITY_EXCEPTION_CODE
                : ex.ValidationFailureCode;
            return CreateValidationStatusResult(
                classifiedFailureCode,
                StatusCodes.Status400BadRequest,
                failureCode: classifiedFailureCode);
        }
        catch (Exception ex)
        {
            if (Program.melriVel != null)
            {
                Program.melriVel.ConsoleLogError($"Simulation pre-flight validation error: {ex.Message}");
            }

            // Unexpected errors answer 500 with VALIDATION_REQUEST_FAILED. That code has no
            // specific text in the message switch, so the generic validation message is used.
            return CreateValidationStatusResult(
                VALIDATION_REQUEST_FAILED_CODE,
                StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>
    /// Runs the starter simulation. It parses the body, checks symbol support and wizard rules,
    /// loads, filters and validates history, resolves the bot, config hash and market regime,
    /// initialises the audit table, runs the engine, then builds the deployment gate status and
    /// next-action list into a readiness summary. Each DataIntegrityException code is mapped to its
    /// own status and payload by the filtered handlers at the end.
    /// </summary>
    [Route("/api/v1/simulate/run-sample")]
    [HttpPost("/api/v1/simulate/run-sample")]
    public async Task<JsonResult> RunSample()
    {
        // Runs before the startup check, so every call is counted whenever a main connection
        // string is present, including calls that are rejected later.
        TryTrackRunSampleUsage(Program.melriVel?.DbConnection);

        if (Program.melriVel == null || Program.melriVel.AnalyzerEngine == null)
        {
            return CreateFailureResult(
                SYSTEM_INITIALIZING_CODE,
                "System is initializing, try again.",
                StatusCodes.Status503ServiceUnavailable,
                includeValidationFields: false);
        }

        try
        {
            string body;
            using (var reader = new StreamReader(Request.Body))
                body = await reader.ReadToEndAsync();

            if (string.IsNullOrWhiteSpace(body))
            {
                return CreateFailureResult(
                    INVALID_REQUEST_FORMAT_CODE,
                    "The request body was empty.",
                    StatusCodes.Status400BadRequest,
                    includeValidationFields: false);
            }

            SimulationParametersViewModel parameters;
            try
            {
                // A JsonException becomes a 400 INVALID_REQUEST_FORMAT carrying the parser's
                // message. A body of literal null deserialises to null and is caught by the symbol
                // check below.
                parameters = JsonSerializer.Deserialize<SimulationParametersViewModel>(body, _jsonOptions);
            }
            catch (JsonException ex)
            {
                return CreateFailureResult(
                    INVALID_REQUEST_FORMAT_CODE,
                    ex.Message,
                    StatusCodes.Status400BadRequest,
                    includeValidationFields: false);
            }
            if (parameters == null || string.IsNullOrEmpty(parameters.symbol))
            {
                return CreateFailureResult(
                    SYMBOL_REQUIRED_CODE,
                    "Symbol is required.",
                    StatusCodes.Status400BadRequest,
                    includeValidationFields: false);
            }

            // The case-insensitive map decides support, so "ethusdt" passes. Any symbol missing
            // from the map is rejected with 400 before any history is loaded.
            if (!_symbolScenarioMap.ContainsKey(parameters.symbol))
            {
                return CreateFailureResult(
                    UNSUPPORTED_SYMBOL_CODE,
                    "Symbol '" + parameters.symbol + "' is not supported by the starter wizard historical datasets.",
                    StatusCodes.Status400BadRequest,
                    includeValidationFields: false);
            }

            ValidateWizardParameters(parameters);

            var scenario = SymbolToScenario(parameters.symbol);
            var allHistory = await Program.melriVel.AnalyzerEngine.GetScenario(scenario);
            var filteredHistory = SelectScenarioHistory(allHistory, parameters.symbol, parameters.durationCandles);

            // An empty selection is reported as HISTORY_UNAVAILABLE with 404 before the validators
            // run. Without this check, it would reach the lookback check and be reported as
            // INSUFFICIENT_DATA_LOOKBACK.
            if (filteredHistory.Count == 0)
            {
                return CreateFailureResult(
                    HISTORY_UNAVAILABLE_CODE,
                    $"No historical data is available for symbol '{parameters.symbol}'.",
                    StatusCodes.Status404NotFound,
                    includeValidationFields: false);
            }

            ValidateFilteredOhlcvHistory(filteredHistory);
            ValidateLookbackPreCondition(filteredHistory.Count, parameters.symbol); // MinimumHistoryCount remains the threshold source of truth.

            // The "N" format gives 32 hex digits without hyphens. The engine uses this value as
            // the session id, and the same id later keys the audit reads and the activation
            // tokens.
            var sessionId = Guid.NewGuid().ToString("N");
            TradeBot? simulatedBotForMarketRegime = null;

            // The expected hash starts as the one the client sent. A saved bot must exist and is
            // passed to the engine with that hash. A wizard run without a bot uses a default
            // TradeBot, and computes a Simulation-context hash for it when the client sent none.
            var expectedBotConfigHash = parameters.botConfigHash;
            if (parameters.botId > 0)
            {
                var bot = TradeBot.GetById(parameters.botId, Program.melriVel.DbConnection);
                if (bot == null)
                    return CreateFailureResult(
                        BOT_NOT_FOUND_CODE,
                        $"Bot configuration could not be verified: bot ID {parameters.botId} was not found.",
                        StatusCodes.Status400BadRequest,
                        includeValidationFields: false);
                simulatedBotForMarketRegime = bot;
            }
            else if (parameters.isWizardRun)
            {
                simulatedBotForMarketRegime = new TradeBot();
                if (string.IsNullOrWhiteSpace(expectedBotConfigHash))
                {
                    expectedBotConfigHash = TradeBot.ComputeConfigHash(
                        simulatedBotForMarketRegime,
                        ConfigHashSourceContext.Simulation);
                }
            }

            string marketRegime;
            // A parsed regime is stored under its audit label. Wizard runs default to Sideways.
            // Non-wizard runs without a valid regime stop with 400, and the response uses the
            // generic guidance because MISSING_MARKET_REGIME has no entry of its own.
            if (MarketRegimeExtensions.TryParse(parameters.marketRegime, out var parsedRegime))
            {
                marketRegime = parsedRegime.ToAuditLabel();
            }
            else if (parameters.isWizardRun)
            {
                marketRegime = MarketRegime.Sideways.ToAuditLabel();
            }
            else
            {
                return CreateFailureResult(
                    MISSING_MARKET_REGIME_CODE,
                    "MarketRegime is required for non-wizard simulation runs. Valid values: Sideways, Bull, Bear.",
                    StatusCodes.Status400BadRequest,
                    includeValidationFields: false);
            }

            try
            {
                // DataIntegrityException passes through unchanged, while any other failure is
                // wrapped in one, so every audit-initialisation failure reaches a
                // DataIntegrityException handler. A wrapper with no classification code reaches
                // the final such handler and is reported with AUDIT_PERSISTENCE_FAILURE.
                SimulatedTradesLog.Init(Program.melriVel.DbSessionConnection);
            }
            catch (DataIntegrityException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DataIntegrityException("Audit table initialization failed.", ex);
            }

            var simulationEngine = new SimulationEngineService();
            // The engine receives the filtered history, the session connection for the audit rows,
            // the bot id, the expected hash and the resolved regime. Its summary supplies the
            // session id used by every later step.
            var summary = simulationEngine.RunSimulation(
                filteredHistory,
                parameters.symbol,
                sessionId,
                Program.melriVel.DbSessionConnection,
                parameters.botId,
                expectedBotConfigHash,
                simulatedBotForMarketRegime,
                marketRegime);

            // Built only after the run succeeds. The main connection is used to reload a saved bot
            // for the drift check, and the gate builder needs a non-empty expected hash, or it
            // throws GATE_DATA_UNAVAILABLE.
            var gateStatus = BuildDeploymentGateStatus(
                parameters.botId,
                summary.sessionId,
                expectedBotConfigHash,
                Program.melriVel.DbConnection,
                Program.melriVel.AnalyzerEngine);

            // Records that the readiness view was reached. Failures here are swallowed and never
            // affect the response.
            TryTrackFunnelStep(
                Program.melriVel.DbSessionConnection,
                summary.sessionId,
                "READINESS_VIEW",
                "GATE_STATUS_DISPLAY",
                true);

            // Signal Impact Score: computed best-effort post-commit; failure does not affect the readiness payload.
            decimal signalImpactScore = 0;
            try
            {
                var impactSummary = SimulatedTradesLog.GetSignalImpactSummary(sessionId, Program.melriVel.DbSessionConnection, TOP_CONTRIBUTOR_LIMIT);
                signalImpactScore = impactSummary.SignalImpactScore;
            }
            catch (Exception ex)
            {
                // Audit-table read failures are non-blocking: the readiness payload remains valid
                // and signalImpactScore defaults to 0, so this is logged at warning level only.
                if (Program.melriVel != null)
                {
                    Program.melriVel.ConsoleLogWarning($"Signal impact score computation failed for session {sessionId}: {ex.Message}");
                }
            }

            // Combines the engine summary with the regime label, the hash and the gate status. The
            // next-action list is derived from the same summary and gate status, so they cannot
            // disagree.
            var readinessSummary = new SimulationReadinessSummaryViewModel
            {
                sessionId = summary.sessionId,
                symbol = summary.symbol,
                status = summary.status,
                totalPnl = summary.totalPnl,
                winRate = summary.winRate,
                totalTrades = summary.totalTrades,
                signalImpactScore = signalImpactScore,
                marketRegime = marketRegime,
                botConfigHash = expectedBotConfigHash,
                deploymentGateStatus = gateStatus,
                nextActionItems = BuildDeploymentNextActionItems(summary, gateStatus)
            };

            return Json(readinessSummary);
        }
        catch (DataIntegrityException ex) when (string.Equals(ex.ValidationFailureCode, MIN_CANDLE_VIOLATION_CODE, StringComparison.Ordinal))
        {
            // Filters are tried top to bottom by ValidationFailureCode. The unfiltered
            // DataIntegrityException handler further down receives every other code, so a new
            // specific handler must be placed above it.
            return CreateFailureResult(
                MIN_CANDLE_VIOLATION_CODE,
                ex.Message,
                StatusCodes.Status400BadRequest,
                includeValidationFields: false);
        }
        catch (DataIntegrityException ex) when (string.Equals(ex.ValidationFailureCode, "INSUFFICIENT_DATA_LOOKBACK", StringComparison.Ordinal))
        {
            return CreateFailureResult(
                "INSUFFICIENT_DATA_LOOKBACK",
                ex.Message,
                StatusCodes.Status400BadRequest,
                includeValidationFields: false);
        }
        catch (DataIntegrityException ex) when (string.Equals(ex.ValidationFailureCode, HASH_MISMATCH_CODE, StringComparison.Ordinal))
        {
            if (Program.melriVel != null)
            {
                Program.melriVel.ConsoleLogError($"Simulation bot config hash mismatch: {ex.Message}");
            }

            return CreateFailureResult(
                HASH_MISMATCH_CODE,
                ex.Message,
                StatusCodes.Status400BadRequest,
                includeValidationFields: false);
        }
        catch (DataIntegrityException ex) when (string.Equals(ex.ValidationFailureCode, DATA_VALIDATION_FAILURE_CODE, StringComparison.Ordinal))
        {
            if (Program.melriVel != null)
            {
                Program.melriVel.ConsoleLogError($"Simulation data validation failure: {ex.Message}");
            }

            // A data validation failure is answered with the public integrity code and the
            // integrity guidance, while failureCode still tells the client the cause was bad
            // candle values.
            return CreateFailureResult(
                DATA_INTEGRITY_EXCEPTION_CODE,
                ex.Message,
                StatusCodes.Status400BadRequest,
                includeValidationFields: false,
                failureCode: DATA_VALIDATION_FAILURE_CODE,
                validationFailureCode: DATA_INTEGRITY_EXCEPTION_CODE);
        }
        catch (DataIntegrityException ex) when (string.Equals(ex.ValidationFailureCode, GATE_DATA_UNAVAILABLE_CODE, StringComparison.Ordinal))
        {
            if (Program.melriVel != null)
            {
                Program.melriVel.ConsoleLogError($"Deployment gate status unavailable: {ex.Message}");
            }

            // Readiness data that cannot be assembled after a successful run answers 503 rather
            // than 400, because the request itself was valid.
            return CreateFailureResult(
                GATE_DATA_UNAVAILABLE_CODE,
                ex.Message,
                StatusCodes.Status503ServiceUnavailable,
                includeValidationFields: false);
        }
        catch (DataIntegrityException ex)
        {
            if (Program.melriVel != null)
            {
                Program.melriVel.ConsoleLogError($"Simulation integrity failure: {ex.Message}");
            }

            // An exception without a code is reported with AUDIT_PERSISTENCE_FAILURE as its
            // failureCode. The public code and validationFailureCode stay DATA_INTEGRITY_EXCEPTION
            // in both cases.
            var classifiedFailureCode = string.IsNullOrWhiteSpace(ex.ValidationFailureCode)
                ? AUDIT_PERSISTENCE_FAILURE_CODE
                : ex.ValidationFailureCode;

            return CreateFailureResult(
                DATA_INTEGRITY_EXCEPTION_CODE,
                ex.Message,
                StatusCodes.Status400BadRequest,
                includeValidationFields: false,
                failureCode: classifiedFailureCode,
                validationFailureCode: DATA_INTEGRITY_EXCEPTION_CODE);
        }
        catch (Exception ex)
        {
            if (Program.melriVel != null)
            {
                Program.melriVel.ConsoleLogError($"Simulation error: {ex.Message}");
            }

            // Any other exception answers 500 with the exception message in detail and the generic
            // unexpected-failure guidance.
            return CreateFailureResult(
                SIMULATION_REQUEST_FAILED_CODE,
                ex.Message,
                StatusCodes.Status500InternalServerError,
                includeValidationFields: false);
        }
    }

    /// <summary>
    /// The only anonymous action in the controller. It records one funnel step for a
    /// client-supplied session id, and it needs only the session database, not the analyzer.
    /// </summary>
    [Route("/api/v1/track-funnel-step")]
    [HttpPost("/api/v1/track-funnel-step")]
    [AllowAnonymous]
    public async Task<JsonResult> TrackFunnelStep()
    {
        if (Program.melriVel == null || string.IsNullOrWhiteSpace(Program.melriVel.DbSessionConnection))
        {
            return CreateFailureResult(
                SYSTEM_INITIALIZING_CODE,
                "System is initializing, try again.",
                StatusCodes.Status503ServiceUnavailable,
                includeValidationFields: false);
        }

        // Uses the shared reader, so a stream read failure and an empty body both give the same
        // 400.
        var body = await ReadJsonAsync(Request);
        if (string.IsNullOrWhiteSpace(body))
        {
            return CreateFailureResult(
                INVALID_REQUEST_FORMAT_CODE,
                "The funnel tracking request body was empty.",
                StatusCodes.Status400BadRequest,
                includeValidationFields: false);
        }

        TrackFunnelStepRequestViewModel? request;
        try
        {
            request = JsonSerializer.Deserialize<TrackFunnelStepRequestViewModel>(body, _jsonOptions);
        }
        catch (JsonException ex)
        {
            return CreateFailureResult(
                INVALID_REQUEST_FORMAT_CODE,
                ex.Message,
                StatusCodes.Status400BadRequest,
                includeValidationFields: false);
        }

        // sessionId, funnel_stage and funnel_step must all be non-blank. is_success is passed
        // through as sent.
        if (request == null || string.IsNullOrWhiteSpace(request.sessionId) || string.IsNullOrWhiteSpace(request.funnel_stage) || string.IsNullOrWhiteSpace(request.funnel_step))
        {
            return CreateFailureResult(
                INVALID_REQUEST_FORMAT_CODE,
                "sessionId, funnel_stage, and funnel_step are required.",
                StatusCodes.Status400BadRequest,
                includeValidationFields: false);
        }

        bool tracked;
        try
        {
            // The tracking service's boolean is returned as is_new_session. Only
            // DataIntegrityException is turned into a 400 here, and other exceptions are not
            // caught by this action.
            tracked = EngineeringFunnelTrackingService.Track(
                Program.melriVel.DbSessionConnection,
                request.sessionId,
                request.funnel_stage,
                request.funnel_step,
                request.is_success);
        }
        catch (DataIntegrityException ex)
        {
            return CreateFailureResult(
                INVALID_REQUEST_FORMAT_CODE,
                ex.Message,
                StatusCodes.Status400BadRequest,
                includeValidationFields: false);
        }

        return Json(new
        {
            status = "TRACKED",
            is_new_session = tracked,
            sessionId = request.sessionId,
            funnel_stage = request.funnel_stage,
            funnel_step = request.funnel_step
        });
    }

    /// <summary>
    /// Returns the signal audit for one session: heatmap rows, contribution rows, buy and sell
    /// impact leaders, and indicator recommendations. topN limits the heatmap and impact queries,
    /// while the contribution query always uses TOP_CONTRIBUTOR_LIMIT.
    /// </summary>
    [Route("/api/v1/simulation/signal-breakdown/{sessionId}")]
    [HttpGet("/api/v1/simulation/signal-breakdown/{sessionId}")]
    public async Task<JsonResult> GetSignalBreakdown(
        string sessionId,
        [FromQuery] int topN = TOP_CONTRIBUTOR_LIMIT,
        [FromQuery] long botId = 0,
        [FromQuery] int durationCandles = 0)
    {
        if (Program.melriVel == null || string.IsNullOrWhiteSpace(Program.melriVel.DbSessionConnection))
        {
            Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return Json(new
            {
                error = "System is initializing, try again.",
                code = SYSTEM_INITIALIZING_CODE
            });
        }

        if (string.IsNullOrWhiteSpace(sessionId))
        {
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return Json(new
            {
                error = "Session ID is required.",
                code = "SESSION_ID_REQUIRED"
            });
        }

        try
        {
            // Checks that the session exists before any summary query, so an unknown id answers
            // 404 instead of an empty audit.
            if (!SimulatedTradesLog.HasAnyForSession(sessionId, Program.melriVel.DbSessionConnection))
            {
                Response.StatusCode = StatusCodes.Status404NotFound;
                return Json(new
                {
                    error = $"Simulation session '{sessionId}' was not found.",
                    code = SESSION_NOT_FOUND_CODE
                });
            }

            var summary = SimulatedTradesLog.GetSignalHeatmapSummary(sessionId, Program.melriVel.DbSessionConnection, topN);
            var contributionSummary = SimulatedTradesLog.GetSignalContributionSummary(sessionId, Program.melriVel.DbSessionConnection, TOP_CONTRIBUTOR_LIMIT);
            var impactSummary = SimulatedTradesLog.GetSignalImpactSummary(sessionId, Program.melriVel.DbSessionConnection, topN);

            var analyzerEngine = Program.melriVel.AnalyzerEngine;
            var mainConnection = Program.melriVel.DbConnection;

            // A recommendation service is created per request with the analyzer, both connections
            // and this controller's logger. The botId and durationCandles query values go only to
            // it.
            var indicatorSvc = new IndicatorRecommendationService(
                analyzerEngine, mainConnection, Program.melriVel.DbSessionConnection, _logger);

            var recResult = await indicatorSvc.GetRecommendationsAsync(sessionId, botId, durationCandles);

            // Renames every row type into the camel-case fields the client expects. The impact
            // score comes from the impact query and the diversity and P&L totals from the heatmap
            // query.
            return Json(new
            {
                topN = summary.TopN,
                signalDiversity = summary.SignalDiversity,
                totalSessionPnl = summary.TotalSessionPnl,
                signalImpactScore = impactSummary.SignalImpactScore,
                signalBreakdown = contributionSummary.SignalBreakdown.Select(row => new
                {
                    signalName = row.SignalName,
                    pnlAmount = row.PnlAmount,
                    contributionMagnitude = row.ContributionMagnitude,
                    signalConfidence = row.SignalConfidence
                }),
                topBuySignals = impactSummary.TopBuySignals.Select(row => new
                {
                    signalName = row.SignalName,
                    tradeCount = row.TradeCount,
                    averageConfidence = row.AverageConfidence,
                    weightedImpact = row.WeightedImpact
                }),
                topSellSignals = impactSummary.TopSellSignals.Select(row => new
                {
                    signalName = row.SignalName,
                    tradeCount = row.TradeCount,
                    averageConfidence = row.AverageConfidence,
                    weightedImpact = row.WeightedImpact
                }),
                buySignals = summary.BuySignals.Select(row => new
                {
                    indicatorName = row.IndicatorName,
                    signalCount = row.SignalCount,
                    totalConfidence = row.TotalConfidence,
                    weightPercentage = row.WeightPercentage
                }),
                sellSignals = summary.SellSignals.Select(row => new
                {
                    indicatorName = row.IndicatorName,
                    signalCount = row.SignalCount,
                    totalConfidence = row.TotalConfidence,
                    weightPercentage = row.WeightPercentage
                }),
                recommendedIndicators = recResult.RecommendedIndicators,
                recommendationMessage = recResult.RecommendationMessage
            });
        }
        catch (Exception ex)
        {
            if (Program.melriVel != null)
            {
                Program.melriVel.ConsoleLogError($"Signal breakdown error: {ex.Message}");
            }

            // Any failure, including one in the recommendation service, gives the same 500
            // payload, and only the console log keeps the exception message.
            Response.StatusCode = StatusCodes.Status500InternalServerError;
            return Json(new
            {
                error = "MelriVel could not load the signal contribution audit.",
                code = "SIGNAL_BREAKDOWN_FAILURE"
            });
        }
    }

    /// <summary>
    /// Returns per-trade signal detail for a session, after the same startup, blank-id and
    /// existence checks as the breakdown endpoint.
    /// </summary>
    [Route("/api/v1/simulation/signal-contribution-detail/{sessionId}")]
    [HttpGet("/api/v1/simulation/signal-contribution-detail/{sessionId}")]
    public JsonResult GetSignalContributionDetail(string sessionId)
    {
        if (Program.melriVel == null || string.IsNullOrWhiteSpace(Program.melriVel.DbSessionConnection))
        {
            Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return Json(new
            {
                error = "System is initializing, try again.",
                code = SYSTEM_INITIALIZING_CODE
            });
        }

        if (string.IsNullOrWhiteSpace(sessionId))
        {
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return Json(new
            {
                error = "Session ID is required.",
                code = "SESSION_ID_REQUIRED"
            });
        }

        try
        {
            // An unknown session answers 404 before the detail query runs.
            if (!SimulatedTradesLog.HasAnyForSession(sessionId, Program.melriVel.DbSessionConnection))
            {
                Response.StatusCode = StatusCodes.Status404NotFound;
                return Json(new
                {
                    error = $"Simulation session '{sessionId}' was not found.",
                    code = SESSION_NOT_FOUND_CODE
                });
            }

            var detail = SimulatedTradesLog.GetSignalContributionDetail(sessionId, Program.melriVel.DbSessionConnection);
            var stubParam = new SimulatedTradesLog.IndicatorParameterEntry
            {
                IndicatorName = "SMA",
                Factor = "1000",
                CalculationParameters = new Dictionary<string, string>
                {
                    ["ShortPeriod"] = "10",
                    ["LongPeriod"] = "30"
                }
            };

            foreach (var row in detail)
                row.ParametersUsed.Add(stubParam);

            // In the nested contribution object, indicator repeats the signal name and weight
            // repeats the signal confidence, so the client gets the trade fields twice under
            // different names.
            return Json(new
            {
                sessionId = sessionId,
                trades = detail.Select(row => new
                {
                    timestamp = row.Timestamp,
                    action = row.Action,
                    signalName = row.SignalName,
                    signalConfidence = row.SignalConfidence,
                    pnl = row.PnlAmount,
                    symbol = row.Symbol,
                    contribution = new
                    {
                        indicator = row.SignalName,
                        weight = row.SignalConfidence,
                        parameters_used = row.ParametersUsed.Select(p => new
                        {
                            indicator_name = p.IndicatorName,
                            factor = p.Factor,
                            calculation_parameters = p.CalculationParameters
                        })
                    }
                })
            });
        }
        catch (Exception ex)
        {
            if (Program.melriVel != null)
            {
                Program.melriVel.ConsoleLogError($"Signal contribution detail error: {ex.Message}");
            }

            Response.StatusCode = StatusCodes.Status500InternalServerError;
            return Json(new
            {
                error = "MelriVel could not load the signal contribution detail audit.",
                code = "SIGNAL_CONTRIBUTION_DETAIL_FAILURE"
            });
        }
    }

    /// <summary>
    /// Decides whether a simulated session may use the beta deployment path. The checks run in
    /// order: the audit exists, it links to a saved bot, the bot still exists, its hash has not
    /// drifted, the low-risk profile accepts it, and the analyzer is healthy. The first check that
    /// fails decides the message.
    /// </summary>
    [Route("/api/v1/deployment/beta-check/{sessionId}")]
    [HttpGet("/api/v1/deployment/beta-check/{sessionId}")]
    public JsonResult GetBetaCheck(string sessionId)
    {
        if (Program.melriVel == null || Program.melriVel.AnalyzerEngine == null)
        {
            return CreateBetaCheckResult(
                false,
                "MelriVel is still starting up. Beta path validation is unavailable.",
                StatusCodes.Status503ServiceUnavailable);
        }

        List<SimulatedTradesLog> sessionLogs;
        try
        {
            // A lookup failure is logged and answered with eligibility false and the default 200
            // status, not an error status.
            sessionLogs = SimulatedTradesLog.GetAllForSession(sessionId, Program.melriVel.DbSessionConnection);
        }
        catch (Exception ex)
        {
            Program.melriVel.ConsoleLogError($"BetaCheck session lookup failed: {ex.Message}");
            return CreateBetaCheckResult(false, "MelriVel could not read the simulation audit for this session.");
        }

        if (sessionLogs == null || sessionLogs.Count == 0)
        {
            return CreateBetaCheckResult(false, "No simulation audit records were found for this session.", StatusCodes.Status404NotFound);
        }

        try
        {
            // The first audit record alone supplies the bot id and the hash. Later records for the
            // session are not compared.
            var firstRecord = sessionLogs[0];
            if (firstRecord.BotId <= 0)
            {
                return CreateBetaCheckResult(false, "This simulation session is not linked to a saved bot configuration.");
            }

            var bot = TradeBot.GetById(firstRecord.BotId, Program.melriVel.DbConnection);
            if (bot == null)
            {
                return CreateBetaCheckResult(false, "The bot configuration associated with this session could not be found.");
            }

            // The bot's current LiveBot-context hash must equal the hash stored with the
            // simulation, compared case-insensitively, or the session must be re-run.
            var currentHash = TradeBot.ComputeConfigHash(bot, ConfigHashSourceContext.LiveBot);
            if (!string.Equals(firstRecord.BotConfigHash, currentHash, StringComparison.OrdinalIgnoreCase))
            {
                return CreateBetaCheckResult(false, "The bot configuration has changed since the simulation ran. Re-run the simulation before using the beta path.");
            }

            // Eligibility is judged on the saved bot together with all of its stored indicators,
            // reloaded from the main database.
            var configuration = new LowRiskBotProfile.BotConfiguration
            {
                Bot = bot,
                Indicators = TradeBotIndicator.GetAllForBot(firstRecord.BotId, Program.melriVel.DbConnection)
            };

            if (!LowRiskBotProfile.IsBotEligible(configuration))
            {
                return CreateBetaCheckResult(false, "This bot does not qualify for the controlled beta deployment path. Only SMA/EMA profiles with up to 3 indicators are eligible.");
            }

            if (!IsAnalyzerConnectionHealthy(Program.melriVel.AnalyzerEngine.CurrentStatus))
            {
                return CreateBetaCheckResult(false, "MelriVel could not confirm a healthy live analyzer connection for the beta path.");
            }

            return CreateBetaCheckResult(true, "Beta path validation successful.");
        }
        catch (Exception ex)
        {
            Program.melriVel.ConsoleLogError($"BetaCheck failed: {ex.Message}");
            return CreateBetaCheckResult(false, "MelriVel could not complete the beta path validation.");
        }
    }

    /// <summary>
    /// Confirms a live deployment for one bot and session, serialised per key. HASH_ONLY verifies
    /// the config hash only. TOKEN_ONLY reports the stored token only. FULL (the default) checks
    /// the hash, purges stale tokens, checks connection health, then returns the existing live
    /// token or issues a new one that lasts TOKEN_TTL_SECONDS. The finally block releases the gate
    /// and may delete the key's lock entry and expired token.
    /// </summary>
    [Route("/api/v1/deployment/confirm-live")]
    [HttpPost("/api/v1/deployment/confirm-live")]
    public async Task<JsonResult> ConfirmLiveDeployment()
    {
        if (Program.melriVel == null || Program.melriVel.AnalyzerEngine == null)
        {
            Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return Json(new
            {
                code = SYSTEM_INITIALIZING_CODE,
                error = SYSTEM_INITIALIZING_CODE,
                message = "MelriVel is still starting up. Try again in a moment.",
                userMessage = "MelriVel is still starting up. Try again in a moment.",
                helpRoute = HELP_ROUTE
            });
        }

        string body;
        try
        {
            using var reader = new StreamReader(Request.Body);
            body = await reader.ReadToEndAsync();
        }
        catch (Exception)
        {
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return Json(new
            {
                code = INVALID_REQUEST_FORMAT_CODE,
                error = INVALID_REQUEST_FORMAT_CODE,
                message = "MelriVel could not read the deployment confirmation request.",
                userMessage = "MelriVel could not read the deployment confirmation request.",
                helpRoute = HELP_ROUTE
            });
        }

        DeploymentConfirmRequestViewModel? request = null;
        // A blank or malformed body leaves request null. JsonException is swallowed here so that
        // both cases share the single 400 response below.
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                request = JsonSerializer.Deserialize<DeploymentConfirmRequestViewModel>(body, _jsonOptions);
            }
            catch (JsonException) { }
        }

        if (request == null)
        {
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return Json(new
            {
                code = INVALID_REQUEST_FORMAT_CODE,
                error = INVALID_REQUEST_FORMAT_CODE,
                message = "MelriVel could not parse the deployment confirmation request.",
                userMessage = "MelriVel could not parse the deployment confirmation request.",
                helpRoute = HELP_ROUTE
            });
        }

        // Per-session serialisation: multiple in-flight requests for the same session must not
        // both pass a pre-check and race to call TryAdd. Acquire the lock before any work.
        // We retry if the entry we hold is stale: a concurrent thread may have removed it
        // between our GetOrAdd and our WaitAsync (TOCTOU window).
        var lockKey = $"{request.botId}:{request.sessionId}";
        LockEntry lockEntry;
        while (true)
        {
            lockEntry = _deploymentLocks.GetOrAdd(lockKey, _ => new LockEntry());
            lockEntry.AddWaiter();
            // After registering, the loop checks that the dictionary still maps the key to this
            // instance. Waiting on an entry a releasing thread already removed would not serialise
            // against requests that create a fresh entry.
            if (_deploymentLocks.TryGetValue(lockKey, out var current) && ReferenceEquals(current, lockEntry))
                break;

            // Entry was removed by another thread before we got the gate — release and retry via GetOrAdd.
            lockEntry.RemoveWaiter();
        }

        // A positive override replaces the 5000 ms default, and zero or a negative value keeps the
        // default.
        var timeoutMs = _lockTimeoutMsOverride > 0 ? _lockTimeoutMsOverride : LOCK_ACQUIRE_TIMEOUT_MS;
        // On timeout the request withdraws its waiter registration and removes the entry if it was
        // the last one. The finally block below never runs for this path, so the gate is not
        // released twice.
        if (!await lockEntry.Gate.WaitAsync(timeoutMs))
        {
            if (lockEntry.RemoveWaiter())
                _deploymentLocks.TryRemove(new KeyValuePair<string, LockEntry>(lockKey, lockEntry));

            Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return Json(new
            {
                code = DEPLOYMENT_BUSY_CODE,
                error = DEPLOYMENT_BUSY_CODE,
                message = "A deployment confirmation for this bot is already in progress. Try again in a moment.",
                userMessage = "A deployment confirmation for this bot is already in progress. Try again in a moment.",
                helpRoute = HELP_ROUTE
            });
        }

        try
        {
            // The scope is upper-cased, so "hash_only" selects HASH_ONLY. Only HASH_ONLY and
            // TOKEN_ONLY are compared, so a blank or unrecognised scope such as "partial" takes
            // the FULL path.
            var scope = string.IsNullOrWhiteSpace(request.scope) ? SCOPE_FULL : request.scope.ToUpperInvariant();

            // -------------------------------------------------------
            // HASH_ONLY: verify the config hash and return without
            // issuing an activation token.
            // -------------------------------------------------------
            if (scope == SCOPE_HASH_ONLY)
            {
                // Hash verification needs a saved bot, so a missing or non-positive bot id answers
                // 400 with BOT_NOT_FOUND.
                if (request.botId <= 0)
                {
                    Response.StatusCode = StatusCodes.Status400BadRequest;
                    return Json(new
                    {
                        code = BOT_NOT_FOUND_CODE,
                        error = BOT_NOT_FOUND_CODE,
                        message = "A bot identifier is required for hash verification.",
                        userMessage = "A bot identifier is required for hash verification.",
                        helpRoute = HELP_ROUTE
                    });
                }

                var bot = TradeBot.GetById(request.botId, Program.melriVel.DbConnection);
                if (bot == null)
                {
                    Response.StatusCode = StatusCodes.Status400BadRequest;
                    return Json(new
                    {
                        code = BOT_NOT_FOUND_CODE,
                        error = BOT_NOT_FOUND_CODE,
                        message = "The requested bot configuration could not be found.",
                        userMessage = "The requested bot configuration could not be found.",
                        helpRoute = HELP_ROUTE
                    });
                }

                var currentHash = TradeBot.ComputeConfigHash(bot, ConfigHashSourceContext.LiveBot);
                // A mismatch is reported and tracked as CREDENTIAL_MISMATCH rather than
                // HASH_MISMATCH, and no stored token is touched in this scope.
                if (!string.Equals(currentHash, request.simulationBotConfigHash, StringComparison.OrdinalIgnoreCase))
                {
                    const string ixsanorHashMismatchMessage = "The bot configuration has changed since the simulation ran. Save the bot and re-run the simulation.";
                    TrackDeploymentFailureCode(CREDENTIAL_MISMATCH_CODE);
                    Response.StatusCode = StatusCodes.Status400BadRequest;
                    return Json(new
                    {
                        code = CREDENTIAL_MISMATCH_CODE,
                        error = CREDENTIAL_MISMATCH_CODE,
                        message = ixsanorHashMismatchMessage,
                        userMessage = ixsanorHashMismatchMessage,
                        helpRoute = HELP_ROUTE
                    });
                }

                // Success in this scope confirms the hash only. No token is issued or extended.
                return Json(new
                {
                    status = HASH_VERIFIED_CODE,
                    code = HASH_VERIFIED_CODE,
                    message = "Configuration hash matches the simulation record."
                });
            }

            // -------------------------------------------------------
            // TOKEN_ONLY: return status of the currently issued token
            // without triggering hash check or connection health check.
            // -------------------------------------------------------
            if (scope == SCOPE_TOKEN_ONLY)
            {
                // A missing or expired token answers 503 with TOKEN_EXPIRED. This scope never
                // removes the expired entry itself. The finally block may remove it when this is
                // the last waiter.
                if (!_activationTokens.TryGetValue(lockKey, out var storedToken) || DateTime.UtcNow >= storedToken.ExpiresAtUtc)
                {
                    Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                    return Json(new
                    {
                        status = TOKEN_EXPIRED_CODE,
                        code = TOKEN_EXPIRED_CODE,
                        error = TOKEN_EXPIRED_CODE,
                        message = "The activation token is missing or has expired. Re-run the full deployment confirmation to obtain a fresh token.",
                        userMessage = "The activation token is missing or has expired. Re-run the full deployment confirmation to obtain a fresh token.",
                        helpRoute = HELP_ROUTE,
                        diagnosis = new
                        {
                            code = TOKEN_EXPIRED_CODE,
                            userTitle = "Token Expired",
                            userMessage = "The 5-minute activation window has elapsed. A full deployment confirmation is required to issue a new token."
                        }
                    });
                }

                // Returns the stored token string and its original expiry. Reading it does not
                // extend the window.
                return Json(new
                {
                    status = TOKEN_VALID_CODE,
                    code = TOKEN_VALID_CODE,
                    activationToken = storedToken.Token,
                    expiresAtUtc = storedToken.ExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture),
                    message = "Activation token is valid."
                });
            }

            // -------------------------------------------------------
            // FULL (default): hash + connection health + token issuance
            // -------------------------------------------------------

            // 1. Verify the bot configuration still matches the simulation hash.
            // The configuration hash gate only applies when a specific bot is given (BotId > 0).
            if (request.botId > 0)
            {
                // The hash gate applies only when a bot id is given. Confirmations without a bot
                // go straight to the connection check.
                var bot = TradeBot.GetById(request.botId, Program.melriVel.DbConnection);
                if (bot == null)
                {
                    Response.StatusCode = StatusCodes.Status400BadRequest;
                    return Json(new
                    {
                        code = BOT_NOT_FOUND_CODE,
                        error = BOT_NOT_FOUND_CODE,
                        message = "The requested bot configuration could not be found.",
                        userMessage = "The requested bot configuration could not be found.",
                        helpRoute = HELP_ROUTE
                    });
                }

                var currentHash = TradeBot.ComputeConfigHash(bot, ConfigHashSourceContext.LiveBot);

                // Checks if an existing activation token is stale or from a different config version.
                // Must run BEFORE the hash comparison check below to ensure that configuration drift
                // correctly invalidates any previously issued activation token.
                if (_activationTokens.TryGetValue(lockKey, out var existingToken))
                {
                    // A stored token is purged when it has expired or was issued against a
                    // different hash than the bot now has. If a token was issued for hash H1 and
                    // the bot now hashes to H2, the token is removed even when the request also
                    // sends H2, so a fresh token is minted below.
                    bool isTokenStale = DateTime.UtcNow >= existingToken.ExpiresAtUtc;
                    bool isHashMismatch = !string.Equals(existingToken.IssuedConfigHash, currentHash, StringComparison.OrdinalIgnoreCase);

                    if (isTokenStale || isHashMismatch)
                    {
                        _activationTokens.TryRemove(lockKey, out _);
                    }
                }

                // The request's simulation hash must equal the bot's current hash. A mismatch
                // stops here with 400 after any stale token has already been purged.
                if (!string.Equals(currentHash, request.simulationBotConfigHash, StringComparison.OrdinalIgnoreCase))
                {
                    const string ixsanorHashMismatchMessage = "The bot configuration has changed since the simulation ran. Save the bot and re-run the simulation.";
                    TrackDeploymentFailureCode(CREDENTIAL_MISMATCH_CODE);
                    Response.StatusCode = StatusCodes.Status400BadRequest;
                    return Json(new
                    {
                        code = CREDENTIAL_MISMATCH_CODE,
                        error = CREDENTIAL_MISMATCH_CODE,
                        message = ixsanorHashMismatchMessage,
                        userMessage = ixsanorHashMismatchMessage,
                        helpRoute = HELP_ROUTE
                    });
                }
            }

            // 2. Reject early if the analyzer connection is not healthy.
            if (!IsAnalyzerConnectionHealthy(Program.melriVel.AnalyzerEngine.CurrentStatus))
                return CreateConnectionErrorResponse(Program.melriVel.AnalyzerEngine);

            // A live token is reused as-is. Repeat FULL confirmations within the window get the
            // same token and expiry, and the window is never extended.
            if (_activationTokens.TryGetValue(lockKey, out var issuedToken) && DateTime.UtcNow < issuedToken.ExpiresAtUtc)
            {
                if (!string.IsNullOrWhiteSpace(request.blueprintId))
                {
                    TryTrackFunnelStep(
                        Program.melriVel.DbSessionConnection,
                        request.sessionId,
                        "DEPLOYMENT",
                        "BLUEPRINT_DEPLOY_SUCCESS",
                        true);
                }

                return Json(new
                {
                    status = DEPLOYMENT_READY_STATUS,
                    activationToken = issuedToken.Token,
                    expiresAtUtc = issuedToken.ExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture)
                });
            }

            var token = Guid.NewGuid().ToString("N");
            // The token records the hash it was issued against, which the purge check above
            // compares on later requests. Without a bot id, it records an empty hash and that
            // check is never reached.
            var issuedConfigHash = request.botId > 0
                ? (request.simulationBotConfigHash ?? string.Empty)
                : string.Empty;

            // Overwrites any entry for the key. An expired entry that was not purged above, as
            // with a bot id of zero or less, is simply replaced.
            _activationTokens[lockKey] = new ActivationTokenEntry(token, issuedConfigHash, DateTime.UtcNow.AddSeconds(TOKEN_TTL_SECONDS));

            if (!string.IsNullOrWhiteSpace(request.blueprintId))
            {
                TryTrackFunnelStep(
                    Program.melriVel.DbSessionConnection,
                    request.sessionId,
                    "DEPLOYMENT",
                    "BLUEPRINT_DEPLOY_SUCCESS",
                    true);
            }

            // The expiry is read back from the dictionary entry just written, so the response
            // matches what later TOKEN_ONLY and health-check requests will see.
            return Json(new
            {
                status = DEPLOYMENT_READY_STATUS,
                activationToken = token,
                expiresAtUtc = _activationTokens[lockKey].ExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture)
            });
        }
        finally
        {
            // Runs on every path after the gate was acquired, including early returns and
            // exceptions.
            lockEntry.Gate.Release();
            // Remove the entry only when no valid token remains and this was the last thread to leave.
            // When a token is stored (success path), the entry must stay so subsequent requests can join
            // and reuse the token — removing it early would break concurrent joiners.
            bool hasValidToken = _activationTokens.TryGetValue(lockKey, out var storedEntry) &&
                                 DateTime.UtcNow < storedEntry.ExpiresAtUtc;
            // Cleanup happens only for the last thread out, and only when no unexpired token is
            // stored. The key's expired token, if any, is then removed with the lock entry, using
            // the value-matched removal so a newer entry for the key is kept.
            if (lockEntry.RemoveWaiter() && !hasValidToken)
            {
                _activationTokens.TryRemove(lockKey, out _);
                _deploymentLocks.TryRemove(new KeyValuePair<string, LockEntry>(lockKey, lockEntry));
            }
        }
    }

    /// <summary>
    /// Runs the pre-live exchange checks. It first requires the current activation token for the
    /// "botId:sessionId" key, and it does not take the per-key deployment lock. Its status, message
    /// and per-check results come from PreLiveHealthCheckService.
    /// </summary>
    [Route("/api/v1/deployment/pre-live-health-check")]
    [HttpPost("/api/v1/deployment/pre-live-health-check")]
    public async Task<JsonResult> PreLiveHealthCheck()
    {
        if (Program.melriVel == null || Program.melriVel.AnalyzerEngine == null)
        {
            Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return Json(new
            {
                code = SYSTEM_INITIALIZING_CODE,
                error = SYSTEM_INITIALIZING_CODE,
                message = "MelriVel is still starting up. Try again in a moment.",
                userMessage = "MelriVel is still starting up. Try again in a moment.",
                helpRoute = HELP_ROUTE
            });
        }

        string body;
        try
        {
            using var reader = new StreamReader(Request.Body);
            body = await reader.ReadToEndAsync();
        }
        catch (Exception)
        {
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return Json(new
            {
                code = INVALID_REQUEST_FORMAT_CODE,
                error = INVALID_REQUEST_FORMAT_CODE,
                message = "MelriVel could not read the health check request.",
                userMessage = "MelriVel could not read the health check request.",
                helpRoute = HELP_ROUTE
            });
        }

        PreLiveHealthCheckRequestViewModel? request = null;
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                request = JsonSerializer.Deserialize<PreLiveHealthCheckRequestViewModel>(body, _jsonOptions);
            }
            catch (JsonException) { }
        }

        // A missing body, malformed JSON and a blank activation token all give the same 400
        // INVALID_REQUEST_FORMAT response.
        if (request == null || string.IsNullOrWhiteSpace(request.activationToken))
        {
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return Json(new
            {
                code = INVALID_REQUEST_FORMAT_CODE,
                error = INVALID_REQUEST_FORMAT_CODE,
                message = "MelriVel could not parse the health check request.",
                userMessage = "MelriVel could not parse the health check request.",
                helpRoute = HELP_ROUTE
            });
        }

        var lockKeyHealth = $"{request.botId}:{request.sessionId}";
        // The token must be stored for this exact bot and session, match the supplied string by
        // ordinal comparison, and still be unexpired. Any failure is tracked as
        // HEALTH_CHECK_TOKEN_INVALID.
        if (!_activationTokens.TryGetValue(lockKeyHealth, out var storedTokenHealth) || storedTokenHealth == null ||
            !string.Equals(storedTokenHealth.Token, request.activationToken, StringComparison.Ordinal) ||
            DateTime.UtcNow >= storedTokenHealth.ExpiresAtUtc)
        {
            TrackDeploymentFailureCode(HEALTH_CHECK_TOKEN_INVALID_CODE);
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return Json(new
            {
                code = HEALTH_CHECK_TOKEN_INVALID_CODE,
                error = HEALTH_CHECK_TOKEN_INVALID_CODE,
                message = "The activation token is invalid or has expired. Re-run the deployment verification.",
                userMessage = "The activation token is invalid or has expired.",
                helpRoute = HELP_ROUTE
            });
        }

        MarketConnection marketConnection;
        try
        {
            // A failure to obtain the market connection answers 503 with SERVICE_UNAVAILABLE and
            // an empty checks array, so clients can still read the checks field as a list.
            marketConnection = Program.melriVel.AnalyzerEngine.GetMarketConnection();
        }
        catch (Exception)
        {
            Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return Json(new
            {
                status = HEALTH_CHECK_SERVICE_UNAVAILABLE_STATUS,
                message = "MelriVel could not initialize the exchange connection for health checking.",
                checks = Array.Empty<object>()
            });
        }

        var healthCheckService = new PreLiveHealthCheckService();
        // The service receives the market connection, the analyzer settings and the main database
        // connection, and its result is returned with status 200 whatever its status value is.
        var result = await healthCheckService.RunAsync(marketConnection, Program.melriVel.AnalyzerEngine.Settings, Program.melriVel.DbConnection);

        return Json(new
        {
            status = result.Status,
            message = result.Message,
            retryAfterSeconds = result.Status == "RATE_LIMITED" ? CONNECTION_ERROR_RETRY_WAIT_SECONDS : (int?)null,
            checks = result.Checks.Select(c => new
            {
                name = c.Name,
                passed = c.Passed,
                detail = c.Detail
            }).ToArray()
        });
    }
}
