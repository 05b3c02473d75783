/*
 * Stores fetched kline candles in a local SQLite table and serves them back, so ranges already on
 * disk need no network call. The public methods call Init before touching the table, and each
 * opens its own connection for one operation. UpsertBulk turns SymbolHistory items into rows
 * through FromSymbolHistory and BindRow. FindRange turns rows back into SymbolHistory through
 * ToSymbolHistory and the null-tolerant Read helpers. ListDatasets summarises what is stored per
 * market, symbol and interval. ApplyRetention and PurgeAll remove rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using MelriVel.Services;
using Microsoft.Data.Sqlite;

namespace MelriVel.Data
{
    /// <summary>
    /// Structured local SQLite cache for historical klines. Rows mirror SymbolHistory
    /// keyed by Market + Symbol + IntervalMinutes + OpenTime,
    /// so repeat requests for ranges already fetched can read from disk instead of the network.
    ///
    /// Retention: entries are kept for a rolling window of RETENTION_DAYS and capped at MAX_ROWS.
    /// Expired rows are purged on demand through ApplyRetention.
    /// </summary>
    public class HistoricalCandleCache
    {
        /// <summary>
        /// The SQL in the methods below names the table literally, so this constant reaches only
        /// the Init call, and renaming the table needs both changed.
        /// </summary>
        private const string TABLE_NAME = "HistoricalCandleCache";

        /// <summary>
        /// Rolling retention window. Candles older than this are considered stale and are
        /// removed by ApplyRetention.
        /// </summary>
        public const int RETENTION_DAYS = 400;
        /// <summary>
        /// Row cap enforced by ApplyRetention after the age-based delete. With 1,500,010 rows left,
        /// the 10 with the lowest OpenTime, then the lowest Id, are deleted.
        /// </summary>
        public const int MAX_ROWS = 1500000;

        /// <summary>
        /// Row identity. UpsertBulk never writes it and it is not copied into SymbolHistory, but
        /// ApplyRetention uses it as the tie-breaker when trimming rows that share an OpenTime.
        /// </summary>
        public long Id { get; set; }
        public int IntervalMinutes { get; set; }
        /// <summary>
        /// Compared against Unix milliseconds in ApplyRetention. Together with Market, Symbol and
        /// IntervalMinutes it forms the unique key that INSERT OR REPLACE matches on.
        /// </summary>
        public long OpenTime { get; set; }
        public long CloseTime { get; set; }
        public decimal PriceChange { get; set; }
        public decimal PriceChangePercent { get; set; }
        public decimal WeightedAvgPrice { get; set; }
        public decimal PrevClosePrice { get; set; }
        public decimal LastPrice { get; set; }
        public decimal OpenPrice { get; set; }
        public decimal HighPrice { get; set; }
        public decimal LowPrice { get; set; }
        public decimal Volume { get; set; }
        public decimal QuoteVolume { get; set; }
        public long FirstId { get; set; }
        public long LastId { get; set; }
        public long Count { get; set; }
        /// <summary>
        /// Unix milliseconds of the UpsertBulk call that last wrote the row. Every row in one batch
        /// gets the same value, and ListDatasets orders groups by its maximum.
        /// </summary>
        public long FetchedAt { get; set; }
        public string Market { get; set; } = string.Empty;
        public string Symbol { get; set; } = string.Empty;

        /// <summary>
        /// Runs the store callback that initialises the table, ensures a FetchedAt INTEGER column
        /// with default 0, and creates three indexes. The unique key index lets UpsertBulk's INSERT
        /// OR REPLACE overwrite a candle instead of duplicating it. The range index matches
        /// FindRange's filter, and the OpenTime index matches the retention delete and trim order.
        /// IF NOT EXISTS keeps repeat calls from failing, which matters because the methods here
        /// call Init on each use.
        /// </summary>
        public static void Init( string connectionString )
        {
            MelriVelage.EnityStoreCallBackResult<HistoricalCandleCache>( TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), ( col ) =>
            {
                col.Init();
                MelriVelage.EnsureColumnExists( TABLE_NAME, "FetchedAt", "INTEGER", "0", connectionString );
                col.EnsureIndex( "CREATE UNIQUE INDEX IF NOT EXISTS idx_HistoricalCandleCache_key ON HistoricalCandleCache( Market, Symbol, IntervalMinutes, OpenTime )" );
                col.EnsureIndex( "CREATE INDEX IF NOT EXISTS idx_HistoricalCandleCache_range ON HistoricalCandleCache( Market, Symbol, IntervalMinutes, OpenTime, CloseTime )" );
                col.EnsureIndex( "CREATE INDEX IF NOT EXISTS idx_HistoricalCandleCache_opentime ON HistoricalCandleCache( OpenTime )" );
                return new HistoricalCandleCache();
            } );
        }

        /// <summary>
        /// Groups cached candles by Market + Symbol + IntervalMinutes and reports, for each
        /// group, the stored open-time range and candle count, most recently fetched first.
        /// </summary>
        public static List<DatasetSummary> ListDatasets( string connectionString, int maxRows = 24 )
        {
            Init( connectionString );

            var result = new List<DatasetSummary>();

            using var connection = new SqliteConnection( connectionString );
            connection.Open();

            using var command = connection.CreateCommand();
            // Aggregates each group: FirstOpenTime is the earliest open, LastCloseTime the latest
            // close and FetchedAt the newest write. Groups whose rows all have FetchedAt 0 sort
            // after any fetched group, and ties fall back to the latest close.
            command.CommandText = @"
				SELECT Market, Symbol, IntervalMinutes,
					MIN(OpenTime)   AS FirstOpenTime,
					MAX(CloseTime)  AS LastCloseTime,
					COUNT(*)        AS CandleCount,
					MAX(FetchedAt)  AS FetchedAt
				FROM HistoricalCandleCache
				GROUP BY Market, Symbol, IntervalMinutes
				ORDER BY MAX(FetchedAt) DESC, MAX(CloseTime) DESC
				LIMIT @MaxRows";
            // A zero or negative limit falls back to 24. SQLite would otherwise return nothing for
            // LIMIT 0 and no limit at all for a negative value.
            command.Parameters.AddWithValue( "@MaxRows", maxRows <= 0 ? 24 : maxRows );

            using var reader = command.ExecuteReader();

            while ( reader.Read() )
            {
                // IntervalMinutes is read as a 64-bit value and narrowed to int. NULL aggregates
                // become 0 or an empty string through the Read helpers.
                result.Add( new DatasetSummary
                {
                    Market          = ReadString( reader, "Market" ),
                    Symbol          = ReadString( reader, "Symbol" ),
                    IntervalMinutes = (int)ReadInt64( reader, "IntervalMinutes" ),
                    FirstOpenTime   = ReadInt64( reader, "FirstOpenTime" ),
                    LastCloseTime   = ReadInt64( reader, "LastCloseTime" ),
                    CandleCount     = ReadInt64( reader, "CandleCount" ),
                    FetchedAt       = ReadInt64( reader, "FetchedAt" )
                } );
            }

            return result;
        }

        /// <summary>
        /// Returns cached candles for the given market + symbol + interval whose open time falls
        /// within [startOpenTimeInclusive, endOpenTimeExclusive), ordered ascending.
        /// </summary>
        public static List<SymbolHistory> FindRange( string market,
                                                     string symbol,
                                                     int intervalMinutes,
                                                     long startOpenTimeInclusive,
                                                     long endOpenTimeExclusive,
                                                     string connectionString )
        {
            Init( connectionString );

            var result = new List<SymbolHistory>();

            using var connection = new SqliteConnection( connectionString );
            connection.Open();

            using var command = connection.CreateCommand();
            // Half-open range on OpenTime: start 1000 and end 2000 return a candle opening at 1000
            // but not one opening at 2000, so adjacent requests never overlap. A start at or after
            // the end yields an empty list. SELECT * is needed because ToSymbolHistory looks each
            // column up by name.
            command.CommandText = @"
				SELECT *
				FROM HistoricalCandleCache
				WHERE Market = @Market
					AND Symbol = @Symbol
					AND IntervalMinutes = @IntervalMinutes
					AND OpenTime >= @StartOpenTime
					AND OpenTime < @EndOpenTime
				ORDER BY OpenTime ASC";
            command.Parameters.AddWithValue( "@Market", market );
            command.Parameters.AddWithValue( "@Symbol", symbol );
            command.Parameters.AddWithValue( "@IntervalMinutes", intervalMinutes );
            command.Parameters.AddWithValue( "@StartOpenTime", startOpenTimeInclusive );
            command.Parameters.AddWithValue( "@EndOpenTime", endOpenTimeExclusive );

            using var reader = command.ExecuteReader();

            while ( reader.Read() )
            {
                result.Add( ToSymbolHistory( reader ) );
            }

            return result;
        }

        /// <summary>
        /// Bulk-upserts candles for a single market + interval inside a single transaction.
        /// Existing rows for the same market + symbol + interval + open time are replaced.
        /// </summary>
        public static void UpsertBulk( string market,
                                       int intervalMinutes,
                                       IEnumerable<SymbolHistory> candles,
                                       string connectionString )
        {
            // One timestamp for the whole batch, taken before filtering, so all rows written by
            // this call share the same FetchedAt.
            long fetchedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Drops null items, items without a Symbol and items with openTime <= 0, then keeps
            // one candle per Symbol + openTime, where the last one in input order wins. For
            // example, two entries for the same symbol at open time 60000 store only the later
            // one. Market and interval come from the arguments, not from the candles.
            var rows = (candles ?? Enumerable.Empty<SymbolHistory>())
                .Where( c => c != null && !string.IsNullOrEmpty( c.Symbol ) && c.openTime > 0 )
                .GroupBy( c => new { c.Symbol, c.openTime } )
                .Select( g => FromSymbolHistory( market, intervalMinutes, g.Last(), fetchedAt ) )
                .ToList();

            // With nothing valid to write, the call returns before Init runs or a connection
            // opens.
            if ( rows.Count == 0 )
            {
                return;
            }

            Init( connectionString );

            using var connection = new SqliteConnection( connectionString );
            connection.Open();

            // One transaction for the batch makes the rows visible together. An exception on any
            // row rolls back every earlier row of this call and is then rethrown.
            using var transaction = connection.BeginTransaction();

            try
            {
                foreach ( var row in rows )
                {
                    // Each row gets a fresh command because BindRow adds parameters with
                    // AddWithValue, and a reused command would pile up duplicate parameter names.
                    using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    // INSERT OR REPLACE relies on the unique key index from Init. A row with the
                    // same Market, Symbol, IntervalMinutes and OpenTime is replaced by the new
                    // values, including the new FetchedAt.
                    command.CommandText = @"
						INSERT OR REPLACE INTO HistoricalCandleCache
						(
							Market, Symbol, IntervalMinutes, OpenTime, CloseTime,
							PriceChange, PriceChangePercent, WeightedAvgPrice, PrevClosePrice,
							LastPrice, OpenPrice, HighPrice, LowPrice, Volume, QuoteVolume,
							FirstId, LastId, Count, FetchedAt
						)
						VALUES
						(
							@Market, @Symbol, @IntervalMinutes, @OpenTime, @CloseTime,
							@PriceChange, @PriceChangePercent, @WeightedAvgPrice, @PrevClosePrice,
							@LastPrice, @OpenPrice, @HighPrice, @LowPrice, @Volume, @QuoteVolume,
							@FirstId, @LastId, @Count, @FetchedAt
						)";

                    BindRow( command, row );
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Removes rows older than the rolling retention window and additionally removes the
        /// oldest rows beyond a maximum row count.
        /// </summary>
        public static void ApplyRetention( string connectionString )
        {
            Init( connectionString );

            // The cutoff is in Unix milliseconds, 400 days before now. Age is judged by the
            // candle's OpenTime, not by when it was fetched, so an old candle that was just
            // fetched is deleted on the next run.
            long retentionCutoff = new DateTimeOffset( DateTime.UtcNow.AddDays( -RETENTION_DAYS ) )
                .ToUnixTimeMilliseconds();

            using var connection = new SqliteConnection( connectionString );
            connection.Open();

            // Both deletes and the count share one transaction, so a failure rolls the table back
            // to its state before the call and rethrows.
            using var transaction = connection.BeginTransaction();

            try
            {
                using ( var command = connection.CreateCommand() )
                {
                    command.Transaction = transaction;
                    command.CommandText = "DELETE FROM HistoricalCandleCache WHERE OpenTime < @Cutoff";
                    command.Parameters.AddWithValue( "@Cutoff", retentionCutoff );
                    command.ExecuteNonQuery();
                }

                // The count runs inside the same transaction, so it already excludes rows removed
                // by the age delete above. A null or DBNull result counts as zero.
                long rowCount = 0;

                using ( var countCommand = connection.CreateCommand() )
                {
                    countCommand.Transaction = transaction;
                    countCommand.CommandText = "SELECT COUNT(*) FROM HistoricalCandleCache";
                    object scalar = countCommand.ExecuteScalar();

                    rowCount = scalar == null || scalar == DBNull.Value
                        ? 0
                        : Convert.ToInt64( scalar );
                }

                // Only a positive excess trims. At or below MAX_ROWS nothing further is deleted.
                long excess = rowCount - MAX_ROWS;

                if ( excess > 0 )
                {
                    using var trimCommand = connection.CreateCommand();
                    trimCommand.Transaction = transaction;
                    // Deletes exactly the excess number of oldest rows by OpenTime. Id orders rows
                    // with equal OpenTime, so the choice is deterministic and the cap is met
                    // exactly.
                    trimCommand.CommandText = @"
						DELETE FROM HistoricalCandleCache
						WHERE Id IN (
							SELECT Id FROM HistoricalCandleCache
							ORDER BY OpenTime ASC, Id ASC
							LIMIT @Excess
						)";
                    trimCommand.Parameters.AddWithValue( "@Excess", excess );
                    trimCommand.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Deletes every row in one statement, with no explicit transaction. Init runs first so the
        /// table exists even on a fresh database.
        /// </summary>
        public static void PurgeAll( string connectionString )
        {
            Init( connectionString );

            using var connection = new SqliteConnection( connectionString );
            connection.Open();

            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM HistoricalCandleCache";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Copies one candle into a row. Id stays 0 because BindRow never binds it, and market,
        /// interval and fetchedAt come from the caller rather than from the candle.
        /// </summary>
        private static HistoricalCandleCache FromSymbolHistory( string market,
                                                                int intervalMinutes,
                                                                SymbolHistory src,
                                                                long fetchedAt )
        {
            return new HistoricalCandleCache
            {
                FetchedAt = fetchedAt,
                Market = market,
                Symbol = src.Symbol,
                IntervalMinutes = intervalMinutes,
                OpenTime = src.openTime,
                CloseTime = src.closeTime,
                PriceChange = src.priceChange,
                PriceChangePercent = src.priceChangePercent,
                WeightedAvgPrice = src.weightedAvgPrice,
                PrevClosePrice = src.prevClosePrice,
                LastPrice = src.lastPrice,
                OpenPrice = src.openPrice,
                HighPrice = src.highPrice,
                LowPrice = src.lowPrice,
                Volume = src.volume,
                QuoteVolume = src.quoteVolume,
                FirstId = src.firstId,
                LastId = src.lastId,
                Count = src.count
            };
        }

        /// <summary>
        /// Reverse of FromSymbolHistory for a reader positioned on a row. Market, IntervalMinutes,
        /// Id and FetchedAt are not carried into SymbolHistory. Each column is looked up by name,
        /// so the query must return all of them or GetOrdinal throws.
        /// </summary>
        private static SymbolHistory ToSymbolHistory( SqliteDataReader reader )
        {
            return new SymbolHistory
            {
                Symbol = ReadString( reader, "Symbol" ),
                openTime = ReadInt64( reader, "OpenTime" ),
                closeTime = ReadInt64( reader, "CloseTime" ),
                priceChange = ReadDecimal( reader, "PriceChange" ),
                priceChangePercent = ReadDecimal( reader, "PriceChangePercent" ),
                weightedAvgPrice = ReadDecimal( reader, "WeightedAvgPrice" ),
                prevClosePrice = ReadDecimal( reader, "PrevClosePrice" ),
                lastPrice = ReadDecimal( reader, "LastPrice" ),
                openPrice = ReadDecimal( reader, "OpenPrice" ),
                highPrice = ReadDecimal( reader, "HighPrice" ),
                lowPrice = ReadDecimal( reader, "LowPrice" ),
                volume = ReadDecimal( reader, "Volume" ),
                quoteVolume = ReadDecimal( reader, "QuoteVolume" ),
                firstId = ReadInt64( reader, "FirstId" ),
                lastId = ReadInt64( reader, "LastId" ),
                count = ReadInt64( reader, "Count" )
            };
        }

        /// <summary>
        /// Parameter names here must match the INSERT text in UpsertBulk exactly. Id has no
        /// parameter, so it is never written from the row object.
        /// </summary>
        private static void BindRow( SqliteCommand command, HistoricalCandleCache row )
        {
            command.Parameters.AddWithValue( "@Market", row.Market );
            command.Parameters.AddWithValue( "@Symbol", row.Symbol );
            command.Parameters.AddWithValue( "@IntervalMinutes", row.IntervalMinutes );
            command.Parameters.AddWithValue( "@OpenTime", row.OpenTime );
            command.Parameters.AddWithValue( "@CloseTime", row.CloseTime );
            command.Parameters.AddWithValue( "@PriceChange", row.PriceChange );
            command.Parameters.AddWithValue( "@PriceChangePercent", row.PriceChangePercent );
            command.Parameters.AddWithValue( "@WeightedAvgPrice", row.WeightedAvgPrice );
            command.Parameters.AddWithValue( "@PrevClosePrice", row.PrevClosePrice );
            command.Parameters.AddWithValue( "@LastPrice", row.LastPrice );
            command.Parameters.AddWithValue( "@OpenPrice", row.OpenPrice );
            command.Parameters.AddWithValue( "@HighPrice", row.HighPrice );
            command.Parameters.AddWithValue( "@LowPrice", row.LowPrice );
            command.Parameters.AddWithValue( "@Volume", row.Volume );
            command.Parameters.AddWithValue( "@QuoteVolume", row.QuoteVolume );
            command.Parameters.AddWithValue( "@FirstId", row.FirstId );
            command.Parameters.AddWithValue( "@LastId", row.LastId );
            command.Parameters.AddWithValue( "@Count", row.Count );
            command.Parameters.AddWithValue( "@FetchedAt", row.FetchedAt );
        }

        /// <summary>
        /// NULL reads as an empty string, so callers never see null for Market or Symbol.
        /// </summary>
        private static string ReadString( SqliteDataReader reader, string name )
        {
            int ordinal = reader.GetOrdinal( name );
            return reader.IsDBNull( ordinal ) ? string.Empty : reader.GetString( ordinal );
        }

        /// <summary>
        /// NULL reads as 0. Any other value passes through Convert.ToInt64, so numeric values
        /// returned by GetValue in another CLR type still convert.
        /// </summary>
        private static long ReadInt64( SqliteDataReader reader, string name )
        {
            int ordinal = reader.GetOrdinal( name );
            return reader.IsDBNull( ordinal ) ? 0 : Convert.ToInt64( reader.GetValue( ordinal ) );
        }

        /// <summary>
        /// NULL reads as 0m. Any other stored value is converted with Convert.ToDecimal.
        /// </summary>
        private static decimal ReadDecimal( SqliteDataReader reader, string name )
        {
            int ordinal = reader.GetOrdinal( name );
            return reader.IsDBNull( ordinal ) ? 0m : Convert.ToDecimal( reader.GetValue( ordinal ) );
        }

        /// <summary>
        /// One row per distinct Market + Symbol + IntervalMinutes group present in the table,
        /// describing the stored open-time range and how many candles are cached for it.
        /// </summary>
        public class DatasetSummary
        {
            public string Market { get; set; } = string.Empty;
            public string Symbol { get; set; } = string.Empty;
            public int IntervalMinutes { get; set; }
            /// <summary>
            /// Earliest OpenTime and latest CloseTime in the group, in the stored units. The span
            /// can contain gaps; only CandleCount tells how many candles are actually cached.
            /// </summary>
            public long FirstOpenTime { get; set; }
            public long LastCloseTime { get; set; }
            public long CandleCount { get; set; }
            public long FetchedAt { get; set; }
        }
    }
}
