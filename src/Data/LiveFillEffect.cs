/*
 * Defines a stored effect record that has a unique EffectKey, a type name, a versioned JSON
 * payload, a processing state and retry bookkeeping (attempt count, last error, created and
 * updated ticks). Init creates the table with indexes on the key, on state plus creation time, and
 * on receipt plus state. GetPending reads back the rows not marked Completed, oldest first.
 */
using System.Collections.Generic;
using System.Data.Common;
using MelriVel.Services;
using Microsoft.Data.Sqlite;

namespace MelriVel.Data
{
    public class LiveFillEffect
    {
        private const string TABLE_NAME = "LiveFillEffect";

        /// <summary>
        /// Values stored in State. New instances start as Pending, and GetPending's filter excludes
        /// only Completed, so Applying and Faulted rows are read back as well.
        /// </summary>
        public const string STATE_PENDING = "Pending";
        public const string STATE_APPLYING = "Applying";
        public const string STATE_COMPLETED = "Completed";
        public const string STATE_FAULTED = "Faulted";

        /// <summary>
        /// Type names for EffectType. The column is a plain string, and this class does not
        /// restrict it to these values.
        /// </summary>
        public const string TYPE_HISTORY_UPSERT = "HistoryUpsert";
        public const string TYPE_LADDER_LEVEL_FILLED = "LadderLevelFilled";
        public const string TYPE_LADDER_LEVELS_CANCEL = "LadderLevelsCancel";
        public const string TYPE_LADDER_LEVELS_REPLACE = "LadderLevelsReplace";
        public const string TYPE_GRID_LEVELS_REPLENISH = "GridLevelsReplenish";
        public const string TYPE_RECOVERED_FILL_HISTORY = "RecoveredFillHistory";

        internal static string TableName => TABLE_NAME;

        public long Id { get; set; }
        public string EffectKey { get; set; } = string.Empty;
        public long ReceiptId { get; set; }
        public long BotId { get; set; }
        public string SessionId { get; set; } = string.Empty;
        public string EffectType { get; set; } = string.Empty;
        public long PayloadVersion { get; set; } = 1;
        public string PayloadJson { get; set; } = string.Empty;
        public string State { get; set; } = STATE_PENDING;
        public long AttemptCount { get; set; }
        public string LastError { get; set; } = string.Empty;
        public long CreatedUtcTicks { get; set; }
        public long UpdatedUtcTicks { get; set; }

        public static void Init( string connectionString )
        {
            MelriVelage.EnityStoreCallBackResult<LiveFillEffect>( TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), ( col ) =>
            {
			    col.Init();
                // The unique EffectKey index makes a second row with an existing key fail to
                // insert. The other two indexes match GetPending's State filter with creation
                // ordering, and lookups by ReceiptId and State.
                col.EnsureIndex( "CREATE UNIQUE INDEX IF NOT EXISTS idx_LiveFillEffect_EffectKey ON LiveFillEffect(EffectKey)" );
                col.EnsureIndex( "CREATE INDEX IF NOT EXISTS idx_LiveFillEffect_StateCreated ON LiveFillEffect(State, CreatedUtcTicks)" );
                col.EnsureIndex( "CREATE INDEX IF NOT EXISTS idx_LiveFillEffect_ReceiptState ON LiveFillEffect(ReceiptId, State)" );

                return new LiveFillEffect();
            });
        }

        public static List<LiveFillEffect> GetPending( string connectionString )
        {
            return MelriVelage.EnityStoreCallBackListResult<LiveFillEffect>( TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), ( col ) =>
            {
                // Orders rows by CreatedUtcTicks, and Id breaks ties between rows created in the
                // same tick. A null result from the store call becomes an empty list.
                return col.Query( "WHERE State != @Completed ORDER BY CreatedUtcTicks, Id", new Dictionary<string, object>
                {
                    { STATE_COMPLETED, STATE_COMPLETED }
                } );
            } ) ?? new List<LiveFillEffect>();
        }
    }
}
