/*
 * Keeps one row per funnel step reached by a session in a SQLite table, and reads or clears those
 * rows. Create builds a record from raw values, InsertIfMissing validates and stores it, and
 * GetBySessionId returns a session's rows by timestamp. Each method that touches the database
 * calls Init first, so the table and indexes exist on a fresh file; every call opens and disposes
 * its own connection.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace MelriVel.Data
{
	public class EngineeringBiFunnelDailyRecord
	{
		/// <summary>
		/// The double quotes make the dot part of a single table name, not a schema prefix, so
		/// queries must use this constant as is.
		/// </summary>
		private const string QUOTED_TABLE_NAME = "\"engineering.bi_funnel_daily\"";
		/// <summary>
		/// Unique over SessionId, FunnelStage and FunnelStep; InsertIfMissing relies on it to skip
		/// repeats.
		/// </summary>
		private const string UNIQUE_INDEX_NAME = "idx_engineering_bi_funnel_daily_session_stage_step";
		private const string DATE_INDEX_NAME = "idx_engineering_bi_funnel_daily_funnel_date";

		public long Id { get; set; }
		public string SessionId { get; set; } = string.Empty;
		public string FunnelStage { get; set; } = string.Empty;
		public string FunnelStep { get; set; } = string.Empty;
		public string FunnelDateUtc { get; set; } = string.Empty;
		public string TimestampUtc { get; set; } = string.Empty;
		public long SuccessFlag { get; set; }

		public static void Init( string connectionString )
		{
			// A blank connection string throws here, before any connection opens.
			if (string.IsNullOrWhiteSpace( connectionString ))
				throw new DataIntegrityException( "Engineering funnel tracking requires a connection string." );

			using (var conn = new SqliteConnection( connectionString ))
			{
				conn.Open();
				// The table and both indexes are created in one transaction; if a statement
				// throws, the transaction is disposed without Commit and nothing is kept. Repeat
				// calls are harmless because each statement uses IF NOT EXISTS.
				using (var transaction = conn.BeginTransaction())
				{
					using (var cmd = conn.CreateCommand())
					{
						cmd.Transaction = transaction;
						cmd.CommandText = $@"CREATE TABLE IF NOT EXISTS {QUOTED_TABLE_NAME}
			(
				Id INTEGER PRIMARY KEY AUTOINCREMENT,
				SessionId TEXT NOT NULL,
				FunnelStage TEXT NOT NULL,
				FunnelStep TEXT NOT NULL,
				FunnelDateUtc TEXT NOT NULL,
				TimestampUtc TEXT NOT NULL,
				SuccessFlag INTEGER NOT NULL
			)";
						cmd.ExecuteNonQuery();
					}

					using (var cmd = conn.CreateCommand())
					{
						cmd.Transaction = transaction;
						cmd.CommandText = $@"CREATE UNIQUE INDEX IF NOT EXISTS {UNIQUE_INDEX_NAME}
				ON {QUOTED_TABLE_NAME}( SessionId, FunnelStage, FunnelStep )";
						cmd.ExecuteNonQuery();
					}

					using (var cmd = conn.CreateCommand())
					{
						cmd.Transaction = transaction;
						cmd.CommandText = $@"CREATE INDEX IF NOT EXISTS {DATE_INDEX_NAME}
				ON {QUOTED_TABLE_NAME}( FunnelDateUtc )";
						cmd.ExecuteNonQuery();
					}

					transaction.Commit();
				}
			}
		}

		public static bool InsertIfMissing( EngineeringBiFunnelDailyRecord record, string connectionString )
		{
			// Validation runs before Init, so an invalid record throws without opening a
			// connection.
			ValidateRecord( record );
			Init( connectionString );

			using (var conn = new SqliteConnection( connectionString ))
			{
				conn.Open();
				using (var transaction = conn.BeginTransaction())
				using (var cmd = conn.CreateCommand())
				{
					cmd.Transaction = transaction;
					// OR IGNORE turns a clash on the unique index into a no-op: the command
					// reports 0 rows and the method returns false instead of throwing.
					cmd.CommandText = $@"INSERT OR IGNORE INTO {QUOTED_TABLE_NAME}
				(SessionId, FunnelStage, FunnelStep, FunnelDateUtc, TimestampUtc, SuccessFlag)
				VALUES
				(@SessionId, @FunnelStage, @FunnelStep, @FunnelDateUtc, @TimestampUtc, @SuccessFlag)";
					AddParameters( cmd, record );
					int inserted = cmd.ExecuteNonQuery();
					transaction.Commit();
					return inserted == 1;
				}
			}
		}

		public static List<EngineeringBiFunnelDailyRecord> GetBySessionId( string sessionId, string connectionString )
		{
			Init( connectionString );

			using (var conn = new SqliteConnection( connectionString ))
			{
				conn.Open();
				using (var cmd = conn.CreateCommand())
				{
					cmd.CommandText = $@"SELECT Id, SessionId, FunnelStage, FunnelStep, FunnelDateUtc, TimestampUtc, SuccessFlag
				FROM {QUOTED_TABLE_NAME}
				WHERE SessionId = @SessionId
				ORDER BY TimestampUtc ASC";
					cmd.Parameters.Add( "@SessionId", SqliteType.Text ).Value = sessionId;

					using (var reader = cmd.ExecuteReader())
					{
						// An unmatched session id leaves this list empty.
						var rows = new List<EngineeringBiFunnelDailyRecord>();
						while (reader.Read())
						{
							// Ordinals follow the SELECT column order, so the two must change
							// together.
							rows.Add( new EngineeringBiFunnelDailyRecord
							{
								Id = reader.GetInt64( 0 ),
								SessionId = reader.GetString( 1 ),
								FunnelStage = reader.GetString( 2 ),
								FunnelStep = reader.GetString( 3 ),
								FunnelDateUtc = reader.GetString( 4 ),
								TimestampUtc = reader.GetString( 5 ),
								SuccessFlag = reader.GetInt64( 6 )
							} );
						}
						return rows;
					}
				}
			}
		}

		public static void Clear( string connectionString )
		{
			Init( connectionString );
			using (var conn = new SqliteConnection( connectionString ))
			{
				conn.Open();
				using (var cmd = conn.CreateCommand())
				{
					// Removes rows only; the table and indexes remain, and the Init call above
					// lets this run on a database that never had the table.
					cmd.CommandText = $"DELETE FROM {QUOTED_TABLE_NAME}";
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Builds an unsaved record with Id 0. Both strings come from the given value without
		/// time-zone conversion: FunnelDateUtc keeps its year-month-day part and TimestampUtc the
		/// round-trip "O" form, both under invariant culture.
		/// </summary>
		public static EngineeringBiFunnelDailyRecord Create( string sessionId, string funnelStage, string funnelStep, bool successFlag, DateTime timestampUtc )
		{
			return new EngineeringBiFunnelDailyRecord
			{
				SessionId = sessionId,
				FunnelStage = funnelStage,
				FunnelStep = funnelStep,
				FunnelDateUtc = timestampUtc.ToString( "yyyy-MM-dd", CultureInfo.InvariantCulture ),
				TimestampUtc = timestampUtc.ToString( "O", CultureInfo.InvariantCulture ),
				SuccessFlag = successFlag ? 1 : 0
			};
		}

		/// <summary>
		/// Checks only that the five text fields are non-blank; Id and SuccessFlag are not checked,
		/// and the first blank field decides the message.
		/// </summary>
		private static void ValidateRecord( EngineeringBiFunnelDailyRecord record )
		{
			if (record == null)
				throw new DataIntegrityException( "Engineering funnel record cannot be null." );
			if (string.IsNullOrWhiteSpace( record.SessionId ))
				throw new DataIntegrityException( "Engineering funnel record requires SessionId." );
			if (string.IsNullOrWhiteSpace( record.FunnelStage ))
				throw new DataIntegrityException( "Engineering funnel record requires FunnelStage." );
			if (string.IsNullOrWhiteSpace( record.FunnelStep ))
				throw new DataIntegrityException( "Engineering funnel record requires FunnelStep." );
			if (string.IsNullOrWhiteSpace( record.FunnelDateUtc ))
				throw new DataIntegrityException( "Engineering funnel record requires FunnelDateUtc." );
			if (string.IsNullOrWhiteSpace( record.TimestampUtc ))
				throw new DataIntegrityException( "Engineering funnel record requires TimestampUtc." );
		}

		/// <summary>
		/// Parameter names must match the placeholders in the INSERT text; SuccessFlag is bound as
		/// an integer, the rest as text.
		/// </summary>
		private static void AddParameters( SqliteCommand command, EngineeringBiFunnelDailyRecord record )
		{
			command.Parameters.Add( "@SessionId", SqliteType.Text ).Value = record.SessionId;
			command.Parameters.Add( "@FunnelStage", SqliteType.Text ).Value = record.FunnelStage;
			command.Parameters.Add( "@FunnelStep", SqliteType.Text ).Value = record.FunnelStep;
			command.Parameters.Add( "@FunnelDateUtc", SqliteType.Text ).Value = record.FunnelDateUtc;
			command.Parameters.Add( "@TimestampUtc", SqliteType.Text ).Value = record.TimestampUtc;
			command.Parameters.Add( "@SuccessFlag", SqliteType.Integer ).Value = record.SuccessFlag;
		}
	}
}
