/*
 * Maps each stored bot session to a row of the SessionInformation table and wraps the MelriVelage
 * store calls that prepare, write, read and empty that table. Init sets up the collection, adds
 * the newer columns with defaults and ensures an index. Save and InsertBulk write records, GetAll
 * reads them sorted by bot name, and Clear deletes every row. Each method takes the connection
 * string and passes MelriVelage.GetDefaultPolicy(); apart from the table name constant the class
 * shares no state.
 */
using System.Collections.Generic;
using MelriVel.Services;

namespace MelriVel.Data
{
    public class SessionInformation
    {
        /// <summary>
        /// Every store call here uses this name, but the index statement in Init spells the table
        /// name out literally, so renaming it means editing both places.
        /// </summary>
        protected const string TABLE_NAME = "SessionInformation";    

        #region Properties
        public long Id { get; set; }
        public long BotId { get; set; }
        public string BotName { get; set; } = string.Empty;
        /// <summary>
        /// Timestamps and ranges are held as plain strings, so any parsing, time zone handling or
        /// ordering by time is left to the code that fills and reads them.
        /// </summary>
        public string FinishedAt { get; set; } = string.Empty;
        public string StartedAt { get; set; } = string.Empty;
        public long TotalRounds { get; set; }
        public long TotalSimulatedRounds { get; set; }
        public long TotalTrades { get; set; }
        public long TotalWinningTrades { get; set; }
        public decimal InitialFunds { get; set; }
        public decimal FinalFunds { get; set; }
        public decimal FundsGainedOrLost { get; set; }
        public long IsSimulated { get; set; }
        public decimal PeakValue { get; set; }
        public decimal MaxDrawdown { get; set; }
        /// <summary>
        /// Each property from here through BenchmarkSymbol has a matching EnsureColumnExists call
        /// in Init, so tables created before these fields existed get the column added with a
        /// default.
        /// </summary>
        public decimal TotalFeesPaid { get; set; }
        public decimal WinRate { get; set; }
        public decimal ProfitFactor { get; set; }
        public decimal AvgTradePnl { get; set; }
        public decimal MedianTradePnl { get; set; }
        public decimal AvgHoldRounds { get; set; }
        public decimal ExposureFraction { get; set; }
        public decimal ReturnPct { get; set; }
        public decimal SharpeIndicative { get; set; }
        public decimal BenchmarkReturnPct { get; set; }
        public decimal BenchmarkBestReturnPct { get; set; }
        public decimal BenchmarkWorstReturnPct { get; set; }
        public string BenchmarkSymbol { get; set; } = string.Empty;
        public string SourceRangeStartUtc { get; set; } = string.Empty;
        public string SourceRangeEndUtc { get; set; } = string.Empty;
        public long MonitorRounds { get; set; }
        public long IsBacktest { get; set; }
        public long FrequencyMinutes { get; set; }
        public long TotalCandles { get; set; }
        public long ScoredCandles { get; set; }
        /// <summary>
        /// Each property from here to the end of the region is also backfilled by Init; a new
        /// persisted property needs its own EnsureColumnExists call there as well, or older tables
        /// will lack the column.
        /// </summary>
        public long PendingBrokerOrderCountAtStop { get; set; }
        public string PendingBrokerOrderSummaryAtStop { get; set; } = string.Empty;
        public string RunId { get; set; } = string.Empty;
        public string TradingStartUtc { get; set; } = string.Empty;
        public string WarmupStartUtc { get; set; } = string.Empty;
        public long RequiredWarmupCandles { get; set; }
        public long EffectiveWatchedSymbolCount { get; set; }
        public string Market { get; set; } = string.Empty;
        public string EffectiveWatchedSymbols { get; set; } = string.Empty;
        public long SessionIntervalMinutes { get; set; }
        public long ExcludedSymbolCount { get; set; }
        public string ExcludedSymbolSummary { get; set; } = string.Empty;
        public long HistoryWindowCandles { get; set; }
        public long BotHistoryCandles { get; set; }
        public string HistoryWindowPolicy { get; set; } = string.Empty;
        public string HistoryDepthReason { get; set; } = string.Empty;
        #endregion

        /// <summary>
        /// The store helper hands the collection to the callback. The callback initializes it, adds
        /// each listed column with its SQL type and default literal, ensures the index, and returns
        /// a record. Decimal properties map to REAL, long properties to INTEGER and string
        /// properties to TEXT.
        /// </summary>
        public static void Init(string connectionString)
        {
            MelriVelage.EnityStoreCallBackResult<SessionInformation>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                // This runs ahead of the column checks, so the column additions operate on an
                // initialized collection.
                col.Init();
                MelriVelage.EnsureColumnExists(TABLE_NAME, "TotalFeesPaid", "REAL", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "WinRate", "REAL", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "ProfitFactor", "REAL", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "AvgTradePnl", "REAL", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "MedianTradePnl", "REAL", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "AvgHoldRounds", "REAL", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "ExposureFraction", "REAL", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "ReturnPct", "REAL", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "SharpeIndicative", "REAL", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "BenchmarkReturnPct", "REAL", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "BenchmarkBestReturnPct", "REAL", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "BenchmarkWorstReturnPct", "REAL", "0", connectionString);
                // Text columns get the SQL empty-string literal "''" as their default, which
                // matches the string.Empty initializers on the properties, while numeric columns
                // default to "0".
                MelriVelage.EnsureColumnExists(TABLE_NAME, "BenchmarkSymbol", "TEXT", "''", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "PendingBrokerOrderCountAtStop", "INTEGER", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "PendingBrokerOrderSummaryAtStop", "TEXT", "''", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "RunId", "TEXT", "''", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "TradingStartUtc", "TEXT", "''", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "WarmupStartUtc", "TEXT", "''", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "RequiredWarmupCandles", "INTEGER", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "EffectiveWatchedSymbolCount", "INTEGER", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "Market", "TEXT", "''", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "EffectiveWatchedSymbols", "TEXT", "''", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "SessionIntervalMinutes", "INTEGER", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "ExcludedSymbolCount", "INTEGER", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "ExcludedSymbolSummary", "TEXT", "''", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "HistoryWindowCandles", "INTEGER", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "BotHistoryCandles", "INTEGER", "0", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "HistoryWindowPolicy", "TEXT", "''", connectionString);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "HistoryDepthReason", "TEXT", "''", connectionString);
                // IF NOT EXISTS lets Init run again on the same database without failing. The
                // index columns are Id, BotId and BotName, in that order.
                col.EnsureIndex("CREATE INDEX IF NOT EXISTS idx_SessionInformation_BotIdBotName ON SessionInformation( Id, BotId, BotName )");
                // The callback form requires a SessionInformation result, so a blank record with
                // Id 0 is returned; Init ignores the helper's return value, so this record goes
                // nowhere.
                var first = new SessionInformation();
                first.Id = 0;
                return first;
            });
        }

        public static bool Save(SessionInformation info, string connectionString)
        {
            // Returns the store's success flag; the default policy from MelriVelage is passed on
            // every call in this class.
            return MelriVelage.EnitySave<SessionInformation>(info, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy());
        }

        /// <summary>
        /// Query receives only the clause text, so rows come back grouped alphabetically by
        /// BotName. The clause leaves the order of sessions that share a bot name unspecified.
        /// </summary>
        public static List<SessionInformation> GetAll(string connectionString)
        {
            return MelriVelage.EnityStoreCallBackListResult<SessionInformation>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                return col.Query("ORDER BY BotName");
            });
        }

        /// <summary>
        /// Writes the whole list in one store call instead of one Save per record and returns the
        /// store's success flag; the trailing false is passed through unchanged.
        /// </summary>
        public static bool InsertBulk(List<SessionInformation> records, string connectionString)
        {
            return MelriVelage.EnityInsertBulk<SessionInformation>(records, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), false);
        }

        /// <summary>
        /// Removes every row while leaving the table, its added columns and its index in place. The
        /// empty list exists only to satisfy the list-returning helper, and Clear discards it, so
        /// callers receive no success or failure result.
        /// </summary>
        public static void Clear(string connectionString)
        {
            MelriVelage.EnityStoreCallBackListResult<SessionInformation>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                col.DeleteAll();
                return new List<SessionInformation>();
            });
        }
    }
}
