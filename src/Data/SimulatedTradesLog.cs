/*
 * Stores simulated trade audit rows in a SQLite table, checks them, and builds per-session reports
 * from them. Single records pass ValidateRecord before Save. Batches also pass ValidateActionShape
 * and cross-record rules before InsertBulk or InsertBulkTransactional write anything. Reads either
 * go through the MelriVelage store helpers with a connection string, or run raw SQL on a caller's
 * connection and transaction so rows can be written and read in one unit of work. The report
 * methods load or aggregate one session's Buy and Sell rows and rank signals by PnL, confidence or
 * frequency.
 */
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MelriVel.Services;

namespace MelriVel.Data
{
	public class SimulatedTradesLog
	{
		/// <summary>
		/// The table name is shared by every query here. The transactional insert and read SQL also
		/// spell it out literally, so renaming it means changing those strings too.
		/// </summary>
		protected const string TABLE_NAME = "SimulatedTradesLog";
		private const string NO_SIGNAL_RECORDED = "No signal recorded";

		/// <summary>
		/// Reason must match one of these entries, ignoring case. So "sma golden cross" passes
		/// ValidateRecord, while any other text throws.
		/// </summary>
		public static readonly HashSet<string> VALID_REASONS = new HashSet<string>( StringComparer.OrdinalIgnoreCase )
		{
			"SMA golden cross",
			"SMA death cross",
			"Holding position",
			"No signal",
			"Session end close"
		};

		/// <summary>
		/// These numbers are what the Action column stores and what the SQL filters and CASE
		/// expressions compare against, so renumbering them would misread rows already saved.
		/// </summary>
		public enum eAction
		{
			Buy = 0,
			Sell = 1,
			Hold = 2
		}

		/// <summary>
		/// Filled by GetSessionAuditSummaryTransactional from one aggregate query. Counts for a
		/// session with no rows come back as zero.
		/// </summary>
		public class SessionAuditSummary
		{
			public int TotalCount { get; set; }
			public int BuyCount { get; set; }
			public int SellCount { get; set; }
			public int HoldCount { get; set; }
			public int DistinctSymbolCount { get; set; }
			public int ProfitableSellCount { get; set; }
			public decimal SellPnlTotal { get; set; }
			/// <summary>
			/// This is the lowest symbol in the session by SQLite ordering. It names the session's
			/// symbol only when DistinctSymbolCount is 1.
			/// </summary>
			public string SingleSymbol { get; set; } = string.Empty;
		}

		public sealed class SignalContributionRow
		{
			public string SignalName { get; set; } = string.Empty;
			public decimal PnlAmount { get; set; }
			public decimal ContributionMagnitude { get; set; }
			public decimal SignalConfidence { get; set; }
			/// <summary>
			/// The signal's summed PnL as a percent of all Sell PnL in the session, rounded to two
			/// places. It can be negative, or exceed 100 when other signals lost money: total 100
			/// with this signal at 150 gives 150.00.
			/// </summary>
			public decimal PercentageOfSessionPnl { get; set; }
		}

		public sealed class SignalContributionSummary
		{
			public decimal TotalSessionPnl { get; set; }
			public List<SignalContributionRow> SignalBreakdown { get; set; } = new List<SignalContributionRow>();
		}

		public sealed class SignalHeatmapRow
		{
			public string IndicatorName { get; set; } = string.Empty;
			public int SignalCount { get; set; }
			public decimal TotalConfidence { get; set; }
			public decimal WeightPercentage { get; set; }
		}

		public sealed class SignalHeatmapSummary
		{
			public decimal TotalSessionPnl { get; set; }
			/// <summary>
			/// Number of distinct indicator families (the text before the first underscore) across
			/// both Buy and Sell rows, compared ignoring case.
			/// </summary>
			public int SignalDiversity { get; set; }
			public int TopN { get; set; } = 3;
			public List<SignalHeatmapRow> BuySignals { get; set; } = new List<SignalHeatmapRow>();
			public List<SignalHeatmapRow> SellSignals { get; set; } = new List<SignalHeatmapRow>();
		}

		public sealed class SignalImpactRow
		{
			public string SignalName { get; set; } = string.Empty;
			public int TradeCount { get; set; }
			public decimal AverageConfidence { get; set; }
			public decimal WeightedImpact { get; set; }
		}

		public sealed class SignalImpactSummary
		{
			/// <summary>
			/// Mean of two sums: the WeightedImpact of the top Buy rows and that of the top Sell
			/// rows.
			/// </summary>
			public decimal SignalImpactScore { get; set; }
			public int TopN { get; set; } = 3;
			public List<SignalImpactRow> TopBuySignals { get; set; } = new List<SignalImpactRow>();
			public List<SignalImpactRow> TopSellSignals { get; set; } = new List<SignalImpactRow>();
		}

		public sealed class IndicatorParameterEntry
		{
			public string IndicatorName { get; set; } = string.Empty;
			public string Factor { get; set; } = string.Empty;
			public Dictionary<string, string> CalculationParameters { get; set; } = new Dictionary<string, string>();
		}

		public sealed class SignalContributionDetailRow
		{
			public long Timestamp { get; set; }
			public string Action { get; set; } = string.Empty;
			public string SignalName { get; set; } = string.Empty;
			public decimal SignalConfidence { get; set; }
			public decimal PnlAmount { get; set; }
			public string Symbol { get; set; } = string.Empty;
			public List<IndicatorParameterEntry> ParametersUsed { get; set; } = new List<IndicatorParameterEntry>();
		}

		public long Id { get; set; }
		public long BotId { get; set; }
		public string Symbol { get; set; } = string.Empty;
		public string SessionId { get; set; } = string.Empty;
		public long Timestamp { get; set; }
		/// <summary>
		/// Holds an eAction value as an integer; ValidateRecord rejects anything outside the enum.
		/// </summary>
		public long Action { get; set; }
		public decimal Quantity { get; set; }
		public decimal EntryPrice { get; set; }
		public decimal ExitPrice { get; set; }
		public decimal PnlAmount { get; set; }
		public string Reason { get; set; } = string.Empty;
		public long IsLiveTrade { get; set; }
		public string BotConfigHash { get; set; } = string.Empty;
		public string SignalName { get; set; } = string.Empty;
		public decimal SignalConfidence { get; set; }
		public string MarketRegime { get; set; } = string.Empty;

		/// <summary>
		/// Field rules for one record, applied by Save, and by ValidateBatch together with
		/// ValidateActionShape. The first failing rule throws DataIntegrityException, so later
		/// rules are not checked.
		/// </summary>
		public static void ValidateRecord( SimulatedTradesLog record )
		{
			if( record == null )
				throw new DataIntegrityException("SimulatedTradesLog record cannot be null.");

			if( string.IsNullOrWhiteSpace(record.Symbol) )
				throw new DataIntegrityException("Invalid SimulatedTradesLog: Symbol is required.");

			if( string.IsNullOrWhiteSpace(record.SessionId) )
				throw new DataIntegrityException("Invalid SimulatedTradesLog: SessionId is required.");

			if( string.IsNullOrWhiteSpace(record.BotConfigHash) )
				throw new DataIntegrityException("Invalid SimulatedTradesLog: BotConfigHash is required.");

			if( string.IsNullOrWhiteSpace(record.Reason) )
				throw new DataIntegrityException("Invalid SimulatedTradesLog: Reason is required.");
			if( VALID_REASONS.Contains(record.Reason) == false )
				throw new DataIntegrityException($"Invalid SimulatedTradesLog: Reason '{record.Reason}' is not a recognized trade reason.");

			// The value is cast to int before the lookup because Enum.IsDefined needs the enum's
			// underlying type; passing a long would throw ArgumentException instead of returning
			// false.
			if( Enum.IsDefined(typeof(eAction), (int)record.Action) == false )
				throw new DataIntegrityException($"Invalid SimulatedTradesLog: Action '{record.Action}' is not a valid eAction value.");

			eAction action = (eAction)record.Action;
			// Hold rows need no signal, so SignalName and SignalConfidence are checked only on
			// trades. The confidence bounds 0 and 1 are themselves accepted.
			if( action == eAction.Buy || action == eAction.Sell )
			{
				if( string.IsNullOrWhiteSpace(record.SignalName) )
					throw new DataIntegrityException("Invalid SimulatedTradesLog: SignalName is required for Buy/Sell actions.");

				if( record.SignalConfidence < 0m || record.SignalConfidence > 1m )
					throw new DataIntegrityException($"Invalid SimulatedTradesLog: SignalConfidence must be between 0.0 and 1.0 for Buy/Sell actions (got {record.SignalConfidence}).");
			}

			if( record.EntryPrice < 0m )
				throw new DataIntegrityException($"Invalid SimulatedTradesLog: EntryPrice cannot be negative ({record.EntryPrice}).");

			if( record.ExitPrice < 0m )
				throw new DataIntegrityException($"Invalid SimulatedTradesLog: ExitPrice cannot be negative ({record.ExitPrice}).");

			if( record.Quantity < 0m )
				throw new DataIntegrityException($"Invalid SimulatedTradesLog: Quantity cannot be negative ({record.Quantity}).");

			// Unlike the other rules, this one also passes a code string along with the message.
			if( string.IsNullOrWhiteSpace(record.MarketRegime) )
				throw new DataIntegrityException("Invalid SimulatedTradesLog: MarketRegime is required.", "MISSING_MARKET_REGIME");
		}

		/// <summary>
		/// Whole-batch check for the bulk inserts. Every record must pass both per-record checks,
		/// share the first record's SessionId (exact case) and Symbol (any case), and have
		/// timestamps that never decrease. Equal timestamps are allowed: 100, 100, 105 passes,
		/// while 100, 99 fails at index 1.
		/// </summary>
		public static void ValidateBatch( List<SimulatedTradesLog> records )
		{
			if( records == null || records.Count == 0 )
				throw new DataIntegrityException("Cannot validate an empty or null record batch.");

			string? expectedSessionId = null;
			string? expectedSymbol = null;
			long? previousTimestamp = null;

			for( int i = 0; i < records.Count; i++ )
			{
				SimulatedTradesLog record = records[i];

				try
				{
					ValidateRecord(record);
					ValidateActionShape(record);
				}
				catch( DataIntegrityException ex )
				{
					// Wraps the inner failure with its index so the bad record can be found; the
					// original stays as the inner exception.
					throw new DataIntegrityException($"Validation failed for record at index {i}: {ex.Message}", ex);
				}

				// The first record sets the expected session and symbol, so it always matches
				// itself and later records are compared against it.
				expectedSessionId ??= record.SessionId;
				expectedSymbol ??= record.Symbol;

				if( string.Equals(record.SessionId, expectedSessionId, StringComparison.Ordinal) == false )
					throw new DataIntegrityException($"Batch invariant violation at index {i}: SessionId '{record.SessionId}' does not match expected '{expectedSessionId}'.");

				if( string.Equals(record.Symbol, expectedSymbol, StringComparison.OrdinalIgnoreCase) == false )
					throw new DataIntegrityException($"Batch invariant violation at index {i}: Symbol '{record.Symbol}' does not match expected '{expectedSymbol}'.");

				if( previousTimestamp.HasValue && record.Timestamp < previousTimestamp.Value )
					throw new DataIntegrityException($"Batch invariant violation at index {i}: Timestamp {record.Timestamp} is earlier than previous timestamp {previousTimestamp.Value}.");

				previousTimestamp = record.Timestamp;
			}
		}

		/// <summary>
		/// Checks that price, quantity and PnL fit the action. Buy needs a positive quantity and
		/// entry price with zero exit and PnL. Sell needs all three amounts positive, while its PnL
		/// may have either sign. Hold carries only zeros.
		/// </summary>
		private static void ValidateActionShape( SimulatedTradesLog record )
		{
			eAction action = (eAction)record.Action;

			switch( action )
			{
				case eAction.Buy:
					if( record.Quantity <= 0m )
						throw new DataIntegrityException("Invalid Buy action: Quantity must be greater than zero.");

					if( record.EntryPrice <= 0m )
						throw new DataIntegrityException("Invalid Buy action: EntryPrice must be greater than zero.");

					if( record.ExitPrice != 0m )
						throw new DataIntegrityException("Invalid Buy action: ExitPrice must be zero.");

					if( record.PnlAmount != 0m )
						throw new DataIntegrityException("Invalid Buy action: PnlAmount must be zero.");
					break;

				case eAction.Sell:
					if( record.Quantity <= 0m )
						throw new DataIntegrityException("Invalid Sell action: Quantity must be greater than zero.");

					if( record.EntryPrice <= 0m )
						throw new DataIntegrityException("Invalid Sell action: EntryPrice must be greater than zero.");

					if( record.ExitPrice <= 0m )
						throw new DataIntegrityException("Invalid Sell action: ExitPrice must be greater than zero.");

					break;

				case eAction.Hold:
					if( record.Quantity != 0m || record.EntryPrice != 0m || record.ExitPrice != 0m || record.PnlAmount != 0m )
						throw new DataIntegrityException("Invalid Hold action: Quantity, EntryPrice, ExitPrice, and PnlAmount must all be zero.");
					break;

				default:
					throw new DataIntegrityException($"Invalid SimulatedTradesLog: Action '{record.Action}' is not a valid eAction value.");
			}
		}

		/// <summary>
		/// Ensures the MarketRegime column, defaulting to empty text, before the store helper runs.
		/// It then creates indexes on SessionId, which every session query here filters on, and on
		/// Symbol. The record returned from the callback is discarded.
		/// </summary>
		public static void Init( string connectionString )
		{
			MelriVelage.EnsureColumnExists(TABLE_NAME, "MarketRegime", "TEXT", "''", connectionString);

			_ = MelriVelage.EnityStoreCallBackResult<SimulatedTradesLog>( TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), col =>
			{
				col.Init();
				col.EnsureIndex("CREATE INDEX IF NOT EXISTS idx_SimulatedTradesLog_sessionid ON SimulatedTradesLog( SessionId )");
				col.EnsureIndex("CREATE INDEX IF NOT EXISTS idx_SimulatedTradesLog_symbol ON SimulatedTradesLog( Symbol )");
				return new SimulatedTradesLog() { Id = 0 };
			});
		}

		/// <summary>
		/// Runs only the per-record rules, not the action-shape or batch rules. Invalid input
		/// throws before anything is written.
		/// </summary>
		public static bool Save( SimulatedTradesLog record, string connectionString )
		{
			ValidateRecord(record);
			return MelriVelage.EnitySave( record, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy() );
		}

		/// <summary>
		/// Returns an ordered persisted audit log for a session.
		/// </summary>
		public static List<SimulatedTradesLog> GetAllForSession( string sessionId, string connectionString )
		{
			// The session filter is parameterised, and rows come back in ascending Timestamp
			// order.
			return MelriVelage.EnityStoreCallBackListResult<SimulatedTradesLog>( TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), col =>
				col.Query("WHERE SessionId = @SessionId ORDER BY Timestamp ASC",
					new Dictionary<string, object> { { "SessionId", sessionId } },
					rdr => col.FromDataReader(rdr)) );
		}

		public static bool HasAnyForSession( string sessionId, string connectionString )
		{
			return CountForSession(sessionId, connectionString) > 0;
		}

		/// <summary>
		/// Counts with a raw COUNT(*) on a connection of its own; a null or DBNull scalar reads as
		/// 0.
		/// </summary>
		public static int CountForSession( string sessionId, string connectionString )
		{
			using SqliteConnection conn = new SqliteConnection(connectionString);
			conn.Open();
			// Called on this connection before the SELECT, as each raw-SQL method here does.
			MelriVelage.CreateTable<SimulatedTradesLog>(conn, TABLE_NAME);
			using SqliteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT COUNT(*) FROM SimulatedTradesLog WHERE SessionId = @SessionId";
			cmd.Parameters.Add(new SqliteParameter("@SessionId", sessionId));
			object? scalarResult = cmd.ExecuteScalar();
			return scalarResult == null || scalarResult == DBNull.Value ? 0 : Convert.ToInt32(scalarResult, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Groups a session's Sell rows by signal and relates each group to the session's total
		/// Sell PnL. A blank session id returns an empty summary without touching the database.
		/// </summary>
		public static SignalContributionSummary GetSignalContributionSummary( string sessionId, string connectionString, int topSignals = 3 )
		{
			SignalContributionSummary summary = new SignalContributionSummary();
			if( string.IsNullOrWhiteSpace(sessionId) )
				return summary;

			// Clamped to at least 1 because SQLite treats LIMIT 0 as no rows and a negative LIMIT
			// as no limit at all.
			topSignals = Math.Max(topSignals, 1);

			using SqliteConnection conn = new SqliteConnection(connectionString);
			conn.Open();
			MelriVelage.CreateTable<SimulatedTradesLog>(conn, TABLE_NAME);

			// The total covers all Sell rows, not just the kept top ones, so the kept rows'
			// percentages need not add up to 100.
			using (SqliteCommand totalCmd = conn.CreateCommand())
			{
				totalCmd.CommandText = """
					SELECT COALESCE(SUM(PnlAmount), 0)
					FROM SimulatedTradesLog
					WHERE SessionId = @SessionId AND Action = @SellAction
					""";
				totalCmd.Parameters.Add(new SqliteParameter("@SessionId", sessionId));
				totalCmd.Parameters.Add(new SqliteParameter("@SellAction", (long)eAction.Sell));
				object? totalResult = totalCmd.ExecuteScalar();
				summary.TotalSessionPnl = totalResult == null || totalResult == DBNull.Value ? 0m : Convert.ToDecimal(totalResult, CultureInfo.InvariantCulture);
			}

			using SqliteCommand breakdownCmd = conn.CreateCommand();
			// Ordering by absolute value ranks a signal that lost 80 above one that gained 50.
			// Ties go to the higher PnL, then to the name.
			breakdownCmd.CommandText = """
				SELECT
					SignalName,
					COALESCE(SUM(PnlAmount), 0) AS PnlAmount,
					ABS(COALESCE(SUM(PnlAmount), 0)) AS ContributionMagnitude,
					COALESCE(AVG(SignalConfidence), 0) AS SignalConfidence
				FROM SimulatedTradesLog
				WHERE SessionId = @SessionId
					AND Action = @SellAction
				GROUP BY SignalName
				ORDER BY ContributionMagnitude DESC, PnlAmount DESC, SignalName ASC
				LIMIT @TopSignals
				""";
			breakdownCmd.Parameters.Add(new SqliteParameter("@SessionId", sessionId));
			breakdownCmd.Parameters.Add(new SqliteParameter("@SellAction", (long)eAction.Sell));
			breakdownCmd.Parameters.Add(new SqliteParameter("@TopSignals", topSignals));

			using SqliteDataReader reader = breakdownCmd.ExecuteReader();
			while( reader.Read() )
			{
				// Sell rows with a NULL SignalName form a group of their own, reported here with
				// an empty name.
				string signalName = reader["SignalName"] == DBNull.Value ? string.Empty : Convert.ToString(reader["SignalName"], CultureInfo.InvariantCulture) ?? string.Empty;
				decimal pnlAmount = ToDecimal(reader["PnlAmount"]);
				decimal contributionMagnitude = ToDecimal(reader["ContributionMagnitude"]);
				decimal signalConfidence = ToDecimal(reader["SignalConfidence"]);
				// For example, session Sell PnL of 200 and a signal with 50 gives 25.00. A total
				// of 0 sets the percentage to 0 instead of dividing by zero.
				summary.SignalBreakdown.Add(new SignalContributionRow
				{
					SignalName = signalName,
					PnlAmount = pnlAmount,
					ContributionMagnitude = contributionMagnitude,
					SignalConfidence = signalConfidence,
					PercentageOfSessionPnl = summary.TotalSessionPnl == 0m ? 0m : Math.Round((pnlAmount / summary.TotalSessionPnl) * 100m, 2)
				});
			}

			return summary;
		}

		/// <summary>
		/// Scores how often and how confidently each signal fired, separately for Buy and Sell. A
		/// blank session id skips the database but still returns TopN placeholder rows per side,
		/// with a score of 0.
		/// </summary>
		public static SignalImpactSummary GetSignalImpactSummary( string sessionId, string connectionString, int topSignals = 3 )
		{
			SignalImpactSummary summary = new SignalImpactSummary { TopN = Math.Max(topSignals, 1) };
			if( string.IsNullOrWhiteSpace(sessionId) )
			{
				summary.TopBuySignals = BuildSignalImpactRows(Enumerable.Empty<SimulatedTradesLog>(), eAction.Buy, summary.TopN);
				summary.TopSellSignals = BuildSignalImpactRows(Enumerable.Empty<SimulatedTradesLog>(), eAction.Sell, summary.TopN);
				return summary;
			}

			// Keeps only Buy and Sell rows that name a signal, so Hold rows and unnamed signals
			// never count toward frequency.
			List<SimulatedTradesLog> records = GetAllForSession(sessionId, connectionString)
				.Where(record => record != null && (record.Action == (long)eAction.Buy || record.Action == (long)eAction.Sell) && !string.IsNullOrWhiteSpace(record.SignalName))
				.ToList();

			summary.TopBuySignals = BuildSignalImpactRows(records, eAction.Buy, summary.TopN);
			summary.TopSellSignals = BuildSignalImpactRows(records, eAction.Sell, summary.TopN);

			decimal topBuyImpact = summary.TopBuySignals.Sum(row => row.WeightedImpact);
			decimal topSellImpact = summary.TopSellSignals.Sum(row => row.WeightedImpact);
			// For example, top Buy impacts summing to 0.7 and top Sell impacts summing to 0.5 give
			// (0.7 + 0.5) / 2 = 0.6, rounded to four places.
			summary.SignalImpactScore = Math.Round((topBuyImpact + topSellImpact) / 2m, 4);

			return summary;
		}

		public static List<SignalContributionDetailRow> GetSignalContributionDetail( string sessionId, string connectionString )
		{
			if( string.IsNullOrWhiteSpace(sessionId) )
				return new List<SignalContributionDetailRow>();

			// Hold rows are dropped. OrderBy is stable, so rows with equal timestamps keep the
			// order GetAllForSession returned.
			return GetAllForSession(sessionId, connectionString)
				.Where(record => record != null && (record.Action == (long)eAction.Buy || record.Action == (long)eAction.Sell))
				.OrderBy(record => record.Timestamp)
				.Select(record => new SignalContributionDetailRow
				{
					Timestamp = record.Timestamp,
					Action = ((eAction)record.Action).ToString(),
					SignalName = record.SignalName,
					SignalConfidence = record.SignalConfidence,
					PnlAmount = record.PnlAmount,
					Symbol = record.Symbol
				})
				.ToList();
		}

		/// <summary>
		/// Groups a session's signalled Buy and Sell rows by indicator family and ranks families by
		/// summed confidence. Unlike GetSignalImpactSummary, a blank id or a session with no such
		/// rows gives empty lists with no placeholders.
		/// </summary>
		public static SignalHeatmapSummary GetSignalHeatmapSummary( string sessionId, string connectionString, int topSignals = 3 )
		{
			SignalHeatmapSummary summary = new SignalHeatmapSummary { TopN = Math.Max(topSignals, 1) };
			if( string.IsNullOrWhiteSpace(sessionId) )
				return summary;

			List<SimulatedTradesLog> records = GetAllForSession(sessionId, connectionString)
				.Where(record => record != null && (record.Action == (long)eAction.Buy || record.Action == (long)eAction.Sell) && !string.IsNullOrWhiteSpace(record.SignalName))
				.ToList();

			if( records.Count == 0 )
				return summary;

			// Only Sell PnL is summed, since the action rules hold Buy PnL at zero in validated
			// batches.
			summary.TotalSessionPnl = records
				.Where(record => record.Action == (long)eAction.Sell)
				.Sum(record => record.PnlAmount);

			summary.SignalDiversity = records
				.Select(record => GetIndicatorFamily(record.SignalName))
				.Where(indicatorName => string.IsNullOrWhiteSpace(indicatorName) == false)
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.Count();

			summary.BuySignals = BuildHeatmapRows(records, eAction.Buy, summary.TopN);
			summary.SellSignals = BuildHeatmapRows(records, eAction.Sell, summary.TopN);

			return summary;
		}

		/// <summary>
		/// Groups one side's rows by family ignoring case, ranks them by total confidence, then
		/// count, then name, and keeps topSignals of them. Weights are shares of the kept rows
		/// only: totals 1.5, 1.0 and 0.5 give 50.00, 33.33 and 16.67.
		/// </summary>
		private static List<SignalHeatmapRow> BuildHeatmapRows( IEnumerable<SimulatedTradesLog> records, eAction targetAction, int topSignals )
		{
			List<SignalHeatmapRow> rows = records
				.Where(record => record.Action == (long)targetAction)
				.GroupBy(record => GetIndicatorFamily(record.SignalName), StringComparer.OrdinalIgnoreCase)
				.Select(group => new SignalHeatmapRow
				{
					IndicatorName = group.Key,
					SignalCount = group.Count(),
					TotalConfidence = group.Sum(record => record.SignalConfidence)
				})
				.OrderByDescending(row => row.TotalConfidence)
				.ThenByDescending(row => row.SignalCount)
				.ThenBy(row => row.IndicatorName, StringComparer.OrdinalIgnoreCase)
				.Take(topSignals)
				.ToList();

			decimal totalConfidence = rows.Sum(row => row.TotalConfidence);
			foreach( SignalHeatmapRow row in rows )
			{
				row.WeightPercentage = totalConfidence == 0m
					? 0m
					: Math.Round((row.TotalConfidence / totalConfidence) * 100m, 2);
			}

			return rows;
		}

		/// <summary>
		/// Weights each signal's mean confidence by its share of that side's trades. For example,
		/// four Buy trades, three from A averaging 0.8 and one from B at 0.4, give A 0.8 × 0.75 =
		/// 0.6 and B 0.4 × 0.25 = 0.1. Signal names are grouped ignoring case.
		/// </summary>
		private static List<SignalImpactRow> BuildSignalImpactRows( IEnumerable<SimulatedTradesLog> records, eAction targetAction, int topSignals )
		{
			// Clamped to at least 1, so the padding below always yields one row or more.
			topSignals = Math.Max(topSignals, 1);

			List<SimulatedTradesLog> filteredRecords = records
				.Where(record => record.Action == (long)targetAction && !string.IsNullOrWhiteSpace(record.SignalName))
				.ToList();

			int totalSideTrades = filteredRecords.Count;

			List<SignalImpactRow> rows = filteredRecords
				.GroupBy(record => record.SignalName, StringComparer.OrdinalIgnoreCase)
				.Select(group =>
				{
					int tradeCount = group.Count();
					decimal averageConfidence = group.Average(record => record.SignalConfidence);
					// Computed from unrounded values; only the stored AverageConfidence and
					// WeightedImpact are rounded to four places.
					decimal frequencyWeight = totalSideTrades == 0 ? 0m : (decimal)tradeCount / totalSideTrades;

					return new SignalImpactRow
					{
						SignalName = group.Key,
						TradeCount = tradeCount,
						AverageConfidence = Math.Round(averageConfidence, 4),
						WeightedImpact = Math.Round(averageConfidence * frequencyWeight, 4)
					};
				})
				.OrderByDescending(row => row.WeightedImpact)
				.ThenByDescending(row => row.TradeCount)
				.ThenBy(row => row.SignalName, StringComparer.OrdinalIgnoreCase)
				.Take(topSignals)
				.ToList();

			// Pads with "No signal recorded" rows, so each side returns exactly topSignals rows.
			// One real signal with topSignals 3 gives one real row and two placeholders.
			while( rows.Count < topSignals )
			{
				rows.Add(new SignalImpactRow
				{
					SignalName = NO_SIGNAL_RECORDED,
					TradeCount = 0,
					AverageConfidence = 0m,
					WeightedImpact = 0m
				});
			}

			return rows;
		}

		/// <summary>
		/// The family is the trimmed text before the first underscore. "RSI_14" gives "RSI", "MACD"
		/// stays "MACD", and "_x" keeps its whole name because the underscore comes first.
		/// </summary>
		private static string GetIndicatorFamily( string signalName )
		{
			if( string.IsNullOrWhiteSpace(signalName) )
				return string.Empty;

			int firstUnderscoreIndex = signalName.IndexOf('_', StringComparison.Ordinal);
			if( firstUnderscoreIndex <= 0 )
				return signalName.Trim();

			return signalName[..firstUnderscoreIndex].Trim();
		}

		/// <summary>
		/// Inserts multiple records within a single SQLite transaction.
		/// Validates records before insertion.
		/// </summary>
		public static bool InsertBulk( List<SimulatedTradesLog> records, string connectionString )
		{
			// Validation throws before any write, so a batch with one bad record inserts nothing.
			// preserveIds is false, so the records' own Id values are not requested.
			ValidateBatch(records);
			return MelriVelage.EnityInsertBulk( records, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), preserveIds: false );
		}

		/// <summary>
		/// Permanently deletes all SimulatedTradesLog records for a fresh start.
		/// </summary>
		public static void Clear( string connectionString )
		{
			// Deletes the rows of every session, not one session's; the empty list returned from
			// the callback is discarded.
			_ = MelriVelage.EnityStoreCallBackListResult<SimulatedTradesLog>( TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), col =>
			{
				col.DeleteAll();
				return new List<SimulatedTradesLog>();
			});
		}

		/// <summary>
		/// Bulk inserts records using a caller-controlled SQLite transaction.
		/// This is designed for idempotent session-end persistence where a failure must roll everything back.
		/// </summary>
		public static void InsertBulkTransactional( List<SimulatedTradesLog> records, SqliteConnection connection, SqliteTransaction transaction )
		{
			// The caller owns the connection and transaction. Rows inserted earlier in the loop
			// stay pending until that caller commits or rolls back, even when a later record
			// throws.
			if( records == null || records.Count == 0 )
				throw new DataIntegrityException("Cannot insert an empty or null record batch.");

			ValidateBatch(records);

			MelriVelage.CreateTable<SimulatedTradesLog>(connection, TABLE_NAME);

			// Id is left out of the column list, so record Id values are not written.
			const string sql = """
				INSERT INTO SimulatedTradesLog
				(BotId, Symbol, SessionId, Timestamp, Action, Quantity, EntryPrice, ExitPrice, PnlAmount, Reason, IsLiveTrade, BotConfigHash, SignalName, SignalConfidence, MarketRegime)
				VALUES
				(@BotId, @Symbol, @SessionId, @Timestamp, @Action, @Quantity, @EntryPrice, @ExitPrice, @PnlAmount, @Reason, @IsLiveTrade, @BotConfigHash, @SignalName, @SignalConfidence, @MarketRegime)
				""";

			using SqliteCommand cmd = connection.CreateCommand();
			// Microsoft.Data.Sqlite requires a command on a connection with an open transaction to
			// carry that transaction, or execution throws.
			cmd.Transaction = transaction;
			cmd.CommandText = sql;
			var botIdParam = cmd.Parameters.Add("@BotId", SqliteType.Integer);
			var symbolParam = cmd.Parameters.Add("@Symbol", SqliteType.Text);
			var sessionIdParam = cmd.Parameters.Add("@SessionId", SqliteType.Text);
			var timestampParam = cmd.Parameters.Add("@Timestamp", SqliteType.Integer);
			var actionParam = cmd.Parameters.Add("@Action", SqliteType.Integer);
			var quantityParam = cmd.Parameters.Add("@Quantity", SqliteType.Real);
			var entryPriceParam = cmd.Parameters.Add("@EntryPrice", SqliteType.Real);
			var exitPriceParam = cmd.Parameters.Add("@ExitPrice", SqliteType.Real);
			var pnlAmountParam = cmd.Parameters.Add("@PnlAmount", SqliteType.Real);
			var reasonParam = cmd.Parameters.Add("@Reason", SqliteType.Text);
			var isLiveTradeParam = cmd.Parameters.Add("@IsLiveTrade", SqliteType.Integer);
			var botConfigHashParam = cmd.Parameters.Add("@BotConfigHash", SqliteType.Text);
			var signalNameParam = cmd.Parameters.Add("@SignalName", SqliteType.Text);
			var signalConfidenceParam = cmd.Parameters.Add("@SignalConfidence", SqliteType.Real);
			var marketRegimeParam = cmd.Parameters.Add("@MarketRegime", SqliteType.Text);
			// The parameters are built and the statement prepared once. The loop only rebinds
			// values, so every record runs the same prepared insert.
			cmd.Prepare();

			foreach( SimulatedTradesLog record in records )
			{
				botIdParam.Value = record.BotId;
				symbolParam.Value = record.Symbol;
				sessionIdParam.Value = record.SessionId;
				timestampParam.Value = record.Timestamp;
				actionParam.Value = record.Action;
				quantityParam.Value = record.Quantity;
				entryPriceParam.Value = record.EntryPrice;
				exitPriceParam.Value = record.ExitPrice;
				pnlAmountParam.Value = record.PnlAmount;
				reasonParam.Value = record.Reason;
				isLiveTradeParam.Value = record.IsLiveTrade;
				botConfigHashParam.Value = record.BotConfigHash;
				signalNameParam.Value = record.SignalName;
				signalConfidenceParam.Value = record.SignalConfidence;
				marketRegimeParam.Value = record.MarketRegime;

				int affected = cmd.ExecuteNonQuery();
				// Anything other than exactly one inserted row stops the batch with an exception,
				// leaving the rollback to the caller.
				if( affected != 1 )
					throw new DataIntegrityException($"Unexpected insert result while persisting audit log batch. Expected 1 affected row, got {affected}.");
			}
		}

		/// <summary>
		/// Reads simulated trade audit records for a session using the same transaction as the persist/flip operation.
		/// </summary>
		public static List<SimulatedTradesLog> GetAllForSessionTransactional( string sessionId, SqliteConnection connection, SqliteTransaction transaction )
		{
			// Reads inside the caller's transaction, so rows inserted earlier in that transaction
			// are seen before they are committed.
			MelriVelage.CreateTable<SimulatedTradesLog>(connection, TABLE_NAME);

			List<SimulatedTradesLog> results = new List<SimulatedTradesLog>();
			const string sql = "SELECT * FROM SimulatedTradesLog WHERE SessionId = @SessionId ORDER BY Timestamp ASC";

			using SqliteCommand cmd = connection.CreateCommand();
			cmd.Transaction = transaction;
			cmd.CommandText = sql;
			cmd.Parameters.Add(new SqliteParameter("@SessionId", sessionId));

			using SqliteDataReader reader = cmd.ExecuteReader();
			// Maps columns to properties by name. GetOrdinal throws if a property has no matching
			// column. A NULL column leaves the property at its default, and only long, decimal and
			// string properties are set.
			PropertyInfo[] properties = MelriVelage.GetFieldProperties<SimulatedTradesLog>();
			while( reader.Read() )
			{
				SimulatedTradesLog item = new SimulatedTradesLog();
				for( int i = 0; i < properties.Length; i++ )
				{
					PropertyInfo property = properties[i];
					int ordinal = reader.GetOrdinal(property.Name);
					if( reader.IsDBNull(ordinal) )
						continue;

					if( property.PropertyType == typeof(long) )
						property.SetValue(item, reader.GetInt64(ordinal));
					else if( property.PropertyType == typeof(decimal) )
						property.SetValue(item, reader.GetDecimal(ordinal));
					else if( property.PropertyType == typeof(string) )
						property.SetValue(item, reader.GetString(ordinal));
				}

				results.Add(item);
			}

			return results;
		}

		/// <summary>
		/// Returns aggregate audit metrics for a session using the same transaction as the save/load operation.
		/// </summary>
		public static SessionAuditSummary GetSessionAuditSummaryTransactional( string sessionId, SqliteConnection connection, SqliteTransaction transaction )
		{
			MelriVelage.CreateTable<SimulatedTradesLog>(connection, TABLE_NAME);

			SessionAuditSummary summary = new SessionAuditSummary();
			// Enum values are written into the SQL as integer literals, while sessionId stays a
			// parameter. A SUM over no rows yields NULL, which ToInt32 and ToDecimal turn into 0.
			// A Sell with PnL of exactly 0 does not count as profitable.
			string sql = $"""
				SELECT
					COUNT(*) AS TotalCount,
					SUM(CASE WHEN Action = {(long)eAction.Buy} THEN 1 ELSE 0 END) AS BuyCount,
					SUM(CASE WHEN Action = {(long)eAction.Sell} THEN 1 ELSE 0 END) AS SellCount,
					SUM(CASE WHEN Action = {(long)eAction.Hold} THEN 1 ELSE 0 END) AS HoldCount,
					COUNT(DISTINCT Symbol) AS DistinctSymbolCount,
					SUM(CASE WHEN Action = {(long)eAction.Sell} THEN PnlAmount ELSE 0 END) AS SellPnlTotal,
					SUM(CASE WHEN Action = {(long)eAction.Sell} AND PnlAmount > 0 THEN 1 ELSE 0 END) AS ProfitableSellCount,
					MIN(Symbol) AS SingleSymbol
				FROM {TABLE_NAME}
				WHERE SessionId = @SessionId
				""";

			using SqliteCommand cmd = connection.CreateCommand();
			cmd.Transaction = transaction;
			cmd.CommandText = sql;
			cmd.Parameters.Add(new SqliteParameter("@SessionId", sessionId));
			using SqliteDataReader reader = cmd.ExecuteReader();
			if( reader.Read() == false )
				return summary;

			summary.TotalCount = ToInt32(reader["TotalCount"]);
			summary.BuyCount = ToInt32(reader["BuyCount"]);
			summary.SellCount = ToInt32(reader["SellCount"]);
			summary.HoldCount = ToInt32(reader["HoldCount"]);
			summary.DistinctSymbolCount = ToInt32(reader["DistinctSymbolCount"]);
			summary.ProfitableSellCount = ToInt32(reader["ProfitableSellCount"]);
			summary.SellPnlTotal = ToDecimal(reader["SellPnlTotal"]);
			summary.SingleSymbol = reader["SingleSymbol"] == DBNull.Value ? string.Empty : Convert.ToString(reader["SingleSymbol"], CultureInfo.InvariantCulture) ?? string.Empty;

			return summary;
		}

		/// <summary>
		/// Turns a missing or NULL aggregate into 0, because Convert.ToInt32 would throw on DBNull.
		/// </summary>
		private static int ToInt32( object? value )
		{
			return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Same treatment for decimals. The invariant culture keeps the conversion independent of
		/// the machine's locale settings.
		/// </summary>
		private static decimal ToDecimal( object? value )
		{
			return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
		}
	}
}
