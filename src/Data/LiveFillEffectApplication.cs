/*
 * Persists one row per applied effect key, with the UTC ticks at which it was applied. Init
 * creates the table and a unique index on EffectKey, so each key can be recorded only once and a
 * second insert for the same key fails.
 */
using System.Data.Common;
using MelriVel.Services;

namespace MelriVel.Data
{
    public class LiveFillEffectApplication
    {
        private const string TABLE_NAME = "LiveFillEffectApplication";

        internal static string TableName => TABLE_NAME;

        public long Id { get; set; }
        public string EffectKey { get; set; } = string.Empty;
        public long AppliedUtcTicks { get; set; }

        public static void Init( string connectionString )
        {
            MelriVelage.EnityStoreCallBackResult<LiveFillEffectApplication>( TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), ( col ) =>
            {
                col.Init();
                col.EnsureIndex( "CREATE UNIQUE INDEX IF NOT EXISTS idx_LiveFillEffectApplication_EffectKey ON LiveFillEffectApplication(EffectKey)" );

                return new LiveFillEffectApplication();
            });
        }
    }
}
