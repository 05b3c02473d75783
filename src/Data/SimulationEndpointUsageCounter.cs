using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Timers;

using MelriVel.Services;

using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;



namespace MelriVel.Data {
	// Built-in database-backed counter for calls to endpoints that run
	// a full simulation (currently /run_sample). Persists the total
	// number of times such endpoint has been invoked, plus a timestamp
	// of the most recent call — stored in the companion SQLite database
	// as its own table (SimulationEndpointUsageCounter).
	public class SimulationEndpointUsageCounter {
		protected const string TABLE_NAME = "SimulationEndpointUsageCounter";
		public const string RUN_SAMPLE_COUNTER_KEY = "run_sample";

		public long Id{ get; set; }
		public string CounterKey{ get; set; } = string.Empty;
		public long CallCount{ get; set; }
		public string LastCalledTimestamp{ get; set; } = string.Empty;

		public SimulationEndpointUsageCounter() { }
		
		// Ensure the counter table exists (idempotent).
		public static void Init( string connectionString ) {
			var result = MelriVelage.EnityStoreCallBackResult<SimulationEndpointUsageCounter>(
				TABLE_NAME,
				connectionString,
				MelriVelage.GetDefaultPolicy(),
				( col ) => {
					col.Init();
					// The unique index on CounterKey is what the ON CONFLICT(CounterKey) clause in
					// Increment relies on; without it the upsert cannot resolve conflicts and
					// duplicate keys could accumulate.
					col.EnsureIndex("CREATE UNIQUE INDEX IF NOT EXISTS idx_SimulationEndpointUsageCounter_counterkey ON SimulationEndpointUsageCounter( CounterKey )");
					return new SimulationEndpointUsageCounter();
				});
		}

		// Look up the counter for a given counter key, or null if it has
		// never been incremented/recorded.
		public static SimulationEndpointUsageCounter GetByKey( string counterKey, string connectionString ) {
			// Keys that are null, empty or whitespace are rejected before any database work, so no
			// row is ever stored under such a key.
			ValidateCounterKey( counterKey );
			// Init runs on every lookup so a query against a fresh database finds an empty table
			// instead of failing.
			Init( connectionString );

			var result = MelriVelage.EnityStoreCallBackListResult<SimulationEndpointUsageCounter>(
				TABLE_NAME,
				connectionString,
				MelriVelage.GetDefaultPolicy(),
				( col ) => col.Query(
					"WHERE CounterKey = @CounterKey LIMIT 1",
					new Dictionary<string, object?>{
						{ "CounterKey", counterKey }
					})
				);

			// Returns null when no row matches.
			return result.FirstOrDefault();
		}

		// Atomically increments the call counter for a given counter key,
		// creating it on first use, and stamps LastCalledTimestamp with the
		// supplied timestamp (defaults to the current UTC time, in ISO 8601
		// format).
		//
		// Atomicity is provided by an INSERT ... ON CONFLICT DO UPDATE
		// statement issued directly via SqliteCommand (rather than a
		// SELECT-then-write through SqliteCollection).
		public static bool Increment(
			string counterKey,
			string connectionString,
			string? timestamp = null
			)
		{
			ValidateCounterKey( counterKey );
			Init( connectionString );

			// A null, empty or whitespace timestamp falls back to round-trip "O" format, e.g.
			// 2024-05-01T12:00:00.0000000Z; any other supplied string is stored unchanged.
			var effectiveTimestamp = string.IsNullOrWhiteSpace( timestamp ) ?
				DateTime.UtcNow.ToString( "O" ) : timestamp!;

			using var connection = new SqliteConnection( connectionString );
			connection.Open();

			using var transaction = connection.BeginTransaction();
			using var command = connection.CreateCommand();
			command.Transaction = transaction;
			command.CommandText =
				@"INSERT INTO SimulationEndpointUsageCounter (CounterKey, CallCount, LastCalledTimestamp)
				VALUES (@CounterKey, 1, @LastCalledTimestamp)
				ON CONFLICT(CounterKey) DO UPDATE SET
					CallCount = CallCount + 1,
					LastCalledTimestamp = excluded.LastCalledTimestamp;";

			command.Parameters.Add( "@CounterKey", SqliteType.Text ).Value = counterKey;
			command.Parameters.Add( "@LastCalledTimestamp", SqliteType.Text ).Value = effectiveTimestamp;

			// With ON CONFLICT DO UPDATE, SQLite reports one changed row for both the insert and
			// the update path, so a successful call returns true either way.
			var rowsAffected = command.ExecuteNonQuery();
			transaction.Commit();

			return rowsAffected > 0;
		}

		/// <summary>
		/// Deletes every counter, not only the one for run_sample.
		/// </summary>
		public static void Clear( string connectionString ) {
			Init( connectionString );

			MelriVelage.EnityStoreCallBackListResult<SimulationEndpointUsageCounter>(
				TABLE_NAME,
				connectionString,
				MelriVelage.GetDefaultPolicy(),
				( col ) => {
					col.DeleteAll();
					return new List<SimulationEndpointUsageCounter>();
				});
		}

		private static void ValidateCounterKey( string counterKey ) {
			if( string.IsNullOrWhiteSpace( counterKey ) ) {
				throw new DataIntegrityException( "Simulation endpoint usage counter requires a non-empty CounterKey." );
			}
		}

	}
	
	
}
