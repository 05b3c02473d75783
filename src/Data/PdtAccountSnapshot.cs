/*
 * Holds account equity, an optional day-trade count and pattern-day-trader flag, and the UTC fetch
 * time.
 */
using System;

namespace MelriVel.Data
{
    public sealed class PdtAccountSnapshot
    {
        public decimal Equity { get; set; }
        public int? DayTradeCount { get; set; }
        public bool? PatternDayTrader { get; set; }
        public DateTime FetchedAtUtc { get; set; }
    }
}
