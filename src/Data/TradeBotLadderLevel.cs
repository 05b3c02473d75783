/*
 * Persists the price levels of a trading bot's ladder; each level is a buy or sell at a price and
 * quantity that moves through the Pending, Filled and Cancelled states. All storage goes through
 * MelriVelage helpers with the default policy against the TradeBotLadderLevel table. Reads of
 * pending levels are filtered by bot, and optionally by side, and ordered by CreatedRound then Id.
 * Cancellation builds on those reads by rewriting each pending row's State and saving the rows one
 * at a time.
 */
using System.Collections.Generic;
using MelriVel.Services;
using Microsoft.Data.Sqlite;

namespace MelriVel.Data
{
    public class TradeBotLadderLevel
    {
        protected const string TABLE_NAME = "TradeBotLadderLevel";

        /// <summary>
        /// These are the stored text values for Side and State. Queries compare them exactly, so
        /// rows must be written with these constants to be found.
        /// </summary>
        public const string SIDE_BUY = "Buy";
        public const string SIDE_SELL = "Sell";
        public const string STATE_PENDING = "Pending";
        public const string STATE_FILLED = "Filled";
        public const string STATE_CANCELLED = "Cancelled";
        
        internal static string TableName
        {
            get
            {
                return TABLE_NAME;
            }
        }

        public long Id { get; set; }
        public long BotId { get; set; }
        public string Side { get; set; } = string.Empty;
        public decimal LevelPrice { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>
        /// New levels start as Pending, so an object saved without setting State is picked up by
        /// the pending queries.
        /// </summary>
        public string State { get; set; } = STATE_PENDING;
        /// <summary>
        /// This is the primary ordering key for the pending queries: levels from earlier rounds
        /// come first, and Id breaks ties.
        /// </summary>
        public long CreatedRound { get; set; }

        /// <summary>
        /// Sets up the table through col.Init and adds two indexes that match the (BotId, State)
        /// and (BotId, Side, State) filters used below. The placeholder object returned from the
        /// callback is ignored.
        /// </summary>
        public static void Init(string connectionString)
        {
            MelriVelage.EnityStoreCallBackResult<TradeBotLadderLevel>(
                TABLE_NAME,
                connectionString,
                MelriVelage.GetDefaultPolicy(),
                (col) =>
                {
                    col.Init();
                    col.EnsureIndex("CREATE INDEX IF NOT EXISTS idx_TradeBotLadderLevel_BotState ON TradeBotLadderLevel( BotId, State )");
                    col.EnsureIndex("CREATE INDEX IF NOT EXISTS idx_TradeBotLadderLevel_BotSideState ON TradeBotLadderLevel( BotId, Side, State )");
                    return new TradeBotLadderLevel() { Id = 0 };
                });
        }

        public static bool Save(TradeBotLadderLevel level, string connectionString)
        {
            return MelriVelage.EnitySave(level, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy());
        }

        public static bool InsertBulk(List<TradeBotLadderLevel> records, string connectionString)
        {
            return MelriVelage.EnityInsertBulk(records, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), false);
        }

        /// <summary>
        /// Returns pending levels on both sides together. Use GetPendingForBotSide to restrict the
        /// result to Buy or Sell.
        /// </summary>
        public static List<TradeBotLadderLevel> GetPendingForBot(long botId, string connectionString)
        {
            return MelriVelage.EnityStoreCallBackListResult<TradeBotLadderLevel>(
                TABLE_NAME,
                connectionString,
                MelriVelage.GetDefaultPolicy(),
                (col) =>
                {
                    return col.Query(
                        "WHERE BotId = @BotId AND State = @State ORDER BY CreatedRound, Id",
                        new Dictionary<string, object>
                        {
                            { "BotId", botId },
                            { "State", STATE_PENDING }
                        });
                });
        }

        /// <summary>
        /// Returns every row in any state, for all bots. A null from the helper becomes an empty
        /// list.
        /// </summary>
        public static List<TradeBotLadderLevel> GetAll(string connectionString)
        {
            return MelriVelage.EnityStoreCallBackListResult<TradeBotLadderLevel>(
                TABLE_NAME,
                connectionString,
                MelriVelage.GetDefaultPolicy(),
                (col) =>
                {
                    return col.Query("ORDER BY CreatedRound, Id");
                }) ?? new List<TradeBotLadderLevel>();
        }

        public static List<TradeBotLadderLevel> GetPendingForBotSide(long botId, string side, string connectionString)
        {
            return MelriVelage.EnityStoreCallBackListResult<TradeBotLadderLevel>(
                TABLE_NAME,
                connectionString,
                MelriVelage.GetDefaultPolicy(),
                (col) =>
                {
                    return col.Query(
                        "WHERE BotId = @BotId AND Side = @Side AND State = @State ORDER BY CreatedRound, Id",
                        new Dictionary<string, object>
                        {
                            { "BotId", botId },
                            { "Side", side },
                            { "State", STATE_PENDING }
                        });
                });
        }

        /// <summary>
        /// Marks every Pending level of the bot on both sides as Cancelled. The rows are kept; only
        /// their State changes.
        /// </summary>
        public static void CancelPendingForBot(long botId, string connectionString)
        {
            CancelPending(botId, null, connectionString);
        }

        public static void CancelPendingForBotSide(long botId, string side, string connectionString)
        {
            CancelPending(botId, side, connectionString);
        }

        /// <summary>
        /// Deletes every row for all bots, not just one bot's ladder. The empty list returned from
        /// the callback is discarded.
        /// </summary>
        public static void Clear(string connectionString)
        {
            MelriVelage.EnityStoreCallBackListResult<TradeBotLadderLevel>(
                TABLE_NAME,
                connectionString,
                MelriVelage.GetDefaultPolicy(),
                (col) =>
                {
                    col.DeleteAll();
                    return new List<TradeBotLadderLevel>();
                });
        }

        /// <summary>
        /// A null or empty side selects both sides. Levels are updated with one Save call each, in
        /// query order. Each Save result is ignored, so the loop does not stop when a Save returns
        /// false.
        /// </summary>
        private static void CancelPending(long botId, string? side, string connectionString)
        {
            var levels = string.IsNullOrEmpty(side)
                ? GetPendingForBot(botId, connectionString)
                : GetPendingForBotSide(botId, side, connectionString);

            foreach (var level in levels)
            {
                level.State = STATE_CANCELLED;
                Save(level, connectionString);
            }
        }
    }
}
