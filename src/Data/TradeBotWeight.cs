/*
 * Stores a rebalancing bot's target allocation as per-symbol weights in basis points, and checks a
 * proposed set of weights. Persistence calls go through MelriVelage helpers against the
 * TradeBotWeight table, and Save refuses rows that lack a BotId or Symbol. Validate touches no
 * storage: it reports, as a message, the first rule that a weight list breaks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriVel.Services;
using Microsoft.Data.Sqlite;

namespace MelriVel.Data
{
    public class TradeBotWeight
    {
        protected const string TABLE_NAME = "TradeBotWeight";

        /// <summary>
        /// Maximum number of weight rows allowed for a Rebalance bot.
        /// </summary>
        public const long MAX_WEIGHTS = 8;

        /// <summary>
        /// Total weight in basis points (100% = 10000 bps).
        /// </summary>
        public const long TOTAL_BPS = 10000;

        public long Id { get; set; }
        public long BotId { get; set; }
        public string Symbol { get; set; }
        public long WeightBps { get; set; }

        public TradeBotWeight()
        {
            Id = 0;
            BotId = 0;
            Symbol = string.Empty;
            WeightBps = 0;
        }

        /// <summary>
        /// Creates the table through col.Init, plus an index on BotId that serves the per-bot reads
        /// and deletes. The placeholder returned from the callback is ignored.
        /// </summary>
        public static void Init(string connectionName)
        {
            MelriVelage.EnityStoreCallBackResult<TradeBotWeight>(
                TABLE_NAME,
                connectionName,
                MelriVelage.GetDefaultPolicy(),
                (col) =>
                {
                    col.Init();
                    col.EnsureIndex("CREATE INDEX IF NOT EXISTS idx_TradeBotWeight_BotId ON TradeBotWeight( BotId )");
                    return new TradeBotWeight() { Id = 0 };
                });
        }

        public static bool Save(TradeBotWeight weight, string connectionName)
        {
            // A row needs a positive BotId and a non-empty Symbol. Either failure throws, so
            // callers see an exception rather than a false result.
            if (weight.BotId <= 0)
            {
                throw new Exception("TradeBotWeight requires a valid BotId.");
            }

            if (string.IsNullOrEmpty(weight.Symbol))
            {
                throw new Exception("TradeBotWeight requires a Symbol.");
            }

            return MelriVelage.EnitySave<TradeBotWeight>(weight, TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy());
        }

        /// <summary>
        /// Returns a bot's weights in Id order. A null from the helper becomes an empty list.
        /// </summary>
        public static List<TradeBotWeight> GetAllForBot(long botId, string connectionName)
        {
            return MelriVelage.EnityStoreCallBackListResult<TradeBotWeight>(
                TABLE_NAME,
                connectionName,
                MelriVelage.GetDefaultPolicy(),
                (col) =>
                {
                    return col.Query(
                        "WHERE BotId = @BotId ORDER BY Id",
                        new Dictionary<string, object> { { "BotId", botId } }
                    );
                }) ?? new List<TradeBotWeight>();
        }

        public static List<TradeBotWeight> GetAll(string connectionName)
        {
            return MelriVelage.EnityStoreCallBackListResult<TradeBotWeight>(
                TABLE_NAME,
                connectionName,
                MelriVelage.GetDefaultPolicy(),
                (col) =>
                {
                    return col.Query("ORDER BY BotId, Id");
                }) ?? new List<TradeBotWeight>();
        }

        /// <summary>
        /// Deletes all weights for a bot.
        /// </summary>
        public static bool DeleteForBot(long botId, string connectionName)
        {
            // Each matching row is deleted by Id inside a single callback. The method returns true
            // whatever the count, including when the bot had no weights.
            MelriVelage.EnityStoreCallBackResult<TradeBotWeight>(
                TABLE_NAME,
                connectionName,
                MelriVelage.GetDefaultPolicy(),
                (col) =>
                {
                    foreach (var item in col.Query("WHERE BotId = @BotId", new Dictionary<string, object> { { "BotId", botId } }))
                    {
                        col.DeleteById(item.Id);
                    }

                    return new TradeBotWeight() { Id = 0 };
                });

            return true;
        }

        public static bool InsertBulk(List<TradeBotWeight> weights, string connectionName)
        {
            return MelriVelage.EnityInsertBulk<TradeBotWeight>(weights, TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), false);
        }

        /// <summary>
        /// Validates a rebalance weight set against weight rules and the provided watched symbol universe.
        /// Returns a human-readable error message, or null when the list is valid.
        /// </summary>
        public static string Validate(List<TradeBotWeight> weights, List<WatchedSymbol> watchedSymbols)
        {
            // The checks run in this order and stop at the first failure: a null or empty list,
            // more than MAX_WEIGHTS rows, a sum outside the tolerance, then symbol membership.
            if (weights == null || weights.Count == 0)
            {
                return "Rebalance requires at least one weight.";
            }

            if (weights.Count > MAX_WEIGHTS)
            {
                return $"Rebalance supports at most {MAX_WEIGHTS} weight rows, but {weights.Count} were provided.";
            }

            // The accepted sum is 9900 to 10100 inclusive, which is TOTAL_BPS plus or minus 100.
            // For example, three weights of 3333 sum to 9999 and pass, while 5000 + 4000 = 9000
            // fails.
            long total = weights.Sum(w => w.WeightBps);
            if (total < 9900 || total > 10100)
            {
                return $"Rebalance weights must sum to {TOTAL_BPS} bps (+/-100 tolerance), but they sum to {total}.";
            }

            // A null watchedSymbols skips the membership check entirely. Otherwise symbols are
            // matched case-insensitively, so 'btcusdt' passes when 'BTCUSDT' is watched.
            if (watchedSymbols != null)
            {
                var allowed = new HashSet<string>(watchedSymbols.Select(ws => ws.Symbol), StringComparer.OrdinalIgnoreCase);
                foreach (var weight in weights)
                {
                    if (!allowed.Contains(weight.Symbol))
                    {
                        return $"Rebalance weight symbol '{weight.Symbol}' is not in the watched symbols universe.";
                    }
                }
            }

            // null signals a valid list; any non-null return is an error message.
            return null;
        }
    }
}
