using MelriVel.Data;
using MelriVel.Data.Interfaces;

namespace MelriVel.Services
{
    /// <summary>
    /// Predictions kept in memory for a one-off analysis (no store is touched; connection names are
    /// ignored). Rules as BotTickerPrediction's: reads ordered by open time, and a fix sets the newest
    /// unsettled prediction (Actual 0) of each bot for the symbol.
    /// </summary>
    public class BotTickerPredictionServiceMemoryOnly : IBotTickerPrediction
    {
        private readonly List<BotTickerPrediction> records = new();
        private long nextId;

        public BotTickerPredictionServiceMemoryOnly(List<BotTickerPrediction>? seed)
        {
            if (seed != null) SaveAll(seed, null);
        }

        public List<BotTickerPrediction> FindAllForBot(string symbol_code, long botId, string? connectionName) =>
            records.Where(p => p.Symbol == symbol_code && p.BotId == botId).OrderBy(p => p.OpenTimeTicks)
                .Select(InMemoryServiceEntityClone.Clone).ToList();

        public int FixPastPredictionActuals(string symbol, decimal value, string? connectionName)
        {
            var newest = records.Where(p => p.Symbol == symbol && p.Actual == 0m)
                .GroupBy(p => p.BotId).Select(g => g.MaxBy(p => p.OpenTimeTicks)!).ToList();
            newest.ForEach(p => p.Actual = value);
            return newest.Count;
        }

        public bool SaveAll(List<BotTickerPrediction> recs, string? connectionName)
        {
            foreach (var rec in recs)
            {
                rec.Id = rec.Id == 0 ? ++nextId : rec.Id;
                nextId = Math.Max(nextId, rec.Id);
                records.RemoveAll(p => p.Id == rec.Id);
                records.Add(InMemoryServiceEntityClone.Clone(rec));
            }
            return true;
        }

        public int FixPastPredictionActualsBatch(Dictionary<string, decimal> symbolValues, string? connectionName) =>
            symbolValues.Sum(kv => FixPastPredictionActuals(kv.Key, kv.Value, connectionName));

        public Dictionary<string, List<BotTickerPrediction>> FindAllForBotGrouped(long botId, string? connectionName) =>
            records.Where(p => p.BotId == botId).OrderBy(p => p.OpenTimeTicks).Select(InMemoryServiceEntityClone.Clone)
                .GroupBy(p => p.Symbol).ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>Bot saves of a one-off analysis: nothing reads them back, so none is stored.</summary>
    public class TradeBotServiceMemoryOnly : ITradeBot
    {
        public bool Save(TradeBot bot, string connectionName) => true;
    }

    /// <summary>
    /// A bot's trade history kept in memory for a one-off analysis: a save with Id 0 adds a row under
    /// a new Id, any other replaces the row of that Id; reads are ordered by round.
    /// </summary>
    public class TradeBotHistoryServiceMemoryOnly : ITradeBotHistory
    {
        private readonly List<TradeBotHistory> rows = new();
        private long nextId;

        public TradeBotHistoryServiceMemoryOnly(List<TradeBotHistory>? seed)
        {
            seed?.ForEach(h => Save(h, string.Empty));
        }

        public List<TradeBotHistory> GetAllForBot(long tradeBotId, string connectionString) =>
            rows.Where(h => h.TradeBotId == tradeBotId).OrderBy(h => h.Round).Select(InMemoryServiceEntityClone.Clone).ToList();

        public bool Save(TradeBotHistory history, string connectionString)
        {
            history.Id = history.Id == 0 ? ++nextId : history.Id;
            nextId = Math.Max(nextId, history.Id);
            rows.RemoveAll(h => h.Id == history.Id);
            rows.Add(InMemoryServiceEntityClone.Clone(history));
            return true;
        }
    }
}
