/*
 * Stores candles of each symbol in the SymbolHistory table and reads them back. FindLatestByCode
 * reads a symbol's newest candles. SaveRoundCandles writes a round's candles in one transaction,
 * replacing each symbol's rows from its earliest new open time on. It inserts copies made by
 * Duplicate, so the caller's objects keep their Id.
 */
using MelriVel.Services;

namespace MelriVel.Data
{
    /// <summary>
    /// One candle of a symbol (the fields of an exchange's 24hr-ticker / kline row). Stored in the
    /// main DB's SymbolHistory table with the columns of BacktestRunCandle.
    /// </summary>
    public class SymbolHistory
    {
        protected const string TABLE_NAME = "SymbolHistory";

        public long Id { get; set; }
        public string Symbol { get; set; } = string.Empty;
        public decimal priceChange { get; set; }
        public decimal priceChangePercent { get; set; }
        public decimal weightedAvgPrice { get; set; }
        public decimal prevClosePrice { get; set; }
        public decimal lastPrice { get; set; }
        public decimal openPrice { get; set; }
        public decimal highPrice { get; set; }
        public decimal lowPrice { get; set; }
        public decimal volume { get; set; }
        public decimal quoteVolume { get; set; }
        public long openTime { get; set; }
        public long closeTime { get; set; }
        public long firstId { get; set; }
        public long lastId { get; set; }
        public long count { get; set; }

        public static void Init(string connectionName)
        {
            MelriVelage.EnityStoreCallBackResult<SymbolHistory>(TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                col.Init();
                // The (Symbol, openTime) index fits both the reads by symbol and open time and the
                // delete in SaveRoundCandles.
                col.EnsureIndex("CREATE INDEX IF NOT EXISTS idx_SymbolHistory_symbol_open ON SymbolHistory( Symbol, openTime )");
                return new SymbolHistory();
            });
        }

        public static bool DeleteAll(string connectionName)
        {
            MelriVelage.EnityStoreCallBackResult<SymbolHistory>(TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                col.Init();
                col.DeleteAll();
                return new SymbolHistory();
            });
            return true;
        }

        /// <summary>The newest <paramref name="count"/> candles of the symbol, oldest first.</summary>
        public static List<SymbolHistory> FindLatestByCode(string symbol, int count, string connectionName)
        {
            // With count 3 and stored open times 1 to 5, the query gives 5, 4, 3 and the reverse
            // turns that into 3, 4, 5. In SQLite a negative LIMIT has no bound, and zero gives an
            // empty list.
            var latest = MelriVelage.EnityStoreCallBackListResult<SymbolHistory>(TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), (col) =>
                col.Query("WHERE Symbol = @Symbol ORDER BY openTime DESC LIMIT @Count",
                    new Dictionary<string, object> { { "Symbol", symbol }, { "Count", count } }));
            latest.Reverse();
            return latest;
        }

        /// <summary>Stores a round's candles: each symbol's rows from its first new open time on are replaced.</summary>
        public static void SaveRoundCandles(IEnumerable<SymbolHistory> candles, string connectionName)
        {
            using var conn = MelriVelage.Open(connectionName);
            using var tx = conn.BeginTransaction();
            var col = new SqliteCollection<SymbolHistory>(conn, TABLE_NAME, tx);
            col.Init();
            foreach (var bySymbol in candles.Where(c => !string.IsNullOrEmpty(c.Symbol)).GroupBy(c => c.Symbol))
            {
                // Everything from the earliest new open time on is deleted, including stored
                // candles the round does not resend. With stored times 100, 200, 300 and new 200
                // and 400, rows 200 and 300 go, and 200 and 400 are inserted.
                col.DeleteWhere("WHERE Symbol = @Symbol AND openTime >= @From",
                    new Microsoft.Data.Sqlite.SqliteParameter("@Symbol", bySymbol.Key),
                    new Microsoft.Data.Sqlite.SqliteParameter("@From", bySymbol.Min(c => c.openTime)));
                // Of two candles with the same open time, only the later one in the list is kept.
                foreach (var candle in bySymbol.GroupBy(c => c.openTime).Select(g => g.Last()))
                    col.Insert(Duplicate(candle), keepId: false);
            }
            // Until this commit nothing is stored; an exception before it disposes the transaction
            // uncommitted, so each round is written all or nothing.
            tx.Commit();
        }

        /// <summary>A copy of every field but the Id.</summary>
        public static SymbolHistory Duplicate(SymbolHistory candle)
        {
            // MemberwiseClone is shallow, which is enough here because every field is a number or
            // an immutable string.
            var copy = (SymbolHistory)candle.MemberwiseClone();
            copy.Id = 0;
            return copy;
        }
    }
}
