/*
 * Holds the market migration cleanup work item. Id defaults to ACTIVE_WORK_ID, so new items share
 * that one row. State moves from Pending to Completed, and the row also tracks a step mask, an
 * attempt count, the last error, and created/updated ticks. Callers read the item with GetPending
 * and write changes back with Save.
 */
using System.Collections.Generic;
using System.Linq;
using MelriVel.Services;

namespace MelriVel.Data
{
    /// <summary>Single-row durable queue for market migration cleanup.</summary>
    public class MarketPurgeWork
    {
        private const string TABLE_NAME = "MarketPurgeWork";
        internal static string TableName => TABLE_NAME;

        public const string STATE_PENDING = "Pending";
        public const string STATE_COMPLETED = "Completed";
        /// <summary>
        /// The default Id for every new item, which keeps the queue to one row unless a caller sets
        /// another Id.
        /// </summary>
        public const int ACTIVE_WORK_ID = 1;

        public long Id { get; set; } = ACTIVE_WORK_ID;
        public string PreviousMarket { get; set; } = string.Empty;
        public string TargetMarket { get; set; } = string.Empty;
        /// <summary>
        /// New items start Pending; GetPending finds them only while State stays exactly this
        /// string.
        /// </summary>
        public string State { get; set; } = STATE_PENDING;
        public long CompletedStepMask { get; set; }
        public long AttemptCount { get; set; }
        public string LastError { get; set; } = string.Empty;
        public long CreatedUtcTicks { get; set; }
        public long UpdatedUtcTicks { get; set; }

        public static void Init(string connectionString)
        {
            MelriVelage.EnityStoreCallBackResult(
                TABLE_NAME,
                connectionString,
                MelriVelage.GetDefaultPolicy(),
                (SqliteCollection<MarketPurgeWork> col) =>
                {
                    col.Init();
                    // The State index serves the GetPending lookup.
                    col.EnsureIndex(
                        "CREATE INDEX IF NOT EXISTS idx_MarketPurgeWork_State ON MarketPurgeWork(State)");
                    return new MarketPurgeWork();
                });
        }

        /// <summary>
        /// Returns the lowest-Id Pending item, or null once the item is Completed or none exists.
        /// </summary>
        public static MarketPurgeWork GetPending(string connectionString) =>
            MelriVelage.EnityStoreCallBackResult(
                TABLE_NAME,
                connectionString,
                MelriVelage.GetDefaultPolicy(),
                (SqliteCollection<MarketPurgeWork> col) => col
                    .Query(
                        "WHERE State = @State ORDER BY Id LIMIT 1",
                        new Dictionary<string, object> { { "State", STATE_PENDING } })
                    .FirstOrDefault());

        /// <summary>
        /// Writes the item as given; callers set State, counters and ticks themselves.
        /// </summary>
        public static bool Save(MarketPurgeWork work, string connectionString) =>
            MelriVelage.EnitySave(work, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy());
    }
}
