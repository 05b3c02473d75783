/*
 * Gives the bot code an interface for its pending ladder levels and one implementation that passes
 * every call straight to the matching static method of TradeBotLadderLevel with the connection
 * string it was given. The implementation keeps no state of its own, so all callers can share one
 * instance.
 */
using MelriVel.Data;

namespace MelriVel.Bots
{
    /// <summary>Where a bot's pending ladder levels live.</summary>
    public interface ILadderLevelStore
    {
        bool Save(TradeBotLadderLevel level, string connectionString);
        bool InsertBulk(List<TradeBotLadderLevel> levels, string connectionString);
        List<TradeBotLadderLevel> GetPendingForBot(long botId, string connectionString);
        void CancelPendingForBot(long botId, string connectionString);
        void CancelPendingForBotSide(long botId, string side, string connectionString);
    }

    /// <summary>The TradeBotLadderLevel table of the given (session) DB.</summary>
    public sealed class SqliteLadderLevelStore : ILadderLevelStore
    {
        /// <summary>
        /// One shared instance is enough: the class has no fields, and the DB each call uses comes
        /// from that call's connection string.
        /// </summary>
        public static readonly SqliteLadderLevelStore Instance = new();

        public bool Save(TradeBotLadderLevel level, string connectionString) => TradeBotLadderLevel.Save(level, connectionString);
        public bool InsertBulk(List<TradeBotLadderLevel> levels, string connectionString) => TradeBotLadderLevel.InsertBulk(levels, connectionString);
        public List<TradeBotLadderLevel> GetPendingForBot(long botId, string connectionString) => TradeBotLadderLevel.GetPendingForBot(botId, connectionString);
        public void CancelPendingForBot(long botId, string connectionString) => TradeBotLadderLevel.CancelPendingForBot(botId, connectionString);
        public void CancelPendingForBotSide(long botId, string side, string connectionString) => TradeBotLadderLevel.CancelPendingForBotSide(botId, side, connectionString);
    }
}
