/*
 * Data shapes for JSON responses from the Alpaca broker API: a market calendar day, an account
 * summary and an order. Each property is bound to its snake_case JSON field through
 * JsonPropertyName, so renaming a C# property leaves binding unchanged, but editing an attribute
 * string does not.
 */
using System.Text.Json.Serialization;

namespace MelriVel.Data.Alpaca
{
    /// <summary>
    /// Alpaca calendar day response
    /// </summary>
    public class AlpacaCalendarDay
    {
        /// <summary>
        /// The date and the open and close times stay raw strings; nothing here parses them into
        /// date or time types.
        /// </summary>
        [JsonPropertyName("date")]
        public string Date { get; set; } = string.Empty;

        [JsonPropertyName("open")]
        public string Open { get; set; } = string.Empty;

        [JsonPropertyName("close")]
        public string Close { get; set; } = string.Empty;
    }

    /// <summary>
    /// Alpaca account response
    /// </summary>
    public class AlpacaAccount
    {
        /// <summary>
        /// Missing count or flag fields bind to 0 and false.
        /// </summary>
        [JsonPropertyName("daytrade_count")]
        public int DayTradeCount { get; set; }

        [JsonPropertyName("pattern_day_trader")]
        public bool PatternDayTrader { get; set; }

        [JsonPropertyName("trading_blocked")]
        public bool TradingBlocked { get; set; }

        [JsonPropertyName("account_blocked")]
        public bool AccountBlocked { get; set; }

        /// <summary>
        /// Money amounts are strings that default to "0", so a missing field reads as zero text,
        /// and callers must parse the value themselves.
        /// </summary>
        [JsonPropertyName("cash")]
        public string Cash { get; set; } = "0";

        [JsonPropertyName("equity")]
        public string Equity { get; set; } = "0";

        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;
    }

    /// <summary>
    /// Alpaca order response
    /// </summary>
    public class AlpacaOrder
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("client_order_id")]
        public string ClientOrderId { get; set; } = string.Empty;

        [JsonPropertyName("symbol")]
        public string Symbol { get; set; } = string.Empty;

        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        [JsonPropertyName("side")]
        public string Side { get; set; } = string.Empty;

        /// <summary>
        /// The quantity and fill fields are nullable and stay null when absent, unlike the other
        /// strings, which default to empty.
        /// </summary>
        [JsonPropertyName("qty")]
        public string? Qty { get; set; }

        [JsonPropertyName("filled_qty")]
        public string? FilledQty { get; set; }

        [JsonPropertyName("filled_avg_price")]
        public string? FilledAvgPrice { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;
    }
}
