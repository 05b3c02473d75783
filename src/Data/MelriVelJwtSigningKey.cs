/*
 * Reads and writes one signing-key row, always addressed by SINGLETON_ID, through the MelriVelage
 * store for setup and lookup and through a direct SQLite upsert for saving.
 */
using MelriVel.Services;
using Microsoft.Data.Sqlite;
using System.Data.Common;

namespace MelriVel.Data
{
	/// <summary>
	/// Persisted JWT signing material, kept in a single row so the same key
	/// is reused across restarts.
	/// </summary>
	public class MelriVelJwtSigningKey
	{
		protected const string TABLE_NAME = "MelriVelJwtSigningKey";
		/// <summary>
		/// Every read and write targets this one Id, and new instances default to it.
		/// </summary>
		private const long SINGLETON_ID = 57;

		public long Id { get; set; } = SINGLETON_ID;
		public string KeyMaterial { get; set; } = string.Empty;
		public string CreatedUtc { get; set; } = string.Empty;

		public static void Init(string connectionString)
		{
			_ = MelriVelage.EnityStoreCallBackResult<MelriVelJwtSigningKey>(
				TABLE_NAME,
				connectionString,
				MelriVelage.GetDefaultPolicy(),
				col =>
				{
					col.Init();
					// The unique index on Id gives the ON CONFLICT(Id) clause in Save a constraint
					// to resolve against.
					col.EnsureIndex("CREATE UNIQUE INDEX IF NOT EXISTS idx_MelriVelJwtSigningKey_Id ON MelriVelJwtSigningKey( Id )");
					return new MelriVelJwtSigningKey();
				});
		}

		public static MelriVelJwtSigningKey? Get(string connectionString)
		{
			Init(connectionString);
			return MelriVelage.EnityStoreCallBackResult<MelriVelJwtSigningKey>(
				TABLE_NAME,
				connectionString,
				MelriVelage.GetDefaultPolicy(),
				col => col.FindById(SINGLETON_ID));
		}

		public static bool Save(string keyMaterial, string connectionString)
		{
			// Empty or whitespace key material is rejected before any database work, so a blank
			// key is never written.
			if (string.IsNullOrWhiteSpace(keyMaterial))
			{
				throw new DataIntegrityException("JWT signing key material cannot be empty.");
			}

			Init(connectionString);
			using SqliteConnection conn = new(connectionString);
			conn.Open();
			using SqliteCommand cmd = conn.CreateCommand();
			// The first save inserts the row. Later saves replace only KeyMaterial, so CreatedUtc
			// keeps the time of the first insert.
			cmd.CommandText = @"INSERT INTO MelriVelJwtSigningKey (Id, KeyMaterial, CreatedUtc)
				VALUES (@Id, @KeyMaterial, @CreatedUtc)
				ON CONFLICT(Id) DO UPDATE SET
					KeyMaterial = excluded.KeyMaterial;";
			_ = cmd.Parameters.Add("@Id", SqliteType.Integer).Value = SINGLETON_ID;
			_ = cmd.Parameters.Add("@KeyMaterial", SqliteType.Text).Value = keyMaterial;
			// "O" writes the UTC time in round-trip ISO 8601 form.
			_ = cmd.Parameters.Add("@CreatedUtc", SqliteType.Text).Value = DateTime.UtcNow.ToString("O");
			return cmd.ExecuteNonQuery() > 0;
		}
	}
}
