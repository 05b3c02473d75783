/*
 * Stores one analyzer run window as a flat row and rebuilds it later. Dates become round-trip UTC
 * strings, the mode becomes its enum name, and the lists and the history plan become JSON. Save
 * deletes all rows before writing the new one. GetActive reads the newest active row and returns
 * null when there is no row or when rebuilding it throws. GetActive and Clear both call Init
 * before they touch the table, and FromWindow and ToWindow mirror each other field by field.
 */
using MelriVel.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace MelriVel.Data;
public class AnalyzerRunCheckpoint
{
    /// <summary>
    /// Table name used by Init, Save and every query in this class.
    /// </summary>
    const string TABLE_NAME = "AnalyzerRunCheckpoint";
    public long Id { get; set; }
    /// <summary>
    /// Stored as a number rather than a bool; FromWindow always writes 1, and GetActive only reads
    /// rows where it equals 1.
    /// </summary>
    public long IsActive { get; set; }
    public long RegistryRevision { get; set; }
    public string RunId { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public long FrequencyMinutes { get; set; }
    /// <summary>
    /// Timestamps are held as "o" strings in UTC. An empty string stands for an absent optional
    /// value, as with RequestedEndUtc and FirstTradingCandleUtc.
    /// </summary>
    public string RequestedStartUtc { get; set; } = string.Empty;
    public string RequestedEndUtc { get; set; } = string.Empty;
    public string WarmupFetchStartUtc { get; set; } = string.Empty;
    public long RequiredWarmupCandles { get; set; }
    public string FirstTradingCandleUtc { get; set; } = string.Empty;
    /// <summary>
    /// JSON arrays that default to "[]", so a row built without them still deserializes to empty
    /// lists.
    /// </summary>
    public string EffectiveSymbolOrderJson { get; set; } = "[]";
    public string ExcludedSymbolsJson { get; set; } = "[]";
    /// <summary>
    /// Left empty by default; ToWindow reads an empty value back as AnalyzerHistoryWindowPlan.None.
    /// </summary>
    public string HistoryWindowPlanJson { get; set; } = string.Empty;

    public static void Init(string connectionString)
    {
        MelriVelage.EnityStoreCallBackResult<AnalyzerRunCheckpoint>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(),
            col =>
            {
                col.Init();
                // Asks for a TEXT HistoryWindowPlanJson column with a default of '', which
                // DeserializeHistoryWindowPlan maps to None.
                MelriVelage.EnsureColumnExists(TABLE_NAME, "HistoryWindowPlanJson", "TEXT", "''", connectionString);
                return new AnalyzerRunCheckpoint();
            });
    }

    /// <summary>
    /// Throws ArgumentNullException for a null window; otherwise returns whatever EnitySave
    /// reports.
    /// </summary>
    public static bool Save(AnalyzerRunWindow window, string connectionString)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Deletes all rows first, so GetActive's newest-active query sees only this save; Clear
        // runs Init itself.
        Clear(connectionString);
        return MelriVelage.EnitySave(FromWindow(window), TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy());
    }

    public static AnalyzerRunWindow? GetActive(string connectionString)
    {
        Init(connectionString);
        // Highest Id among rows with IsActive = 1, so at most one row comes back.
        List<AnalyzerRunCheckpoint> rows = MelriVelage.EnityStoreCallBackListResult<AnalyzerRunCheckpoint>(TABLE_NAME, connectionString,
            MelriVelage.GetDefaultPolicy(), col => col.Query("WHERE IsActive = 1 ORDER BY Id DESC LIMIT 1"));

        if (rows is null || rows.Count == 0)
        {
            return null;
        }

        // Any failure while rebuilding becomes null rather than an exception: an unknown mode, an
        // unparsable date, an int overflow, or bad list JSON.
        try
        {
            return rows[0].ToWindow();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void Clear(string connectionString)
    {
        Init(connectionString);
        MelriVelage.EnityStoreCallBackListResult<AnalyzerRunCheckpoint>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(),
            col =>
            {
                col.DeleteAll();
                return new List<AnalyzerRunCheckpoint>();
            });
    }

    private static AnalyzerRunCheckpoint FromWindow(AnalyzerRunWindow window)
    {
        // ToUniversalTime runs before "o" formatting, so every stored string carries the UTC "Z"
        // suffix; a value of Unspecified kind is treated as local time during that conversion.
        return new AnalyzerRunCheckpoint
        {
            IsActive = 1,
            RunId = window.RunId,
            Mode = window.Mode.ToString(),
            FrequencyMinutes = window.FrequencyMinutes,
            RequestedStartUtc = window.RequestedStartUtc.ToUniversalTime().ToString("o"),
            RequestedEndUtc = window.RequestedEndUtc?.ToUniversalTime().ToString("o") ?? string.Empty,
            WarmupFetchStartUtc = window.WarmupFetchStartUtc.ToUniversalTime().ToString("o"),
            RequiredWarmupCandles = window.RequiredWarmupCandles,
            FirstTradingCandleUtc = window.FirstTradingCandleUtc?.ToUniversalTime().ToString("o") ?? string.Empty,
            EffectiveSymbolOrderJson = JsonSerializer.Serialize(window.EffectiveSymbolOrder),
            ExcludedSymbolsJson = JsonSerializer.Serialize(window.ExcludedSymbols),
            HistoryWindowPlanJson = JsonSerializer.Serialize(window.HistoryWindowPlan)
        };
    }

    /// <summary>
    /// Throws on bad stored data: InvalidOperationException for the mode, FormatException for
    /// dates, OverflowException for out-of-range longs, JsonException for the lists.
    /// </summary>
    private AnalyzerRunWindow ToWindow()
    {
        // Case-insensitive; Enum.TryParse also accepts numeric strings.
        if (!Enum.TryParse(Mode, ignoreCase: true, out AnalyzerRunMode mode))
        {
            throw new InvalidOperationException($"Unknown Analyzer run mode '{Mode}'.");
        }

        // Parsed before the constructor call; this step never throws a JsonException.
        AnalyzerHistoryWindowPlan historyWindowPlan = DeserializeHistoryWindowPlan(HistoryWindowPlanJson);

        // The checked casts throw OverflowException when a stored long exceeds the int range. If a
        // list's JSON is the literal null, it becomes an empty list.
        AnalyzerRunWindow window = new(RunId,
                                       mode,
                                       checked((int)FrequencyMinutes),
                                       ParseRequiredUtc(RequestedStartUtc),
                                       ParseOptionalUtc(RequestedEndUtc),
                                       ParseRequiredUtc(WarmupFetchStartUtc),
                                       checked((int)RequiredWarmupCandles),
                                       ParseOptionalUtc(FirstTradingCandleUtc),
                                       JsonSerializer.Deserialize<List<string>>(EffectiveSymbolOrderJson) ?? new List<string>(),
                                       JsonSerializer.Deserialize<List<ExcludedRunSymbol>>(ExcludedSymbolsJson) ?? new List<ExcludedRunSymbol>())
        {
            // The history plan is set through the initializer, not the constructor.
            HistoryWindowPlan = historyWindowPlan
        };

        return window;
    }

    /// <summary>
    /// Empty, whitespace or malformed JSON falls back to None. Only JsonException is caught here;
    /// other exceptions reach GetActive's catch.
    /// </summary>
    private static AnalyzerHistoryWindowPlan DeserializeHistoryWindowPlan(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return AnalyzerHistoryWindowPlan.None;
        }

        try
        {
            // A successfully deserialized plan goes through NormalizeRestored before it is used.
            return AnalyzerHistoryWindowPlan.NormalizeRestored(JsonSerializer.Deserialize<AnalyzerHistoryWindowPlan>(json));
        }
        catch (JsonException)
        {
            return AnalyzerHistoryWindowPlan.None;
        }
    }

    private static DateTime ParseRequiredUtc(string value)
    {
        // RoundtripKind keeps a trailing "Z" as Utc, so ToUniversalTime leaves those values
        // unchanged. The null provider means the current culture.
        return DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
    }

    private static DateTime? ParseOptionalUtc(string? value)
    {
        // An empty or whitespace string maps to null; anything else must parse or it throws.
        return string.IsNullOrWhiteSpace(value) ? null : ParseRequiredUtc(value);
    }
}
