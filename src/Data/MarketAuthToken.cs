/*
 * Stores a market's auth token, token secret and account key, one row per market key in practice.
 * Save deletes every row for the market before writing the new token, and GetByMarket reads the
 * highest-Id row. Together these mean a read returns the last token saved. Init, GetByMarket, Save
 * and Clear call Init first so the table and index exist before use. Touch does not call Init; it
 * stamps the last-used time and saves the given object as it is.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace MelriVel.Data
{
    public class MarketAuthToken
    {
        protected const string TABLE_NAME = "MarketAuthToken";

        public long Id { get; set; }
        public string MarketKey { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public string TokenSecret { get; set; } = string.Empty;
        public string AccountIdKey { get; set; } = string.Empty;
        public long ObtainedAtUtcTicks { get; set; }
        public long LastUsedUtcTicks { get; set; }

        /// <summary>
        /// Both tick values are read as UTC; a value never set (0) yields DateTime.MinValue.
        /// </summary>
        public DateTime GetObtainedAtUtc() => new DateTime(ObtainedAtUtcTicks, DateTimeKind.Utc);
        public DateTime GetLastUsedUtc() => new DateTime(LastUsedUtcTicks, DateTimeKind.Utc);

        public static void Init(string connectionString)
        {
            Services.MelriVelage.EnityStoreCallBackResult(
                TABLE_NAME,
                connectionString,
                Services.MelriVelage.GetDefaultPolicy(),
                (Services.SqliteCollection<MarketAuthToken> col) =>
                {
                    col.Init();
                    col.EnsureIndex(
                        "CREATE INDEX IF NOT EXISTS idx_MarketAuthToken_market ON MarketAuthToken( MarketKey )");
                    return new MarketAuthToken();
                });
        }

        public static MarketAuthToken GetByMarket(string marketKey, string connectionString)
        {
            Init(connectionString);
            var list = Services.MelriVelage.EnityStoreCallBackListResult(
                TABLE_NAME,
                connectionString,
                Services.MelriVelage.GetDefaultPolicy(),
                (Services.SqliteCollection<MarketAuthToken> col) => col.Query(
                    "WHERE MarketKey = @market ORDER BY Id DESC LIMIT 1",
                    new Dictionary<string, object> { ["market"] = marketKey }));
            // Returns null when the market has no stored token.
            return list != null && list.Count > 0 ? list[0] : null;
        }

        public static bool Save(MarketAuthToken token, string connectionString)
        {
            Init(connectionString);
            // Clearing first leaves at most the one new row for this market.
            Clear(token.MarketKey, connectionString);
            // The Id is reset to 0 before saving, after this market's rows have been deleted.
            token.Id = 0;
            return Services.MelriVelage.EnitySave(token, TABLE_NAME, connectionString, Services.MelriVelage.GetDefaultPolicy());
        }

        public static void Clear(string marketKey, string connectionString)
        {
            Init(connectionString);
            Services.MelriVelage.EnityStoreCallBackListResult(
                TABLE_NAME,
                connectionString,
                Services.MelriVelage.GetDefaultPolicy(),
                (Services.SqliteCollection<MarketAuthToken> col) =>
                {
                    col.DeleteWhere(
                        "WHERE MarketKey = @market",
                        new SqliteParameter("@market", marketKey));
                    // The delete yields nothing; the empty list only meets the callback's list
                    // return type.
                    return new List<MarketAuthToken>();
                });
        }

        /// <summary>
        /// Keeps the token's Id, so the token should come from GetByMarket or Save rather than be
        /// built fresh.
        /// </summary>
        public static void Touch(MarketAuthToken token, string connectionString)
        {
            token.LastUsedUtcTicks = DateTime.UtcNow.Ticks;
            Services.MelriVelage.EnitySave(token, TABLE_NAME, connectionString, Services.MelriVelage.GetDefaultPolicy());
        }
    }
}
