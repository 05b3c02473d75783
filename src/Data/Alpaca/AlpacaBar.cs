/*
 * Plain data shapes for reading market-data JSON with System.Text.Json. Each property is bound to
 * a short or snake_case key through JsonPropertyName, so a property can be renamed freely, but
 * changing an attribute string breaks the mapping to the incoming JSON.
 */
using System.Text.Json.Serialization;

namespace MelriVel.Data.Alpaca;

/// <summary>
/// Single OHLCV bar returned by Alpaca's stock/crypto data APIs.
/// </summary>
public class AlpacaBar
{
    [JsonPropertyName("t")]
    public DateTime TimestampUtc { get; set; }

    [JsonPropertyName("o")]
    public decimal Open { get; set; }

    [JsonPropertyName("h")]
    public decimal High { get; set; }

    [JsonPropertyName("l")]
    public decimal Low { get; set; }

    [JsonPropertyName("c")]
    public decimal Close { get; set; }

    [JsonPropertyName("v")]
    public decimal Volume { get; set; }

    [JsonPropertyName("n")]
    public long TradeCount { get; set; }

    [JsonPropertyName("vw")]
    public decimal Vwap { get; set; }
}

/// <summary>
/// Bars is keyed by symbol, and each key holds that symbol's list of bars. Both properties are
/// nullable, so callers must handle a response in which either one is absent.
/// </summary>
public class AlpacaBarsResponse
{
    [JsonPropertyName("bars")]
    public Dictionary<string, List<AlpacaBar>>? Bars { get; set; }

    [JsonPropertyName("next_page_token")]
    public string? NextPageToken { get; set; }
}

public class AlpacaClock
{
    [JsonPropertyName("timestamp")]
    public DateTime TimestampUtc { get; set; }

    [JsonPropertyName("is_open")]
    public bool IsOpen { get; set; }

    [JsonPropertyName("next_open")]
    public DateTime NextOpenUtc { get; set; }

    [JsonPropertyName("next_close")]
    public DateTime NextCloseUtc { get; set; }
}
