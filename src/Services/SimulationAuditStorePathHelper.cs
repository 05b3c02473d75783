/*
 * Locates the SQLite file for simulation audit data and builds a connection string that opens it
 * read-write, creating the file if it is absent. The parent folder is created first.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace MelriVel.Services
{
    public static class SimulationAuditStorePathHelper
    {
        public const string DEFAULT_DATABASE_PATH =
            @"C:\MelriVelCo\Prod\org\agents\common\data\melrivel_sessions_database.db";

        /// <summary>
        /// A blank or whitespace override falls back to the fixed default. Any other override is
        /// made absolute, so a relative path resolves against the current working directory.
        /// </summary>
        public static string ResolveDatabasePath(string databasePathOverride = null)
        {
            if (!string.IsNullOrWhiteSpace(databasePathOverride))
            {
                return Path.GetFullPath(databasePathOverride);
            }

            return DEFAULT_DATABASE_PATH;
        }

        public static string BuildConnectionString(string databasePathOverride = null)
        {
            string databasePath = ResolveDatabasePath(databasePathOverride);
            string directory = Path.GetDirectoryName(databasePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                // SQLite can create the file but not its folder, so the folder is made first. The
                // call does nothing if the folder already exists.
                Directory.CreateDirectory(directory);
            }

            return new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
            }.ToString();
        }
    }

    /// <summary>
    /// Holds three optional callbacks named after insert and finalize stages. No code here calls
    /// them, and each stays null until assigned.
    /// </summary>
    internal sealed class SimulationAuditStoreTestHooks
    {
        public Action BeforePendingInsert { get; set; }
        public Action BeforeFinalizeSuccess { get; set; }
        public Action BeforeFinalizeFailure { get; set; }
    }
}
