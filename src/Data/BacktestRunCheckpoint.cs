/*
 * Keeps the state of a resumable backtest run as a single active row in the BacktestRunCheckpoint
 * table. Save empties the table before writing, so GetActive finds at most the checkpoint most
 * recently saved. Init runs inside GetActive and Clear, and therefore also before every Save.
 */
using MelriVel.Services;

namespace MelriVel.Data
{
	public class BacktestRunCheckpoint
	{
		private const string TABLE_NAME = "BacktestRunCheckpoint";

		public long Id { get; set; }
		public long IsActive { get; set; }
		public string RunId { get; set; } = string.Empty;
		public string ResolvedInterval { get; set; } = string.Empty;
		public string SourceStartUtc { get; set; } = string.Empty;
		public string SourceEndUtc { get; set; } = string.Empty;
		public string WarmupFetchStartUtc { get; set; } = string.Empty;
		public long CursorIndex { get; set; }
		public long Iteration { get; set; }
		public long WarmUpLookback { get; set; }
		public long WindowCandles { get; set; }
		public long IntervalMinutes { get; set; }
		public long RequiredWarmupCandles { get; set; }
		public long TradingStartIndex { get; set; }
		public string SymbolOrderCsv { get; set; } = string.Empty;
		public string BenchmarkCandidatesCsv { get; set; } = string.Empty;
		public string BenchmarkSymbolsCsv { get; set; } = string.Empty;
		public string BenchmarkMode { get; set; } = string.Empty;
		public string GridRangesCsv { get; set; } = string.Empty;
		public long FeeBps { get; set; }
		public long SlippageBps { get; set; }
		public string SessionStartedAtUtc { get; set; } = string.Empty;
		public long BenchmarkCapped { get; set; }
		public long BenchmarkFinalized { get; set; }
		public string SkippedSymbolsCsv { get; set; } = string.Empty;
		public string HistoryWindowPlanJson { get; set; } = string.Empty;

		public static void Init(string connectionString)
		{
			_ = MelriVelage.EnityStoreCallBackResult<BacktestRunCheckpoint>(
				TABLE_NAME,
				connectionString,
				MelriVelage.GetDefaultPolicy(),
				col =>
				{
					col.Init();
					// Each call names a column, its SQL type and its default, so older tables gain
					// the newer fields: RunId, skipped symbols, warmup start, warmup count,
					// trading start index and the history window plan.
					MelriVelage.EnsureColumnExists(TABLE_NAME, "RunId", "TEXT", "''", connectionString);
					MelriVelage.EnsureColumnExists(TABLE_NAME, "SkippedSymbolsCsv", "TEXT", "''", connectionString);
					MelriVelage.EnsureColumnExists(TABLE_NAME, "WarmupFetchStartUtc", "TEXT", "''", connectionString);
					MelriVelage.EnsureColumnExists(TABLE_NAME, "RequiredWarmupCandles", "INTEGER", "0", connectionString);
					MelriVelage.EnsureColumnExists(TABLE_NAME, "TradingStartIndex", "INTEGER", "0", connectionString);
					MelriVelage.EnsureColumnExists(TABLE_NAME, "HistoryWindowPlanJson", "TEXT", "''", connectionString);
					return new BacktestRunCheckpoint();
				});
		}

		public static BacktestRunCheckpoint? GetActive(string connectionString)
		{
			Init(connectionString);
			// Takes the highest-Id row flagged active. Null from the store and an empty list are
			// both reported as no checkpoint.
			List<BacktestRunCheckpoint> rows = MelriVelage.EnityStoreCallBackListResult<BacktestRunCheckpoint>(
				TABLE_NAME,
				connectionString,
				MelriVelage.GetDefaultPolicy(),
				col => col.Query("WHERE IsActive = 1 ORDER BY Id DESC LIMIT 1"));

			if (rows == null || rows.Count <= 0)
			{
				return null;
			}

			return rows[0];
		}

		public static bool Save(BacktestRunCheckpoint checkpoint, string connectionString)
		{
			// Every existing row is deleted before the insert. The caller's object is changed in
			// place: Id becomes 0 and IsActive 1 before it goes to EnitySave.
			Clear(connectionString);
			checkpoint.Id = 0;
			checkpoint.IsActive = 1;
			return MelriVelage.EnitySave(checkpoint, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy());
		}

		public static void Clear(string connectionString)
		{
			Init(connectionString);
			_ = MelriVelage.EnityStoreCallBackListResult<BacktestRunCheckpoint>(
				TABLE_NAME,
				connectionString,
				MelriVelage.GetDefaultPolicy(),
				col =>
				{
					// The empty list returned here only satisfies the callback's signature and is
					// discarded.
					col.DeleteAll();
					return new List<BacktestRunCheckpoint>();
				});
		}
	}
}
