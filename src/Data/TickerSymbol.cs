/*
 * Keeps the list of symbols the market trades in the TickerSymbol table: ReplaceAll swaps in a
 * whole new list, and GetAll reads it back sorted by symbol.
 */
using MelriVel.Services;

namespace MelriVel.Data
{
    /// <summary>
    /// A symbol the market trades, as its connection lists it (main DB).
    /// </summary>
    public class TickerSymbol
    {
        protected const string TABLE_NAME = "TickerSymbol";

        public long Id { get; set; }
        public string Symbol { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string BaseAsset { get; set; } = string.Empty;
        public string QuoteAsset { get; set; } = string.Empty;
        public int BaseAssetPrecision { get; set; }
        public int QuotePrecision { get; set; }
        public int IcebergAllowed { get; set; }

        public static void Init(string connectionName)
        {
            MelriVelage.EnityStoreCallBackResult<TickerSymbol>(TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                col.Init();
                col.EnsureIndex("CREATE INDEX IF NOT EXISTS idx_TickerSymbol_symbol ON TickerSymbol( Symbol )");
                return new TickerSymbol();
            });
        }

        /// <summary>Replaces the stored list with <paramref name="symbols"/> in one transaction.</summary>
        public static bool ReplaceAll(List<TickerSymbol> symbols, string connectionName)
        {
            // Init runs first so the table exists before the transaction deletes from it.
            Init(connectionName);
            MelriVelage.RunInTransaction(connectionName, tx =>
            {
                // An empty where clause deletes every row, so an empty list leaves the table
                // empty.
                tx.Delete(TABLE_NAME, "", new Dictionary<string, object>());
                foreach (var symbol in symbols)
                {
                    // Resetting Id also changes the caller's objects, and no old id is carried
                    // into the new rows.
                    symbol.Id = 0;
                    // throwOnError makes a failed insert throw instead of being skipped.
                    tx.TryInsert(symbol, TABLE_NAME, out _, throwOnError: true);
                }
            });
            // True is returned whenever no exception escapes.
            return true;
        }

        public static List<TickerSymbol> GetAll(string connectionName)
        {
            return MelriVelage.EnityStoreCallBackListResult<TickerSymbol>(TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), (col) =>
                col.Query("ORDER BY Symbol"));
        }
    }
}
