/*
 * Keeps a central log of alerts, such as blueprint configuration drift and critical infrastructure
 * failures, in a SQLite table of its own. Every public method calls Init first, which creates the
 * table and its two indexes if missing, so no separate setup call is needed. Insert validates a
 * record and binds its fields through AddParameters; CountByEventType,
 * GetLastCreatedAtUtcByEventType and GetRecent read rows back, with ReadRecord mapping columns by
 * position, and Clear empties the table. Timestamps are stored as text, so every ordering by
 * CreatedAtUtc is a text ordering.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace MelriVel.Data
{
	public class MelriVelAlertRecord
	{
		private const string TABLE_NAME = "MelriVelAlerts";
		/// <summary>
		/// Covers queries that filter by EventType and sort by CreatedAtUtc, as
		/// GetLastCreatedAtUtcByEventType does.
		/// </summary>
		private const string EVENT_TYPE_INDEX_NAME = "idx_MelriVelAlerts_event_type_created_at";
		/// <summary>
		/// Serves GetRecent, which sorts every row by CreatedAtUtc without filtering.
		/// </summary>
		private const string CREATED_AT_INDEX_NAME = "idx_MelriVelAlerts_created_at";

		/// <summary>
		/// Known EventType values; Insert accepts any non-blank event type, not only these two.
		/// </summary>
		public const string EVENT_TYPE_BLUEPRINT_CONFIG_DRIFT = "BLUEPRINT_CONFIG_DRIFT";
		public const string EVENT_TYPE_CRITICAL_INFRASTRUCTURE_FAILURE = "CRITICAL_INFRASTRUCTURE_FAILURE";

		public long Id { get; set; }
		/// <summary>
		/// Every string field defaults to empty, so the NOT NULL columns accept a record that fills
		/// only the fields relevant to its event type.
		/// </summary>
		public string EventType { get; set; } = string.Empty;
		public string BlueprintId { get; set; } = string.Empty;
		public long BotId { get; set; }
		public string BotConfigHash { get; set; } = string.Empty;
		public string DetectedAtUtc { get; set; } = string.Empty;
		public string DriftReasonCode { get; set; } = string.Empty;
		public string DriftReasonDetail { get; set; } = string.Empty;
		public string FailureType { get; set; } = string.Empty;
		public string Detail { get; set; } = string.Empty;
		public string PayloadJson { get; set; } = string.Empty;
		public string CreatedAtUtc { get; set; } = string.Empty;

		/*
		 *
		 *	Initialize central MelriVel alert storage.
		 *
		 */
		public static void Init( string connectionString )
		{
			// Every other method reaches the database through Init first, so a blank connection
			// string fails here with a DataIntegrityException before any connection is opened.
			if( string.IsNullOrWhiteSpace( connectionString ) )
			{
				throw new DataIntegrityException( "MelriVel alert storage requires a connection string." );
			}

			using( var connection = new SqliteConnection( connectionString ) )
			{
				connection.Open();

				// The table and both indexes are created in one transaction; if any statement
				// throws, Commit is never reached and disposal rolls all of them back.
				using( var transaction = connection.BeginTransaction() )
				using( var command = connection.CreateCommand() )
				{
					command.Transaction = transaction;
					command.CommandText =
						@"CREATE TABLE IF NOT EXISTS MelriVelAlerts
						(
							Id INTEGER PRIMARY KEY AUTOINCREMENT,
							EventType TEXT NOT NULL,
							BlueprintId TEXT NOT NULL,
							BotId INTEGER NOT NULL,
							BotConfigHash TEXT NOT NULL,
							DetectedAtUtc TEXT NOT NULL,
							DriftReasonCode TEXT NOT NULL,
							DriftReasonDetail TEXT NOT NULL,
							FailureType TEXT NOT NULL,
							Detail TEXT NOT NULL,
							PayloadJson TEXT NOT NULL,
							CreatedAtUtc TEXT NOT NULL
						)";
					command.ExecuteNonQuery();

					using( var eventIndexCommand = connection.CreateCommand() )
					{
						eventIndexCommand.Transaction = transaction;
						eventIndexCommand.CommandText =
							@$"CREATE INDEX IF NOT EXISTS {EVENT_TYPE_INDEX_NAME}
							ON {TABLE_NAME}( EventType, CreatedAtUtc )";
						eventIndexCommand.ExecuteNonQuery();
					}

					using( var createdIndexCommand = connection.CreateCommand() )
					{
						createdIndexCommand.Transaction = transaction;
						createdIndexCommand.CommandText =
							@$"CREATE INDEX IF NOT EXISTS {CREATED_AT_INDEX_NAME}
							ON {TABLE_NAME}( CreatedAtUtc )";
						createdIndexCommand.ExecuteNonQuery();
						// Commit sits inside the last index block so it runs only after all three
						// statements have succeeded.
						transaction.Commit();
					}
				}
			}
		}

		/*
		 *
		 *	Insert MelriVel alert record.
		 *
		 */
		public static bool Insert( MelriVelAlertRecord record, string connectionString )
		{
			// Validation comes before Init, so an invalid record throws without touching the
			// database.
			ValidateRecord( record );
			Init( connectionString );

			using( var connection = new SqliteConnection( connectionString ) )
			{
				connection.Open();

				using( var transaction = connection.BeginTransaction() )
				using( var command = connection.CreateCommand() )
				{
					command.Transaction = transaction;
					command.CommandText =
						@"INSERT INTO MelriVelAlerts
						(EventType, BlueprintId, BotId, BotConfigHash, DetectedAtUtc, DriftReasonCode, DriftReasonDetail, FailureType, Detail, PayloadJson, CreatedAtUtc)
						VALUES
						(@EventType, @BlueprintId, @BotId, @BotConfigHash, @DetectedAtUtc, @DriftReasonCode, @DriftReasonDetail, @FailureType, @Detail, @PayloadJson, @CreatedAtUtc)";

					AddParameters( command, record );
					int rows = command.ExecuteNonQuery();
					transaction.Commit();
					// True only when exactly one row was inserted; database errors surface as
					// exceptions.
					return rows == 1;
				}
			}
		}

		/*
		 *
		 *	Count saved MelriVel alerts by event type.
		 *
		 */
		public static long CountByEventType( string eventType, string connectionString )
		{
			Init( connectionString );

			using( var connection = new SqliteConnection( connectionString ) )
			{
				connection.Open();

				using( var command = connection.CreateCommand() )
				{
					command.CommandText = $@"SELECT COUNT(*) FROM {TABLE_NAME} WHERE EventType = @EventType";
					command.Parameters.Add( "@EventType", SqliteType.Text ).Value = eventType;

					// SQLite returns COUNT(*) as a 64-bit integer, which the cast unboxes; an
					// event type with no rows counts as 0.
					return ( long ) ( command.ExecuteScalar() ?? 0L );
				}
			}
		}

		/*
		 *
		 *	Get the newest saved MelriVel alert created timestamp by event type.
		 *
		 */
		public static string GetLastCreatedAtUtcByEventType( string eventType, string connectionString )
		{
			Init( connectionString );

			using( var connection = new SqliteConnection( connectionString ) )
			{
				connection.Open();

				using( var command = connection.CreateCommand() )
				{
					// Newest here means greatest as text, which matches time only when all values
					// share one sortable format such as ISO 8601; Id DESC picks the later insert
					// among equal timestamps.
					command.CommandText =
						@$"SELECT CreatedAtUtc
						FROM {TABLE_NAME}
						WHERE EventType = @EventType
						ORDER BY CreatedAtUtc DESC, Id DESC
						LIMIT 1";
					command.Parameters.Add( "@EventType", SqliteType.Text ).Value = eventType;

					object? value = command.ExecuteScalar();
					// Returns null when no alert of this type exists, so callers must check before
					// parsing the value.
					return value == null || value == DBNull.Value
						? null!
						: Convert.ToString( value, CultureInfo.InvariantCulture )!;
				}
			}
		}

		/*
		 *
		 *	Get recent MelriVel alerts.
		 *
		 */
		public static List<MelriVelAlertRecord> GetRecent( string connectionString, int limit )
		{
			Init( connectionString );

			// Init has already run, so even a zero or negative limit ensures the table exists
			// before the empty list is returned.
			if( limit <= 0 )
			{
				return new List<MelriVelAlertRecord>();
			}

			// Caps each call at 100 rows: a limit of 250 reads 100, a limit of 5 reads 5.
			int safeLimit = Math.Min( limit, 100 );

			using( var connection = new SqliteConnection( connectionString ) )
			{
				connection.Open();

				using( var command = connection.CreateCommand() )
				{
					// The column order here must match the ordinals used in ReadRecord.
					command.CommandText =
						@$"SELECT Id, EventType, BlueprintId, BotId, BotConfigHash, DetectedAtUtc, DriftReasonCode, DriftReasonDetail, FailureType, Detail, PayloadJson, CreatedAtUtc
						FROM {TABLE_NAME}
						ORDER BY CreatedAtUtc DESC, Id DESC
						LIMIT @Limit";
					command.Parameters.Add( "@Limit", SqliteType.Integer ).Value = safeLimit;

					using( var reader = command.ExecuteReader() )
					{
						var records = new List<MelriVelAlertRecord>();

						while( reader.Read() )
						{
							records.Add( ReadRecord( reader ) );
						}

						return records;
					}
				}
			}
		}

		/*
		 *
		 *	Clear all MelriVel alert records.
		 *
		 */
		public static void Clear( string connectionString )
		{
			Init( connectionString );

			using( var connection = new SqliteConnection( connectionString ) )
			{
				connection.Open();

				using( var command = connection.CreateCommand() )
				{
					// Removes rows only; the table and indexes stay, and because Id uses
					// AUTOINCREMENT, later inserts still get Ids higher than any cleared row.
					command.CommandText = $@"DELETE FROM {TABLE_NAME}";
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Only EventType, CreatedAtUtc and PayloadJson are required, and whitespace-only counts as
		/// missing; all other columns accept empty strings.
		/// </summary>
		private static void ValidateRecord( MelriVelAlertRecord record )
		{
			if( record == null )
			{
				throw new DataIntegrityException( "MelriVel alert record cannot be null." );
			}

			if( string.IsNullOrWhiteSpace( record.EventType ) )
			{
				throw new DataIntegrityException( "MelriVel alert record requires EventType." );
			}

			if( string.IsNullOrWhiteSpace( record.CreatedAtUtc ) )
			{
				throw new DataIntegrityException( "MelriVel alert record requires CreatedAtUtc." );
			}

			if( string.IsNullOrWhiteSpace( record.PayloadJson ) )
			{
				throw new DataIntegrityException( "MelriVel alert record requires PayloadJson." );
			}
		}

		/// <summary>
		/// Parameter names must match the placeholders in Insert's SQL; every field is bound,
		/// including ones a given event type leaves empty.
		/// </summary>
		private static void AddParameters( SqliteCommand command, MelriVelAlertRecord record )
		{
			command.Parameters.Add( "@EventType", SqliteType.Text ).Value = record.EventType;
			command.Parameters.Add( "@BlueprintId", SqliteType.Text ).Value = record.BlueprintId;
			command.Parameters.Add( "@BotId", SqliteType.Integer ).Value = record.BotId;
			command.Parameters.Add( "@BotConfigHash", SqliteType.Text ).Value = record.BotConfigHash;
			command.Parameters.Add( "@DetectedAtUtc", SqliteType.Text ).Value = record.DetectedAtUtc;
			command.Parameters.Add( "@DriftReasonCode", SqliteType.Text ).Value = record.DriftReasonCode;
			command.Parameters.Add( "@DriftReasonDetail", SqliteType.Text ).Value = record.DriftReasonDetail;
			command.Parameters.Add( "@FailureType", SqliteType.Text ).Value = record.FailureType;
			command.Parameters.Add( "@Detail", SqliteType.Text ).Value = record.Detail;
			command.Parameters.Add( "@PayloadJson", SqliteType.Text ).Value = record.PayloadJson;
			command.Parameters.Add( "@CreatedAtUtc", SqliteType.Text ).Value = record.CreatedAtUtc;
		}

		/// <summary>
		/// Reads by position, so ordinals 0 through 11 follow GetRecent's SELECT list; the NOT NULL
		/// schema keeps GetString from meeting a NULL.
		/// </summary>
		private static MelriVelAlertRecord ReadRecord( SqliteDataReader reader )
		{
			return new MelriVelAlertRecord
			{
				Id = reader.GetInt64( 0 ),
				EventType = reader.GetString( 1 ),
				BlueprintId = reader.GetString( 2 ),
				BotId = reader.GetInt64( 3 ),
				BotConfigHash = reader.GetString( 4 ),
				DetectedAtUtc = reader.GetString( 5 ),
				DriftReasonCode = reader.GetString( 6 ),
				DriftReasonDetail = reader.GetString( 7 ),
				FailureType = reader.GetString( 8 ),
				Detail = reader.GetString( 9 ),
				PayloadJson = reader.GetString( 10 ),
				CreatedAtUtc = reader.GetString( 11 )
			};
		}
	}
}
