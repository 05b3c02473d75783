/*
 * Stores historical candles for a backtest run in SQLite and answers the time-window queries a
 * backtest needs. Rows arrive as SymbolHistory objects through InsertBulk and come back as
 * SymbolHistory through ToSymbolHistory, matched column by column through Bind. The class itself
 * is only the schema type that the MelriVelage store uses when Init sets up the table and indexes.
 * Every method except InsertBulk's empty-input return, and FindWindow, which delegates to
 * FindSymbolWindow, calls Init before opening its own connection, so callers need no separate
 * setup step.
 */
using Microsoft.Data.Sqlite;

using MelriVel.Services;

namespace MelriVel.Data
{
	public class BacktestRunCandle
	{
		/// <summary>
		/// Only GetTimeline builds SQL from this constant; the other queries spell the table name
		/// out, so renaming means editing every SQL string.
		/// </summary>
		private const string TABLE_NAME = "BacktestRunCandle";

		/// <summary>
		/// Id is never bound on insert nor read back into SymbolHistory; it exists only as the
		/// schema key.
		/// </summary>
		public long Id { get; set; }
		public string Symbol { get; set; } = string.Empty;
		/// <summary>
		/// The lower-case property names are the SQL column names that Bind and ToSymbolHistory
		/// use, so renaming one requires matching changes in both.
		/// </summary>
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

		public static void Init(string connectionString)
		{
			_ = MelriVelage.EnityStoreCallBackResult<BacktestRunCandle>(
				TABLE_NAME,
				connectionString,
				MelriVelage.GetDefaultPolicy(),
				col =>
				{
					col.Init();
					// This unique (Symbol, openTime) index is what makes INSERT OR REPLACE in
					// InsertBulk overwrite an existing candle instead of adding a second one.
					col.EnsureIndex(
						"CREATE UNIQUE INDEX IF NOT EXISTS idx_BacktestRunCandle_symbol_open ON BacktestRunCandle( Symbol, openTime )");
					// Supports the openTime ordering and range filters used by GetTimeline and the
					// window queries.
					col.EnsureIndex("CREATE INDEX IF NOT EXISTS idx_BacktestRunCandle_open ON BacktestRunCandle( openTime )");
					return new BacktestRunCandle();
				});
		}

		public static void Clear(string connectionString)
		{
			Init(connectionString);
			using SqliteConnection conn = new(connectionString);
			conn.Open();
			using SqliteCommand command = conn.CreateCommand();
			command.CommandText = "DELETE FROM BacktestRunCandle";
			_ = command.ExecuteNonQuery();
		}

		public static bool InsertBulk(IEnumerable<SymbolHistory> candles, string connectionString)
		{
			// A null sequence counts as empty. Rows with no symbol or a non-positive openTime are
			// dropped. Duplicates within the batch collapse to the last one, using a
			// case-sensitive key: BTC@1000, BTC@1000 (later), ETH@1000 gives two rows, the later
			// BTC and ETH.
			var rows = (candles ?? Enumerable.Empty<SymbolHistory>())
				.Where(c => c != null && !string.IsNullOrEmpty(c.Symbol) && c.openTime > 0)
				.GroupBy(c => (Symbol: c.Symbol, c.openTime))
				.Select(g => SymbolHistory.Duplicate(g.Last()))
				.ToList();

			// Nothing valid to write: returns false without touching the database.
			if (rows.Count == 0)
			{
				return false;
			}

			Init(connectionString);
			using SqliteConnection conn = new(connectionString);
			conn.Open();
			using SqliteTransaction tx = conn.BeginTransaction();
			try
			{
				foreach (SymbolHistory candle in rows)
				{
					using SqliteCommand command = conn.CreateCommand();
					command.Transaction = tx;
					command.CommandText = @"
						INSERT OR REPLACE INTO BacktestRunCandle
						(
							Symbol, priceChange, priceChangePercent, weightedAvgPrice, prevClosePrice,
							lastPrice, openPrice, highPrice, lowPrice, volume, quoteVolume,
							openTime, closeTime, firstId, lastId, count
						)
						VALUES
						(
							@Symbol, @priceChange, @priceChangePercent, @weightedAvgPrice, @prevClosePrice,
							@lastPrice, @openPrice, @highPrice, @lowPrice, @volume, @quoteVolume,
							@openTime, @closeTime, @firstId, @lastId, @count
						)";
					Bind(command, candle);
					_ = command.ExecuteNonQuery();
				}

				tx.Commit();
				return true;
			}
			catch
			{
				tx.Rollback();
				throw;
			}
		}

		public static List<string> GetSymbols(string connectionString)
		{
			Init(connectionString);
			List<string> symbols = [];
			using SqliteConnection conn = new(connectionString);
			conn.Open();
			using SqliteCommand command = conn.CreateCommand();
			// Orders symbols by their earliest candle, then by name, so the symbol with the oldest
			// history comes first.
			command.CommandText = @"
				SELECT Symbol
				FROM BacktestRunCandle
				GROUP BY Symbol
				ORDER BY MIN(openTime), Symbol";
			using SqliteDataReader reader = command.ExecuteReader();
			while (reader.Read())
			{
				symbols.Add(reader.IsDBNull(0) ? string.Empty : reader.GetString(0));
			}

			// NULL symbols were read as empty strings and are removed here together with
			// whitespace-only ones.
			return symbols.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
		}

		public static long[] GetTimeline(string connectionString, IReadOnlyCollection<string>? symbols = null)
		{
			Init(connectionString);
			// An empty collection means "no symbols" and returns an empty timeline, while null
			// means "all symbols".
			if (symbols is { Count: 0 })
			{
				return Array.Empty<long>();
			}

			List<long> times = [];
			using SqliteConnection conn = new(connectionString);
			conn.Open();
			using SqliteCommand command = conn.CreateCommand();
			if (symbols is null)
			{
				command.CommandText = "SELECT DISTINCT openTime FROM BacktestRunCandle ORDER BY openTime";
			}
			else
			{
				// Blank names are dropped, and names differing only by case are reduced to the
				// first one seen: ["BTC", "btc", " "] leaves just "BTC".
				List<string> scopedSymbols = symbols
					.Where(symbol => !string.IsNullOrWhiteSpace(symbol))
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.ToList();
				if (scopedSymbols.Count == 0)
				{
					return Array.Empty<long>();
				}

				// One numbered parameter per symbol (@Symbol0, @Symbol1, …) keeps the values bound
				// rather than spliced into the SQL text.
				List<string> parameterNames = new(scopedSymbols.Count);
				for (int index = 0; index < scopedSymbols.Count; index++)
				{
					string parameterName = $"@Symbol{index}";
					parameterNames.Add(parameterName);
					_ = command.Parameters.AddWithValue(parameterName, scopedSymbols[index]);
				}

				command.CommandText = $"SELECT DISTINCT openTime FROM {TABLE_NAME} " +
					$"WHERE Symbol IN ({string.Join(", ", parameterNames)}) ORDER BY openTime";
			}

			using SqliteDataReader reader = command.ExecuteReader();
			while (reader.Read())
			{
				// Convert.ToInt64 accepts whatever integer type the reader returns for the column.
				times.Add(Convert.ToInt64(reader.GetValue(0)));
			}

			return times.ToArray();
		}

		public static List<SymbolHistory> FindSymbolWindow(string symbol, long cutoffOpenTime, int windowSize, string connectionString)
		{
			Init(connectionString);
			List<SymbolHistory> rows = [];
			using SqliteConnection conn = new(connectionString);
			conn.Open();
			using SqliteCommand command = conn.CreateCommand();
			// The inner query takes the newest windowSize candles at or before the cutoff and the
			// outer one re-sorts them oldest first. With open times 1..10, cutoff 8 and window 3,
			// the result is 6, 7, 8. Shorter history returns fewer rows.
			command.CommandText = @"
				SELECT *
				FROM (
					SELECT *
					FROM BacktestRunCandle
					WHERE Symbol = @Symbol AND openTime <= @CutoffOpenTime
					ORDER BY openTime DESC
					LIMIT @WindowSize
				)
				ORDER BY openTime ASC";
			_ = command.Parameters.AddWithValue("@Symbol", symbol);
			_ = command.Parameters.AddWithValue("@CutoffOpenTime", cutoffOpenTime);
			_ = command.Parameters.AddWithValue("@WindowSize", windowSize);
			using SqliteDataReader reader = command.ExecuteReader();
			while (reader.Read())
			{
				rows.Add(ToSymbolHistory(reader));
			}

			return rows;
		}

		/// <summary>
		/// Concatenates per-symbol windows in the given order, each via its own connection; a
		/// symbol listed twice appears twice.
		/// </summary>
		public static List<SymbolHistory> FindWindow(IReadOnlyList<string> orderedSymbols, long cutoffOpenTime, int windowSize,
			string connectionString)
		{
			List<SymbolHistory> rows = [];
			foreach (string symbol in orderedSymbols)
			{
				rows.AddRange(FindSymbolWindow(symbol, cutoffOpenTime, windowSize, connectionString));
			}

			return rows;
		}

		/// <summary>
		/// Maps each symbol to the lastPrice of its newest candle at or before the cutoff, using
		/// one shared connection and one query per symbol. Symbols with no such candle are absent
		/// from the result rather than mapped to zero.
		/// </summary>
		public static Dictionary<string, decimal> FindCurrentPrices(IReadOnlyList<string> orderedSymbols, long cutoffOpenTime,
			string connectionString)
		{
			Init(connectionString);
			Dictionary<string, decimal> prices = new();
			using SqliteConnection conn = new(connectionString);
			conn.Open();
			foreach (string symbol in orderedSymbols)
			{
				using SqliteCommand command = conn.CreateCommand();
				command.CommandText = @"
					SELECT lastPrice
					FROM BacktestRunCandle
					WHERE Symbol = @Symbol AND openTime <= @CutoffOpenTime
					ORDER BY openTime DESC
					LIMIT 1";
				_ = command.Parameters.AddWithValue("@Symbol", symbol);
				_ = command.Parameters.AddWithValue("@CutoffOpenTime", cutoffOpenTime);
				object? value = command.ExecuteScalar();
				if (value != null && value != DBNull.Value)
				{
					prices[symbol] = Convert.ToDecimal(value);
				}
			}

			return prices;
		}

		public static SymbolHistory? FindFirstAtOrAfter(string symbol, long openTime, string connectionString)
		{
			return FindBoundary(symbol, openTime, true, connectionString);
		}

		public static SymbolHistory? FindLatestAtOrBefore(string symbol, long openTime, string connectionString)
		{
			return FindBoundary(symbol, openTime, false, connectionString);
		}

		/// <summary>
		/// With atOrAfter true, returns the earliest candle at or after openTime; otherwise the
		/// latest at or before it. An exact match satisfies either, and null means no candle on
		/// that side.
		/// </summary>
		private static SymbolHistory? FindBoundary(string symbol, long openTime, bool atOrAfter, string connectionString)
		{
			Init(connectionString);
			using SqliteConnection conn = new(connectionString);
			conn.Open();
			using SqliteCommand command = conn.CreateCommand();
			command.CommandText = atOrAfter
				? "SELECT * FROM BacktestRunCandle WHERE Symbol = @Symbol AND openTime >= @OpenTime ORDER BY openTime ASC LIMIT 1"
				: "SELECT * FROM BacktestRunCandle WHERE Symbol = @Symbol AND openTime <= @OpenTime ORDER BY openTime DESC LIMIT 1";
			_ = command.Parameters.AddWithValue("@Symbol", symbol);
			_ = command.Parameters.AddWithValue("@OpenTime", openTime);
			using SqliteDataReader reader = command.ExecuteReader();
			return reader.Read() ? ToSymbolHistory(reader) : null;
		}

		/// <summary>
		/// Parameter names must match the placeholders in InsertBulk's SQL; Id is not bound.
		/// </summary>
		private static void Bind(SqliteCommand command, SymbolHistory candle)
		{
			command.Parameters.AddWithValue("@Symbol", candle.Symbol);
			command.Parameters.AddWithValue("@priceChange", candle.priceChange);
			command.Parameters.AddWithValue("@priceChangePercent", candle.priceChangePercent);
			command.Parameters.AddWithValue("@weightedAvgPrice", candle.weightedAvgPrice);
			command.Parameters.AddWithValue("@prevClosePrice", candle.prevClosePrice);
			command.Parameters.AddWithValue("@lastPrice", candle.lastPrice);
			command.Parameters.AddWithValue("@openPrice", candle.openPrice);
			command.Parameters.AddWithValue("@highPrice", candle.highPrice);
			command.Parameters.AddWithValue("@lowPrice", candle.lowPrice);
			command.Parameters.AddWithValue("@volume", candle.volume);
			command.Parameters.AddWithValue("@quoteVolume", candle.quoteVolume);
			command.Parameters.AddWithValue("@openTime", candle.openTime);
			command.Parameters.AddWithValue("@closeTime", candle.closeTime);
			command.Parameters.AddWithValue("@firstId", candle.firstId);
			command.Parameters.AddWithValue("@lastId", candle.lastId);
			command.Parameters.AddWithValue("@count", candle.count);
		}

		/// <summary>
		/// Columns are looked up by name, so this works with the SELECT * queries whatever their
		/// column order; Id is not read.
		/// </summary>
		private static SymbolHistory ToSymbolHistory(SqliteDataReader reader)
		{
			return new SymbolHistory
			{
				Symbol = ReadString(reader, "Symbol"),
				priceChange = ReadDecimal(reader, "priceChange"),
				priceChangePercent = ReadDecimal(reader, "priceChangePercent"),
				weightedAvgPrice = ReadDecimal(reader, "weightedAvgPrice"),
				prevClosePrice = ReadDecimal(reader, "prevClosePrice"),
				lastPrice = ReadDecimal(reader, "lastPrice"),
				openPrice = ReadDecimal(reader, "openPrice"),
				highPrice = ReadDecimal(reader, "highPrice"),
				lowPrice = ReadDecimal(reader, "lowPrice"),
				volume = ReadDecimal(reader, "volume"),
				quoteVolume = ReadDecimal(reader, "quoteVolume"),
				openTime = ReadInt64(reader, "openTime"),
				closeTime = ReadInt64(reader, "closeTime"),
				firstId = ReadInt64(reader, "firstId"),
				lastId = ReadInt64(reader, "lastId"),
				count = ReadInt64(reader, "count")
			};
		}

		private static string ReadString(SqliteDataReader reader, string name)
		{
			int ordinal = reader.GetOrdinal(name);
			return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
		}

		private static long ReadInt64(SqliteDataReader reader, string name)
		{
			int ordinal = reader.GetOrdinal(name);
			// A NULL column reads as 0. Convert.ToInt64 accepts whatever storage type the column
			// returns.
			return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt64(reader.GetValue(ordinal));
		}

		private static decimal ReadDecimal(SqliteDataReader reader, string name)
		{
			int ordinal = reader.GetOrdinal(name);
			// A NULL column reads as zero rather than failing.
			return reader.IsDBNull(ordinal) ? decimal.Zero : Convert.ToDecimal(reader.GetValue(ordinal));
		}
	}
}
