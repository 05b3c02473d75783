/*
 * TradeBotService and TradeBotHistoryService pass each call straight to static methods on the data
 * types. FaultTrackingTradeBotHistoryService wraps any ITradeBotHistory so that no read or save
 * throws: it reports the failure through onFault and returns a harmless result instead.
 */
using MelriVel.Data;
using MelriVel.Data.Interfaces;

namespace MelriVel.Services
{
    /// <summary>Forwards to the TradeBot statics.</summary>
    public class TradeBotService : ITradeBot
    {
        public bool Save(TradeBot bot, string connectionName) => TradeBot.Save(bot, connectionName);
    }

    /// <summary>Forwards to the TradeBotHistory statics.</summary>
    public class TradeBotHistoryService : ITradeBotHistory
    {
        public List<TradeBotHistory> GetAllForBot(long tradeBotId, string connectionString) =>
            TradeBotHistory.GetAllForBot(tradeBotId, connectionString);

        public bool Save(TradeBotHistory history, string connectionString) =>
            TradeBotHistory.Save(history, connectionString);
    }

    /// <summary>
    /// Passes every call to the inner history service and reports a failed or throwing write, and a
    /// throwing read, to <c>onFault</c> instead of throwing.
    /// </summary>
    public class FaultTrackingTradeBotHistoryService(ITradeBotHistory inner, Action<string> onFault) : ITradeBotHistory
    {
        public List<TradeBotHistory> GetAllForBot(long tradeBotId, string connectionString)
        {
            try
            {
                return inner.GetAllForBot(tradeBotId, connectionString);
            }
            catch (Exception ex)
            {
                onFault($"history read for bot {tradeBotId}: {ex.Message}");
                // A fresh empty list, so a failed read looks like a bot with no history except for
                // the onFault report.
                return new List<TradeBotHistory>();
            }
        }

        public bool Save(TradeBotHistory history, string connectionString)
        {
            try
            {
                // A successful save returns at once, with no report.
                if (inner.Save(history, connectionString))
                {
                    return true;
                }
                // A plain false is reported without detail, and an exception adds its message;
                // both paths return false.
                onFault($"history save for bot {history.TradeBotId} round {history.Round}");
            }
            catch (Exception ex)
            {
                onFault($"history save for bot {history.TradeBotId} round {history.Round}: {ex.Message}");
            }
            return false;
        }
    }
}
