namespace MelriVel.Data.Interfaces
{
    /// <summary>Where a bot's state is saved (the store, or memory for one-off analyses).</summary>
    public interface ITradeBot
    {
        bool Save(TradeBot bot, string connectionName);
    }

    /// <summary>Where a bot's trade history is read and written.</summary>
    public interface ITradeBotHistory
    {
        List<TradeBotHistory> GetAllForBot(long tradeBotId, string connectionString);
        bool Save(TradeBotHistory history, string connectionString);
    }

    /// <summary>The candle history of a symbol.</summary>
    public interface ISymbolHistory
    {
        Task<List<SymbolHistory>> LookupSymbolHistoryAsync(string symbol, string dbConnectionString);
    }

    /// <summary>Where a bot's predictions are read and written.</summary>
    public interface IBotTickerPrediction
    {
        List<BotTickerPrediction> FindAllForBot(string symbol_code, long botId, string? connectionName);
        int FixPastPredictionActuals(string symbol, decimal value, string? connectionName);
        bool SaveAll(List<BotTickerPrediction> recs, string? connectionName);
        int FixPastPredictionActualsBatch(Dictionary<string, decimal> symbolValues, string? connectionName);
        Dictionary<string, List<BotTickerPrediction>> FindAllForBotGrouped(long botId, string? connectionName);
    }
}
