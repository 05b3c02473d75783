/*
 * Tracks each starter simulation run in the audit store, one row per session id. InsertPending
 * writes the first row. FinalizeBySessionId later finds that row by session id and saves the
 * finished record over it, and ExistsForSession tells whether a row is already there. Every lookup
 * and insert first makes sure the table and its unique SessionId index exist, so no separate Init
 * call is needed.
 */
using MelriVel.Services;

namespace MelriVel.Data
{
    /// <summary>
    /// One starter-simulation run in the audit store: written Pending before the trades are logged,
    /// then finalized (Committed or failed) by session id.
    /// </summary>
    public class SimulationRunRecord
    {
        protected const string TABLE_NAME = "SimulationRunRecord";

        public long Id { get; set; }
        public string SessionId { get; set; } = string.Empty;
        public long BotId { get; set; }
        public string Symbol { get; set; } = string.Empty;
        public int SourceCandleCount { get; set; }
        public long TotalTrades { get; set; }
        public long Buys { get; set; }
        public long Sells { get; set; }
        public long Holds { get; set; }
        public decimal TotalPnl { get; set; }
        public decimal WinRate { get; set; }
        public double LoggingOverheadMs { get; set; }
        public string AuditStatus { get; set; } = string.Empty;
        public long ExpectedAuditCount { get; set; }
        public long ActualAuditCount { get; set; }
        public int IsAuditVerified { get; set; }
        public string ErrorCode { get; set; } = string.Empty;
        public string ErrorDetail { get; set; } = string.Empty;
        public string StartedAtUtc { get; set; } = string.Empty;
        public string CompletedAtUtc { get; set; } = string.Empty;

        /// <summary>The table, with one row at most per session.</summary>
        private static void EnsureTable(SqliteCollection<SimulationRunRecord> col)
        {
            col.Init();
            // The unique index enforces one row per session: a second insert with the same
            // SessionId breaks it.
            col.EnsureIndex("CREATE UNIQUE INDEX IF NOT EXISTS idx_SimulationRunRecord_SessionId ON SimulationRunRecord( SessionId )");
        }

        private static List<SimulationRunRecord> FindBySessionId(string sessionId, string connectionString) =>
            MelriVelage.EnityStoreCallBackListResult<SimulationRunRecord>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                EnsureTable(col);
                // The session id is bound as a parameter, not pasted into the SQL text.
                return col.Query("WHERE SessionId = @SessionId", new Dictionary<string, object> { { "SessionId", sessionId } });
            });

        /// <summary>
        /// True once any row exists for the session, whatever its AuditStatus.
        /// </summary>
        public static bool ExistsForSession(string sessionId, string connectionString) =>
            FindBySessionId(sessionId, connectionString).Count > 0;

        public static void InsertPending(SimulationRunRecord record, string connectionString) =>
            MelriVelage.EnityStoreCallBackResult<SimulationRunRecord>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                EnsureTable(col);
                col.Insert(record, keepId: false);
                return record;
            });

        /// <summary>Overwrites the session's row with the record; false when the session has none.</summary>
        public static bool FinalizeBySessionId(SimulationRunRecord record, string connectionString)
        {
            // The lookup also runs EnsureTable, so finalizing against a fresh DB finds no row and
            // gives false.
            var existing = FindBySessionId(record.SessionId, connectionString).FirstOrDefault();
            if (existing == null)
            {
                return false;
            }
            // Taking the stored Id makes the save land on the existing row; the caller need only
            // know the SessionId, not the Id.
            record.Id = existing.Id;
            return MelriVelage.EnitySave(record, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy());
        }
    }
}
