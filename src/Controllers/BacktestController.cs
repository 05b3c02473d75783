/*
 * Serves the backtest HTTP API. POST start and stop forward the JSON body to the shared session
 * coordinator, and GET options describes which candle frequencies, lookback limits and preset
 * ranges a client may pick. Each action first checks that Program.melriVel and its AnalyzerEngine
 * exist, and answers 503 if either is missing. Coordinator outcomes are mapped to HTTP statuses.
 * Every failure path goes through CreateFailure, which sets the response status and attaches
 * user-facing guidance looked up by error code. BuildOptions is static and internal, so it can run
 * without a request and takes the exchange's native intervals as an optional input.
 */
using MelriVel.Services;
using MelriVel.Services.Backtest;
using MelriVel.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.Json;

namespace MelriVel.Controllers;

/// <summary>
/// Every action requires an authenticated user. CORS is turned off for this controller, so
/// cross-origin browser calls receive no CORS headers.
/// </summary>
[DisableCors]
[Authorize]
public class BacktestController : Controller
{
    private readonly ILogger<BacktestController> _logger;
    /// <summary>
    /// Returned as help_route in every failure body.
    /// </summary>
    private const string HELP_ROUTE = "/docs";
    /// <summary>
    /// Turns preset day counts into minutes and lookback minutes into whole days.
    /// </summary>
    private const int MINUTES_PER_DAY = 1440;

    public BacktestController(ILogger<BacktestController> logger)
    {
        // Falls back to a no-op logger when none is injected, so later _logger calls need no null
        // checks.
        _logger = logger ?? NullLogger<BacktestController>.Instance;
    }

    /// <summary>
    /// Reads the whole request body as text. Any read error is reported through Program.melriVel,
    /// if it exists, and becomes an empty string. Start then rejects that as
    /// INVALID_REQUEST_FORMAT, and Stop treats it as a default stop request.
    /// </summary>
    private async Task<string> ReadJsonAsync(HttpRequest request)
    {
        try
        {
            // With default settings StreamReader decodes as UTF-8, switching encoding only if the
            // body starts with a byte-order mark.
            using var reader = new StreamReader(request.Body);
            return await reader.ReadToEndAsync();
        }
        catch (Exception ex)
        {
            Program.melriVel?.ConsoleLogError($"Backtest request read failed: {ex.Message}");
            return string.Empty;
        }
    }

    [HttpPost("/api/v1/backtest/start"), Route("/api/v1/backtest/start")]
    public async Task<JsonResult> Start()
    {
        // Readiness gate shared by all three actions. Without the engine nothing below can run, so
        // callers get a 503 SYSTEM_INITIALIZING answer instead of an exception.
        if (Program.melriVel == null || Program.melriVel.AnalyzerEngine == null)
        {
            return CreateFailure(
                "SYSTEM_INITIALIZING",
                "Backtest service is not ready yet.",
                StatusCodes.Status503ServiceUnavailable);
        }

        try
        {
            var json = await ReadJsonAsync(Request);
            // An empty or whitespace body skips parsing. A body that is the JSON literal null also
            // deserializes to null, and both reach the INVALID_REQUEST_FORMAT check below.
            // Malformed JSON throws JsonException, which is answered further down as a 400.
            var request = string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize<BacktestStartViewModel>(json, _jsonOptions);

            if (request == null)
            {
                return CreateFailure(
                    "INVALID_REQUEST_FORMAT",
                    "The backtest request could not be read.");
            }

            // Checked separately from the engine above; a missing coordinator gives the same 503
            // answer.
            var coordinator = Program.melriVel.SessionCoordinator;
            if (coordinator == null)
            {
                return CreateFailure(
                    "SYSTEM_INITIALIZING",
                    "Backtest service is not ready yet.",
                    StatusCodes.Status503ServiceUnavailable);
            }

            // A missing commandId is passed as an empty string. The call gets
            // CancellationToken.None, so a started backtest is not cancelled when the client
            // disconnects.
            var result = await coordinator.StartBacktestAsync(
                request,
                CancellationToken.None,
                request.commandId ?? string.Empty);

            // Success returns the coordinator's payload with status 200. Conflict keeps the
            // coordinator's code with 409. ServiceUnavailable keeps the coordinator's message but
            // is labelled SYSTEM_INITIALIZING with 503.
            switch (result.Outcome)
            {
                case AnalyzerCommandOutcome.Success:
                    return Json(result.Payload);

                case AnalyzerCommandOutcome.Conflict:
                    return CreateFailure(result.Code, result.Message, StatusCodes.Status409Conflict);

                case AnalyzerCommandOutcome.ServiceUnavailable:
                    return CreateFailure(
                        "SYSTEM_INITIALIZING",
                        result.Message,
                        StatusCodes.Status503ServiceUnavailable);

                default:
                {
                    // Blank codes and LIFECYCLE_VALIDATION are renamed BACKTEST_REQUEST_INVALID,
                    // which ResolveFailureStatus maps to 400. Any other code keeps its own status;
                    // for example, BACKTEST_HISTORY_UNAVAILABLE gives 503 and
                    // BACKTEST_SESSION_BUSY gives 409.
                    var code = string.IsNullOrWhiteSpace(result.Code) ||
                               result.Code == "LIFECYCLE_VALIDATION"
                        ? "BACKTEST_REQUEST_INVALID"
                        : result.Code;
                    return CreateFailure(code, result.Message, ResolveFailureStatus(code));
                }
            }
        }
        catch (JsonException ex)
        {
            // JSON parse errors, such as those from the request body, are answered as 400
            // INVALID_REQUEST_FORMAT rather than 500.
            _logger.LogWarning($"Backtest start request could not be parsed: {ex.Message}");
            return CreateFailure(
                "INVALID_REQUEST_FORMAT",
                "The backtest request could not be read.");
        }
        catch (Exception ex)
        {
            // Any other exception becomes a 500 whose detail carries the exception message.
            _logger.LogError($"Backtest start failed: {ex.Message}");
            return CreateFailure("BACKTEST_REQUEST_INVALID", ex.Message, StatusCodes.Status500InternalServerError);
        }
    }

    [HttpPost("/api/v1/backtest/stop"), Route("/api/v1/backtest/stop")]
    public async Task<JsonResult> Stop()
    {
        if (Program.melriVel == null || Program.melriVel.AnalyzerEngine == null)
        {
            return CreateFailure(
                "SYSTEM_INITIALIZING",
                "Backtest service is not ready yet.",
                StatusCodes.Status503ServiceUnavailable);
        }

        try
        {
            var payload = await ReadJsonAsync(Request);
            // An empty body or a JSON null yields a default StopSessionViewModel, so a bare POST
            // is a valid stop request. Malformed JSON has no separate handler here and ends in the
            // general catch as a 500.
            var request = string.IsNullOrWhiteSpace(payload)
                ? new StopSessionViewModel()
                : JsonSerializer.Deserialize<StopSessionViewModel>(payload, _jsonOptions) ?? new StopSessionViewModel();

            var coordinator = Program.melriVel.SessionCoordinator;
            if (coordinator == null)
            {
                return CreateFailure(
                    "SYSTEM_INITIALIZING",
                    "Backtest service is not ready yet.",
                    StatusCodes.Status503ServiceUnavailable);
            }

            // Unlike Start, this call passes HttpContext.RequestAborted, so a client disconnect
            // can cancel the stop. It also sends an empty command id.
            var result = await coordinator.StopSessionAsync(
                request.StopAndKill,
                HttpContext.RequestAborted,
                string.Empty);

            switch (result.Outcome)
            {
                case AnalyzerCommandOutcome.Success:
                    return Json(result.Payload);

                case AnalyzerCommandOutcome.Conflict:
                    return CreateFailure(result.Code, result.Message, StatusCodes.Status409Conflict);

                // Every outcome other than Success and Conflict, including ServiceUnavailable,
                // collapses into one fixed 500 message, and the coordinator's own code and message
                // are not passed on.
                default:
                    return CreateFailure(
                        "BACKTEST_REQUEST_INVALID",
                        "Unable to stop the backtest session.",
                        StatusCodes.Status500InternalServerError);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError($"Backtest stop failed: {ex.Message}");
            return CreateFailure("BACKTEST_REQUEST_INVALID", ex.Message, StatusCodes.Status500InternalServerError);
        }
    }

    [HttpGet("/api/v1/backtest/options"), Route("/api/v1/backtest/options")]
    public JsonResult Options()
    {
        if (Program.melriVel == null || Program.melriVel.AnalyzerEngine == null)
        {
            return CreateFailure(
                "SYSTEM_INITIALIZING",
                "Backtest service is not ready yet.",
                StatusCodes.Status503ServiceUnavailable);
        }

        // Stays null when the market connection is missing or the read throws, and BuildOptions
        // then treats every frequency as native.
        IReadOnlyList<int>? intervals = null;
        try
        {
            intervals = Program.melriVel.AnalyzerEngine.GetMarketConnection()?.GetSupportedCandleIntervalsMinutes();
        }
        catch (Exception ex)
        {
            // A failure here is only logged; the options are still built, just without interval
            // data.
            _logger.LogWarning($"Could not read supported candle intervals from the market connection: {ex.Message}");
        }

        return Json(BuildOptions(intervals));
    }

    /// <summary>
    /// Builds the option lists from CandleFrequencyLadder and BacktestGranularity. It makes one
    /// entry per supported frequency, with its lookback limit and native flag, and one entry per
    /// preset range, listing the frequencies whose candle count stays within the cap.
    /// </summary>
    internal static BacktestOptionsViewModel BuildOptions(IReadOnlyList<int>? supportedIntervals = null)
    {
        // Non-positive intervals are dropped and duplicates collapse into the set. For example,
        // supported {1, 5, 5, 0} gives {1, 5}, so a 15-minute frequency is marked non-native. Null
        // or all-non-positive input leaves the set empty.
        var nativeIntervals = (supportedIntervals ?? Array.Empty<int>()).Where(i => i > 0).ToHashSet();

        var viewModel = new BacktestOptionsViewModel
        {
            MaxDataPoints = BacktestGranularity.MaxDataPoints,
            DefaultWindowCandles = BacktestGranularity.DefaultWindowCandles,
            MinWindowCandles = BacktestGranularity.MinWindowCandles,
            MaxWindowCandles = BacktestGranularity.MaxWindowCandles,
            SupportedFrequencyMinutes = SUPPORTED_FREQUENCY_MINUTES.ToList()
        };

        foreach (var frequencyMinutes in SUPPORTED_FREQUENCY_MINUTES)
        {
            // MaxLookbackDays below uses integer division of this value, so partial days are cut
            // off; a lookback of 100,000 minutes reports 69 days.
            var maxLookbackMinutes = BacktestGranularity.ResolveMaxLookbackMinutes(frequencyMinutes);
            viewModel.Frequencies.Add(new BacktestFrequencyOptionViewModel
            {
                FrequencyMinutes = frequencyMinutes,
                Label = CandleFrequencyLadder.Label(frequencyMinutes),
                MaxLookbackMinutes = maxLookbackMinutes,
                MaxLookbackDays = maxLookbackMinutes / MINUTES_PER_DAY,
                MaxDataPoints = BacktestGranularity.MaxDataPoints,
                // Without interval data every frequency counts as native.
                IsNativeInterval = nativeIntervals.Count == 0 || nativeIntervals.Contains(frequencyMinutes)
            });
        }

        foreach (var rangeDays in PRESET_RANGE_DAYS)
        {
            // The cast to long makes the multiplication 64-bit. For example, 60 days gives 86,400
            // minutes and 365 days gives 525,600.
            var rangeMinutes = (long)rangeDays * MINUTES_PER_DAY;
            // ValidFrequencyMinutes is empty when no frequency keeps this range within the cap.
            viewModel.Presets.Add(new BacktestPresetOptionViewModel
            {
                RangeDays = rangeDays,
                RangeMinutes = rangeMinutes,
                Label = $"{rangeDays} days",
                ValidFrequencyMinutes = SUPPORTED_FREQUENCY_MINUTES
                    .Where(frequency => BacktestGranularity.IsWithinCap(rangeMinutes, frequency))
                    .ToList()
            });
        }

        return viewModel;
    }

    /// <summary>
    /// Sets the HTTP status for Start's fallback branch. Busy sessions give 409, unavailable
    /// history or startup give 503, and any other code, including unknown ones, gives 400.
    /// </summary>
    private static int ResolveFailureStatus(string code)
    {
        return code switch
        {
            "BACKTEST_SESSION_BUSY" => StatusCodes.Status409Conflict,
            "BACKTEST_HISTORY_UNAVAILABLE" => StatusCodes.Status503ServiceUnavailable,
            "SYSTEM_INITIALIZING" => StatusCodes.Status503ServiceUnavailable,
            _ => StatusCodes.Status400BadRequest
        };
    }

    /// <summary>
    /// Every error response is built here. The JsonResult leaves the status code untouched, so the
    /// status set on Response is what the client receives; the default is 400.
    /// </summary>
    private JsonResult CreateFailure(string code, string detail, int statusCode = StatusCodes.Status400BadRequest)
    {
        var guidance = GetBacktestFailureGuidance(code);
        Response.StatusCode = statusCode;
        // The same code appears as code and reason_code, and the guidance message appears as
        // user_message, message and reason. Only detail carries the caller-supplied text.
        return Json(new
        {
            code,
            reason_code = code,
            user_message = guidance.UserMessage,
            detail,
            message = guidance.UserMessage,
            diagnosis = guidance.Diagnosis,
            user_title = guidance.UserTitle,
            reason = guidance.UserMessage,
            user_action = guidance.UserAction,
            next_steps = guidance.NextSteps,
            help_route = HELP_ROUTE
        });
    }

    /// <summary>
    /// User-facing text for one failure code. Every field defaults to empty, so a failure body
    /// never contains null guidance.
    /// </summary>
    private sealed class FailureGuidance
    {
        public string UserTitle { get; init; } = string.Empty;
        public string Diagnosis { get; init; } = string.Empty;
        public string UserMessage { get; init; } = string.Empty;
        public string UserAction { get; init; } = string.Empty;
        public List<string> NextSteps { get; init; } = new();
    }

    /// <summary>
    /// Looks up guidance by an exact, case-sensitive code match. Codes with no case here fall to
    /// the generic cannot-start text; this includes BACKTEST_REQUEST_INVALID, which this controller
    /// emits itself.
    /// </summary>
    private static FailureGuidance GetBacktestFailureGuidance(string code)
    {
        // A new guidance object is built on each call. The range-cap message formats MaxDataPoints
        // with N0, so it shows thousands separators for the current culture.
        return code switch
        {
            "BACKTEST_RANGE_EXCEEDS_CAP" => new FailureGuidance
            {
                UserTitle = "Shorten the backtest range",
                Diagnosis = "Backtest range exceeds the data-point cap",
                UserMessage = $"This range and frequency would request more than {BacktestGranularity.MaxDataPoints:N0} candles, which is over the backtest limit.",
                UserAction = "Pick a shorter range or a larger frequency interval, then start the backtest again.",
                NextSteps = new List<string>
                {
                    "Lower the lookback range or raise the frequency (minutes per candle).",
                    "Use the options endpoint to see the maximum range for each frequency."
                }
            },
            "BACKTEST_HISTORY_DEPTH_EXCEEDED" => new FailureGuidance
            {
                UserTitle = "This exchange keeps limited history",
                Diagnosis = "Backtest range reaches beyond the exchange's candle history",
                UserMessage = "The selected exchange only serves a bounded window of recent candles, and this range reaches back further than it keeps.",
                UserAction = "Shorten the range, pick a coarser frequency, or run the backtest on an exchange with deeper history.",
                NextSteps = new List<string>
                {
                    "Shorten the lookback range so it fits the exchange's history window.",
                    "Raise the frequency (minutes per candle) so each candle covers more time."
                }
            },
            "BACKTEST_INSUFFICIENT_LOOKBACK" => new FailureGuidance
            {
                UserTitle = "Extend the backtest range",
                Diagnosis = "Not enough candles for warm-up",
                UserMessage = "The selected range does not provide enough candles to warm up the bots and still score at least one round.",
                UserAction = "Choose a longer range (or a smaller frequency interval) so the bots can warm up before scoring.",
                NextSteps = new List<string>
                {
                    "Increase the lookback range so it covers the bots' warm-up plus scored rounds.",
                    "Reduce the frequency interval to fit more candles into the same range."
                }
            },
            "BACKTEST_HISTORY_UNAVAILABLE" => new FailureGuidance
            {
                UserTitle = "Historical data is unavailable",
                Diagnosis = "Exchange history could not be loaded",
                UserMessage = "MelriVel could not load enough live exchange history for the selected symbols and range, so the backtest did not start.",
                UserAction = "Try a different range or symbol set, or retry once the exchange history is reachable.",
                NextSteps = new List<string>
                {
                    "Confirm the selected market supports historical candles for your symbols.",
                    "Retry with a shorter range, or after the exchange connection recovers."
                }
            },
            "BACKTEST_SESSION_BUSY" => new FailureGuidance
            {
                UserTitle = "A session is already running",
                Diagnosis = "Live, simulated, or backtest session in progress",
                UserMessage = "A trading or backtest session is already active. MelriVel will not interrupt it to start a new backtest.",
                UserAction = "Stop the current session, then start the backtest again.",
                NextSteps = new List<string>
                {
                    "Stop the running session from the Play screen.",
                    "Start the backtest once the session is stopped."
                }
            },
            "FAILED_DATA_VALIDATION" => new FailureGuidance
            {
                UserTitle = "Historical data is missing required values",
                Diagnosis = "Invalid OHLCV data",
                UserMessage = "The loaded history contains incomplete candles, so MelriVel stopped before running the backtest.",
                UserAction = "Try a different symbol or range with complete candles, then start the backtest again.",
                NextSteps = new List<string>
                {
                    "Use history with non-zero open, high, low, close, and volume values.",
                    "Start the backtest again after correcting the data source."
                }
            },
            "SYSTEM_INITIALIZING" => new FailureGuidance
            {
                UserTitle = "MelriVel is still starting up",
                Diagnosis = "Backtest service unavailable",
                UserMessage = "The backtest service is not ready yet, so the request could not be completed.",
                UserAction = "Wait a moment for MelriVel to finish starting, then retry.",
                NextSteps = new List<string>
                {
                    "Wait for MelriVel startup to finish.",
                    "Send the backtest request again."
                }
            },
            "INVALID_REQUEST_FORMAT" => new FailureGuidance
            {
                UserTitle = "The backtest request could not be read",
                Diagnosis = "Invalid request format",
                UserMessage = "MelriVel could not parse the backtest request, so it stopped before loading any data.",
                UserAction = "Return to the backtest screen and submit the request again.",
                NextSteps = new List<string>
                {
                    "Reload the backtest setup screen.",
                    "Submit the backtest request again."
                }
            },
            _ => new FailureGuidance
            {
                UserTitle = "The backtest could not start",
                Diagnosis = "Backtest request blocked",
                UserMessage = "MelriVel could not start the backtest with the provided settings.",
                UserAction = "Review the backtest settings and try again.",
                NextSteps = new List<string>
                {
                    "Confirm the selected bots, range, and frequency.",
                    "Start the backtest again."
                }
            }
        };
    }

    /// <summary>
    /// The frequency ladder drives both the frequency list and the frequencies allowed for each
    /// preset, so changing it changes both.
    /// </summary>
    private static readonly IReadOnlyList<int> SUPPORTED_FREQUENCY_MINUTES = CandleFrequencyLadder.All;
    /// <summary>
    /// Preset ranges in days; BuildOptions converts each one to minutes.
    /// </summary>
    private static readonly int[] PRESET_RANGE_DAYS = { 60, 120, 365 };
    /// <summary>
    /// Case-insensitive, so request properties bind whatever their casing, for example commandId or
    /// CommandId.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };
}
