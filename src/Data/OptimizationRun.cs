/*
 * Tracks an optimization run's status and progress for a bot: combinations done out of the total,
 * and the current fold out of the fold count. Status starts Running and is meant to take one of
 * the four status constants. Start, finish and error values are plain strings. GetById and
 * GetLatest each read at most one row and return null when none is found.
 */
using System.Collections.Generic;
using System.Linq;
using MelriVel.Services;

namespace MelriVel.Data
{
    public class OptimizationRun
    {
        protected const string TABLE_NAME = "OptimizationRun";

        public const string STATUS_RUNNING = "Running";
        public const string STATUS_COMPLETED = "Completed";
        public const string STATUS_CANCELLED = "Cancelled";
        public const string STATUS_FAILED = "Failed";

        public long Id { get; set; }
        public long BotId { get; set; }
        /// <summary>
        /// Stored as free text, so any string other than the four constants is kept as it is.
        /// </summary>
        public string Status { get; set; } = STATUS_RUNNING;
        public long TotalCombinations { get; set; }
        public long CompletedCombinations { get; set; }
        public long FoldCount { get; set; }
        public long CurrentFold { get; set; }
        public string RequestJson { get; set; } = string.Empty;
        /// <summary>
        /// Both times stay empty strings until a caller sets them; no date format is enforced here.
        /// </summary>
        public string StartedAtUtc { get; set; } = string.Empty;
        public string FinishedAtUtc { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;

        public static void Init(string connectionName)
        {
            MelriVelage.EnityStoreCallBackResult(
                TABLE_NAME,
                connectionName,
                MelriVelage.GetDefaultPolicy(),
                (SqliteCollection<OptimizationRun> col) =>
                {
                    col.Init();
                    // The BotId index serves lookups of runs by bot.
                    col.EnsureIndex("CREATE INDEX IF NOT EXISTS idx_OptimizationRun_BotId ON OptimizationRun( BotId )");
                    return new OptimizationRun { Id = 0 };
                });
        }

        public static bool Save(OptimizationRun run, string connectionName) =>
            MelriVelage.EnitySave(run, TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy());

        /// <summary>
        /// Returns null when no run has this Id or the list call yields null.
        /// </summary>
        public static OptimizationRun? GetById(long id, string connectionName)
        {
            var list = MelriVelage.EnityStoreCallBackListResult(
                TABLE_NAME,
                connectionName,
                MelriVelage.GetDefaultPolicy(),
                (SqliteCollection<OptimizationRun> col) => col.Query("WHERE Id = @Id LIMIT 1", new Dictionary<string, object> { { "Id", id } }));
            return list?.FirstOrDefault();
        }

        /// <summary>
        /// The run with the highest Id is taken as the latest, whatever its StartedAtUtc.
        /// </summary>
        public static OptimizationRun? GetLatest(string connectionName)
        {
            var list = MelriVelage.EnityStoreCallBackListResult(
                TABLE_NAME,
                connectionName,
                MelriVelage.GetDefaultPolicy(),
                (SqliteCollection<OptimizationRun> col) => col.Query("ORDER BY Id DESC LIMIT 1", new Dictionary<string, object>()));
            return list?.FirstOrDefault();
        }
    }
}
