/*
 * Holds the market regime enum and its label and parsing helpers, plus plain holders for a market
 * clock reading and a session's UTC open/close window.
 */
using System;

namespace MelriVel.Data
{
    public enum MarketRegime
    {
        Sideways,
        Bull,
        Bear
    }

    public static class MarketRegimeExtensions
    {
        public static string ToAuditLabel(this MarketRegime regime) => regime.ToString();

        /// <summary>
        /// Matching ignores case, so "bull" gives Bull. Null or whitespace returns false with
        /// Sideways.
        /// </summary>
        public static bool TryParse(string? value, out MarketRegime regime)
        {
            regime = MarketRegime.Sideways;
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Enum.IsDefined is needed because Enum.TryParse also accepts numeric strings such as
            // "7", which match no member and are rejected here.
            return Enum.TryParse(value, ignoreCase: true, out regime) && Enum.IsDefined(typeof(MarketRegime), regime);
        }
    }

    public sealed class MarketClock
    {
        public bool IsOpen { get; set; }
        public DateTime TimestampUtc { get; set; }
        public DateTime NextOpenUtc { get; set; }
        public DateTime NextCloseUtc { get; set; }
    }

    public sealed class MarketSession
    {
        public DateTime OpenUtc { get; set; }
        public DateTime CloseUtc { get; set; }

        /// <summary>
        /// The window is half-open: a time equal to OpenUtc is inside, one equal to CloseUtc is
        /// not.
        /// </summary>
        public bool Contains(DateTime utc) => utc >= OpenUtc && utc < CloseUtc;
    }
}
