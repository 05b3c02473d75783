/*
 * Binds one JSON asset entry to an object through JsonPropertyName; keys the entry lacks leave
 * Symbol and Exchange empty and the two flags false.
 */
using System.Text.Json.Serialization;

namespace MelriVel.Data.Alpaca
{
    /// <summary>
    /// Alpaca asset response (one row of /v2/assets)
    /// </summary>
    public class AlpacaAsset
    {
        [JsonPropertyName("symbol")]
        public string Symbol { get; set; } = string.Empty;

        [JsonPropertyName("exchange")]
        public string Exchange { get; set; } = string.Empty;

        [JsonPropertyName("tradable")]
        public bool Tradable { get; set; }

        [JsonPropertyName("fractionable")]
        public bool Fractionable { get; set; }
    }
}
