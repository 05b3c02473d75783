/*
 * Stores a session's buy-and-hold benchmark in two session-DB tables: one with a row per symbol
 * and round holding its price, and one with metadata describing how the benchmark was built. Each
 * class has an Init that creates its table, a Clear that deletes every row, and a GetAll reader.
 * Each class also has a writer: points are written in bulk, and metadata one record at a time.
 */
using MelriVel.Services;

namespace MelriVel.Data
{
    /// <summary>The price of a buy-and-hold benchmark symbol at one session round (session DB).</summary>
    public class SessionBuyHoldBenchmarkPoint
    {
        protected const string TABLE_NAME = "SessionBuyHoldBenchmarkPoint";

        public long Id { get; set; }
        public string Symbol { get; set; } = string.Empty;
        public long Round { get; set; }
        public long OpenTime { get; set; }
        public decimal Price { get; set; }

        public static void Init(string connectionString)
        {
            MelriVelage.EnityStoreCallBackResult<SessionBuyHoldBenchmarkPoint>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                col.Init();
                // The (Round, Symbol) index follows the order GetAll reads the points in; IF NOT
                // EXISTS lets Init run again without error.
                col.EnsureIndex("CREATE INDEX IF NOT EXISTS idx_SessionBuyHoldBenchmarkPoint_round ON SessionBuyHoldBenchmarkPoint( Round, Symbol )");
                return new SessionBuyHoldBenchmarkPoint();
            });
        }

        public static void Clear(string connectionString)
        {
            MelriVelage.EnityStoreCallBackResult<SessionBuyHoldBenchmarkPoint>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                // Deletes every point in the table, all rounds and all symbols at once; there is
                // no per-round delete.
                col.DeleteAll();
                return new SessionBuyHoldBenchmarkPoint();
            });
        }

        public static List<SessionBuyHoldBenchmarkPoint> GetAll(string connectionString)
        {
            // Sorted by round, then by symbol within a round, so each round's prices for all
            // symbols sit next to each other.
            return MelriVelage.EnityStoreCallBackListResult<SessionBuyHoldBenchmarkPoint>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
                col.Query("ORDER BY Round, Symbol"));
        }

        public static bool InsertBulk(List<SessionBuyHoldBenchmarkPoint> records, string connectionString)
        {
            // GetAll sorts what it reads, so the list passed in need not be in round order.
            return MelriVelage.EnityInsertBulk(records, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), false);
        }
    }

    /// <summary>How the session's buy-and-hold benchmark was built: its mode, whether its symbol list
    /// was capped, and the symbols (comma separated). One row per session DB.</summary>
    public class SessionBuyHoldBenchmarkMetadata
    {
        protected const string TABLE_NAME = "SessionBuyHoldBenchmarkMetadata";

        public long Id { get; set; }
        public string Mode { get; set; } = string.Empty;
        public long Capped { get; set; }
        public string Symbols { get; set; } = string.Empty;

        public static void Init(string connectionString)
        {
            MelriVelage.EnityStoreCallBackResult<SessionBuyHoldBenchmarkMetadata>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                col.Init();
                return new SessionBuyHoldBenchmarkMetadata();
            });
        }

        public static void Clear(string connectionString)
        {
            MelriVelage.EnityStoreCallBackResult<SessionBuyHoldBenchmarkMetadata>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                // Empties the metadata table; Save itself does not check for an existing row.
                col.DeleteAll();
                return new SessionBuyHoldBenchmarkMetadata();
            });
        }

        public static List<SessionBuyHoldBenchmarkMetadata> GetAll(string connectionString)
        {
            // Rows come back by Id, so when several are present the first is the one with the
            // lowest Id.
            return MelriVelage.EnityStoreCallBackListResult<SessionBuyHoldBenchmarkMetadata>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
                col.Query("ORDER BY Id"));
        }

        public static bool Save(SessionBuyHoldBenchmarkMetadata metadata, string connectionString)
        {
            return MelriVelage.EnitySave(metadata, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy());
        }
    }
}
