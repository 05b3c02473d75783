/*
 * Stores snapshots of a bot's configuration and trading results in a SQLite table, and records
 * when a snapshot's configuration has drifted. Every public read or write calls Init first, which
 * adds the drift columns through MelriVelage and sets up the BlueprintId and SessionId indexes, so
 * callers need no separate setup step. Inserts and drift updates go straight through
 * SqliteConnection with typed parameters, while reads go through MelriVelage's callback query
 * helpers. UpdateDriftStatus writes a new Status with drift time and reasons, and the two list
 * queries split rows on whether Status equals CONFIG_DRIFT_DETECTED.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using MelriVel.Services;

namespace MelriVel.Data
{
	public class DraftBotBlueprintRecord
	{
		/// <summary>
		/// Init and the read helpers use this name, but the raw SQL in Insert, UpdateDriftStatus
		/// and the index statements spells the table out, so a rename must change those strings
		/// too.
		/// </summary>
		protected const string TABLE_NAME = "DraftBotBlueprints";

		public long Id { get; set; }
		/// <summary>
		/// Key for single lookups and drift updates; the unique index created in Init allows at
		/// most one row per value.
		/// </summary>
		public string BlueprintId { get; set; } = string.Empty;
		public string SessionId { get; set; } = string.Empty;
		/// <summary>
		/// GetAllWithActiveBotId only returns rows where this is greater than zero, so a zero BotId
		/// keeps a row out of that list.
		/// </summary>
		public long BotId { get; set; }
		public string BotConfigHash { get; set; } = string.Empty;
		public string Symbol { get; set; } = string.Empty;
		public string Timeframe { get; set; } = string.Empty;
		public decimal TotalPnl { get; set; }
		public decimal WinRate { get; set; }
		public long TotalTrades { get; set; }
		public string CreatedUtc { get; set; } = string.Empty;
		public string BotConfigSnapshot { get; set; } = string.Empty;
		/// <summary>
		/// New records start as ACTIVE, matching the 'ACTIVE' default expression passed to
		/// EnsureColumnExists in Init.
		/// </summary>
		public string Status { get; set; } = "ACTIVE";
		public string DriftDetectedUtc { get; set; } = string.Empty;
		public string DriftReasonCode { get; set; } = string.Empty;
		public string DriftReasonDetail { get; set; } = string.Empty;

		/*
		 *
		 *	Validate snapshot record before storage.
		 *
		 */
		public static void ValidateRecord( DraftBotBlueprintRecord record )
		{
			// Runs before Insert calls Init or opens a connection, so a rejected record never
			// reaches the database.
			if( record == null )
			{
				throw new DataIntegrityException( "DraftBotBlueprintRecord cannot be null." );
			}

			// Only BlueprintId, SessionId and BotConfigHash are checked, and whitespace-only
			// values count as missing; other strings may be empty and BotId may be zero.
			if( string.IsNullOrWhiteSpace( record.BlueprintId ) )
			{
				throw new DataIntegrityException( "DraftBotBlueprintRecord requires BlueprintId." );
			}

			if( string.IsNullOrWhiteSpace( record.SessionId ) )
			{
				throw new DataIntegrityException( "DraftBotBlueprintRecord requires SessionId." );
			}

			if( string.IsNullOrWhiteSpace( record.BotConfigHash ) )
			{
				throw new DataIntegrityException( "DraftBotBlueprintRecord requires BotConfigHash." );
			}
		}

		/*
		 *
		 *	Initialize blueprint snapshot table.
		 *
		 */
		public static void Init( string connectionString )
		{
			// Each call names a column, its SQLite type and a default expression, so
			// DriftDetectedUtc gets NULL while the two reason columns get empty text.
			MelriVelage.EnsureColumnExists( TABLE_NAME, "Status", "TEXT", "'ACTIVE'", connectionString );
			MelriVelage.EnsureColumnExists( TABLE_NAME, "DriftDetectedUtc", "TEXT", "NULL", connectionString );
			MelriVelage.EnsureColumnExists( TABLE_NAME, "DriftReasonCode", "TEXT", "''", connectionString );
			MelriVelage.EnsureColumnExists( TABLE_NAME, "DriftReasonDetail", "TEXT", "''", connectionString );

			// The callback sets up the table and both indexes; the record it returns is a
			// placeholder with Id 0 that the generic result type needs, and the result is not
			// used.
			DraftBotBlueprintRecord row = MelriVelage.EnityStoreCallBackResult<DraftBotBlueprintRecord>(
				TABLE_NAME,
				connectionString,
				MelriVelage.GetDefaultPolicy(),
				(col) =>
				{
					col.Init();
					// Unique on BlueprintId, so once this index exists a second insert with the
					// same BlueprintId is rejected by SQLite and Insert throws.
					col.EnsureIndex(
						"CREATE UNIQUE INDEX IF NOT EXISTS idx_DraftBotBlueprints_blueprintid " +
						"ON DraftBotBlueprints( BlueprintId )" );
					col.EnsureIndex(
						"CREATE INDEX IF NOT EXISTS idx_DraftBotBlueprints_sessionid " +
						"ON DraftBotBlueprints( SessionId )" );
					return new DraftBotBlueprintRecord { Id = 0 };
				} );
		}

		/*
		 *
		 *	Insert blueprint snapshot.
		 *
		 */
		public static bool Insert( DraftBotBlueprintRecord record, string connectionString )
		{
			ValidateRecord( record );
			Init( connectionString );

			using( var connection = new SqliteConnection( connectionString ) )
			{
				connection.Open();

				// If ExecuteNonQuery throws, for example on a duplicate BlueprintId, Commit is
				// skipped and disposing the transaction rolls it back.
				using( var transaction = connection.BeginTransaction() )
				using( var command = connection.CreateCommand() )
				{
					command.Transaction = transaction;
					command.CommandText =
						@"INSERT INTO DraftBotBlueprints
						(BlueprintId, SessionId, BotId, BotConfigHash, Symbol, Timeframe, TotalPnl, WinRate, TotalTrades, CreatedUtc, BotConfigSnapshot, Status, DriftDetectedUtc, DriftReasonCode, DriftReasonDetail)
						VALUES
						(@BlueprintId, @SessionId, @BotId, @BotConfigHash, @Symbol, @Timeframe, @TotalPnl, @WinRate, @TotalTrades, @CreatedUtc, @BotConfigSnapshot, @Status, @DriftDetectedUtc, @DriftReasonCode, @DriftReasonDetail)";
					AddParameters( command, record );

					int rows = command.ExecuteNonQuery();
					transaction.Commit();

					// True only when exactly one row was inserted; database errors surface as
					// exceptions rather than a false result.
					return rows == 1;
				}
			}
		}

		/*
		 *
		 *	Get blueprint snapshot by BlueprintId.
		 *
		 */
		public static DraftBotBlueprintRecord GetByBlueprintId( string blueprintId, string connectionString )
		{
			Init( connectionString );

			var rows = MelriVelage.EnityStoreCallBackListResult<DraftBotBlueprintRecord>(
				TABLE_NAME,
				connectionString,
				MelriVelage.GetDefaultPolicy(),
				(col) =>
				{
					// LIMIT 1 keeps the result to one row; with the unique index there can be no
					// more than one match anyway.
					return col.Query(
						"WHERE BlueprintId = @BlueprintId LIMIT 1",
						new Dictionary<string, object>
						{
							{ "BlueprintId", blueprintId }
						} );
				});
			// Returns null when nothing matches or the helper returns null; the ! only silences
			// the compiler, so callers must check for null.
			return rows?.FirstOrDefault()!;
		}

		/*
		 *
		 *	Get blueprint snapshots by SessionId and BotId.
		 *
		 */
		public static List<DraftBotBlueprintRecord> GetBySessionIdAndBotId(
			string sessionId,
			long botId,
			string connectionString )
		{
			Init( connectionString );
			var rows = MelriVelage.EnityStoreCallBackListResult<DraftBotBlueprintRecord>(
				TABLE_NAME,
				connectionString,
				MelriVelage.GetDefaultPolicy(),
				(col) =>
				{
					// Both conditions must hold; a pair with no rows yields an empty list, never
					// null, through the fallback below.
					return col.Query(
						"WHERE SessionId = @SessionId AND BotId = @BotId",
						new Dictionary<string, object>
						{
							{ "SessionId", sessionId },
							{ "BotId", botId }
						} );
				});
			return rows ?? new List<DraftBotBlueprintRecord>();
		}

		/*
		 *
		 *	Get all non-drifted blueprint snapshots with bot instances.
		 *
		 */
		public static List<DraftBotBlueprintRecord> GetAllWithActiveBotId( string connectionString )
		{
			Init( connectionString );
			var rows = MelriVelage.EnityStoreCallBackListResult<DraftBotBlueprintRecord>(
				TABLE_NAME,
				connectionString,
				MelriVelage.GetDefaultPolicy(),
				(col) =>
				{
					// Status IS NULL is needed because in SQL NULL != 'CONFIG_DRIFT_DETECTED'
					// evaluates to NULL rather than true, which would drop rows with no status.
					return col.Query(
						"WHERE BotId > 0 AND (Status IS NULL OR Status != 'CONFIG_DRIFT_DETECTED')",
						new Dictionary<string, object>() );
				});
			return rows ?? new List<DraftBotBlueprintRecord>();
		}

		/*
		 *
		 *	Get all blueprint snapshots marked as config drift.
		 *
		 */
		public static List<DraftBotBlueprintRecord> GetAllDriftDetected( string connectionString )
		{
			Init( connectionString );
			var rows = MelriVelage.EnityStoreCallBackListResult<DraftBotBlueprintRecord>(
				TABLE_NAME,
				connectionString,
				MelriVelage.GetDefaultPolicy(),
				(col) =>
				{
					// Exact, case-sensitive match under SQLite's default comparison, so NULL or
					// differently cased status values are left out.
					return col.Query(
						"WHERE Status = 'CONFIG_DRIFT_DETECTED'",
						new Dictionary<string, object>() );
				});
			return rows ?? new List<DraftBotBlueprintRecord>();
		}

		/*
		 *
		 *	Update blueprint status with drift timestamp and reasons.
		 *
		 */
		public static void UpdateDriftStatus(
			string blueprintId,
			string status,
			string driftUtc,
			string driftReasonCode,
			string driftReasonDetail,
			string connectionString )
		{
			Init( connectionString );

			// Runs without an explicit transaction and ignores the affected row count, so an
			// unknown blueprintId changes nothing and raises no error.
			using( var connection = new SqliteConnection( connectionString ) )
			{
				connection.Open();

				using( var command = connection.CreateCommand() )
				{
					command.CommandText =
						@"UPDATE DraftBotBlueprints SET
						Status = @Status,
						DriftDetectedUtc = @Utc,
						DriftReasonCode = @DriftReasonCode,
						DriftReasonDetail = @DriftReasonDetail
						WHERE BlueprintId = @BlueprintId";
					command.Parameters.Add( "@Status", SqliteType.Text ).Value = status;
					// @Utc fills the DriftDetectedUtc column; the parameter name differs from the
					// column name.
					command.Parameters.Add( "@Utc", SqliteType.Text ).Value = driftUtc;
					command.Parameters.Add( "@DriftReasonCode", SqliteType.Text ).Value = driftReasonCode;
					command.Parameters.Add( "@DriftReasonDetail", SqliteType.Text ).Value = driftReasonDetail;
					command.Parameters.Add( "@BlueprintId", SqliteType.Text ).Value = blueprintId;
					command.ExecuteNonQuery();
				}
			}
		}

		/*
		 *
		 *	Convert record to SQLite parameters.
		 *
		 */
		private static void AddParameters( SqliteCommand cmd, DraftBotBlueprintRecord record )
		{
			// Parameter names must match the placeholders in Insert's SQL exactly; TotalPnl and
			// WinRate are C# decimals bound as SQLite REAL values.
			cmd.Parameters.Add( "@BlueprintId", SqliteType.Text ).Value = record.BlueprintId;
			cmd.Parameters.Add( "@SessionId", SqliteType.Text ).Value = record.SessionId;
			cmd.Parameters.Add( "@BotId", SqliteType.Integer ).Value = record.BotId;
			cmd.Parameters.Add( "@BotConfigHash", SqliteType.Text ).Value = record.BotConfigHash;
			cmd.Parameters.Add( "@Symbol", SqliteType.Text ).Value = record.Symbol;
			cmd.Parameters.Add( "@Timeframe", SqliteType.Text ).Value = record.Timeframe;
			cmd.Parameters.Add( "@TotalPnl", SqliteType.Real ).Value = record.TotalPnl;
			cmd.Parameters.Add( "@WinRate", SqliteType.Real ).Value = record.WinRate;
			cmd.Parameters.Add( "@TotalTrades", SqliteType.Integer ).Value = record.TotalTrades;
			cmd.Parameters.Add( "@CreatedUtc", SqliteType.Text ).Value = record.CreatedUtc;
			cmd.Parameters.Add( "@BotConfigSnapshot", SqliteType.Text ).Value = record.BotConfigSnapshot;
			cmd.Parameters.Add( "@Status", SqliteType.Text ).Value = record.Status;
			cmd.Parameters.Add( "@DriftDetectedUtc", SqliteType.Text ).Value = record.DriftDetectedUtc;
			cmd.Parameters.Add( "@DriftReasonCode", SqliteType.Text ).Value = record.DriftReasonCode;
			cmd.Parameters.Add( "@DriftReasonDetail", SqliteType.Text ).Value = record.DriftReasonDetail;
		}
	}
}
