/*
 * Persists the list of watched symbols. Each symbol can be tied to a Market so that separate
 * pockets keep their own lists, while rows with an empty or null Market are shared by all of them.
 * Every storage operation runs through a MelriVelage helper with the default policy on the
 * WatchedSymbol table. The market-scoped read and clear use the same filter, which matches the
 * given market plus all shared rows. As a result, clearing one market also removes the symbols it
 * shares with every other market.
 */
using MelriVel.Services;
using Microsoft.Data.Sqlite;

namespace MelriVel.Data
{
    public class WatchedSymbol
    {
        protected const string TABLE_NAME = "WatchedSymbol";

        public long Id { get; set; }

        /// <summary>
        /// Symbol is required: Save and Remove throw when it is null or empty.
        /// </summary>
        public string Symbol { get; set; }

        public string Factor { get; set; }

        public enum eAction
        {
          Idle = 0,
          Hodl = 3,
        }

        /// <summary>
        /// Creates the table through col.Init and adds a composite (Id, Symbol) index. The
        /// placeholder returned from the callback is ignored.
        /// </summary>
        public static void Init(string connectionName)
        {
            MelriVelage.EnityStoreCallBackResult<WatchedSymbol>(
                TABLE_NAME,
                connectionName,
                MelriVelage.GetDefaultPolicy(),
                (col) => {
                    col.Init();
                    col.EnsureIndex("CREATE INDEX IF NOT EXISTS idx_WatchedSymbol_symbol ON WatchedSymbol( Id, Symbol )");
                    return new WatchedSymbol() { Id = 0};
                }
            );
        }

        /// <summary>
        /// Market grouping for pockets separation. Empty string means the symbol is shared
        /// across all pockets.
        /// </summary>
        public string Market { get; set; } = string.Empty;

        public static bool Save(WatchedSymbol sym, string connectionName)
        {
            if (string.IsNullOrEmpty(sym.Symbol))
            {
                throw new Exception("Invalid Symbol");
            }
            return MelriVelage.EnitySave<WatchedSymbol>(sym, TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy());
        }

        public static bool SaveAll(List<WatchedSymbol> syms, string connectionName)
        {
            return MelriVelage.EnitySaveAll<WatchedSymbol>(syms, TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy());
        }

        public static bool Remove(WatchedSymbol sym, string connectionName)
        {
            if (string.IsNullOrEmpty(sym.Symbol))
            {
                throw new Exception("Invalid Symbol");
            }

            // The callback returns null when at least one row was deleted and returns sym when
            // none matched. Remove therefore returns true only when the result is null.
            var results = MelriVelage.EnityStoreCallBackResult<WatchedSymbol>(
                TABLE_NAME,
                connectionName,
                MelriVelage.GetDefaultPolicy(),
                (col) =>
                {
                    var param = new SqliteParameter("@symbol", sym.Symbol);
                    // A null Market is sent as an empty string, so it takes the shared-row branch
                    // of the filter below.
                    var marketParam = new SqliteParameter("@market", sym.Market ?? "");
                    // Only rows with this symbol in the same Market as sym are deleted; an empty
                    // Market also matches rows whose Market is null.
                    var exe = col.DeleteWhere("WHERE Symbol = @symbol AND (Market = @market OR (@market = '' AND Market IS NULL))", new SqliteParameter[] { param, marketParam });
                    if (exe > 0)
                    {
                        return null; 
                    }
                    else
                    {
                        return sym;
                    }
                });
            return results == null;
        }

        /// <summary>
        /// Returns every row regardless of Market, whether shared or not.
        /// </summary>
        public static List<WatchedSymbol> GetAll(string connectionName)
        {
            return MelriVelage.EnityStoreCallBackListResult<WatchedSymbol>
           (TABLE_NAME,
               connectionName,
               MelriVelage.GetDefaultPolicy(),
               (col) => {
                   var search = new List<WatchedSymbol>();
                   search.AddRange(col.FindAll());
                   return search;
               });
        }

        /// <summary>
        /// Watched symbols scoped to a given pocket/market. Rows with an empty Market match every pocket.
        /// </summary>
        public static List<WatchedSymbol> GetAllForMarket(string market, string connectionName)
        {
            // A null market is treated as empty, which returns only the shared rows (Market '' or
            // NULL). For example, market 'stocks' returns the 'stocks' rows plus all shared rows,
            // but no rows of any other market.
            return MelriVelage.EnityStoreCallBackListResult<WatchedSymbol>
           (TABLE_NAME,
               connectionName,
               MelriVelage.GetDefaultPolicy(),
               (col) =>
               {
                   return col.Query(
                       "WHERE Market = @market OR Market = '' OR Market IS NULL",
                       new Dictionary<string, object> { { "market", market ?? "" } },
                       (SqliteDataReader rdr) => col.FromDataReader(rdr));
               });
        }

        /// <summary>
        /// Deletes every row for all markets.
        /// </summary>
        public static void RemoveAll(string connectionName)
        {
            MelriVelage.EnityStoreCallBackResult<WatchedSymbol>(
                TABLE_NAME,
                connectionName,
                MelriVelage.GetDefaultPolicy(),
                (col) => {
                    col.DeleteAll();
                    return null;
                });
        }

        /// <summary>
        /// Clears the watched symbols for a given pocket/market, including rows with an empty Market.
        /// </summary>
        public static void RemoveAllForMarket(string market, string connectionName)
        {
            // A null market becomes an empty string, in which case only the shared rows are
            // deleted.
            MelriVelage.EnityStoreCallBackResult<WatchedSymbol>(
                TABLE_NAME,
                connectionName,
                MelriVelage.GetDefaultPolicy(),
                (col) => {
                    col.DeleteWhere("WHERE Market = @market OR Market = '' OR Market IS NULL",
                        new SqliteParameter[] { new SqliteParameter("@market", market ?? "") });
                    return null;
                });
        }
    }
}
