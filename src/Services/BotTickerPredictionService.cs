using MelriVel.Data;
using MelriVel.Data.Interfaces;
using System.Collections.Concurrent;

namespace MelriVel.Services
{
    /// <summary>
    /// Every member forwards to the static method of the same name on BotTickerPrediction, passing
    /// its arguments through unchanged, so any rule on input, empty results or failures is the
    /// model's own.
    /// </summary>
    public class BotTickerPredictionService : IBotTickerPrediction
    {
        /// <summary>
        /// Finds all BotTickerPrediction records for a specific Bot AND Symbol.
        /// </summary>
        /// <param name="symbol_code">The symbol code to filter results.</param>
        /// <param name="botId">Bot identifier.</param>
        /// <param name="connectionName">Optional DB connection name.</param>
        /// <returns>A list of all matching BotTickerPrediction objects.</returns>
        public List<BotTickerPrediction> FindAllForBot(string symbol_code, long botId, string? connectionName)
        {
            // A null connectionName is forwarded as is; the model decides which connection that
            // selects.
            return BotTickerPrediction.FindAllForBot(symbol_code, botId, connectionName);
        }


        /// <summary>
        /// Sets the actual value for one symbol's past predictions and returns the count the model
        /// reports. The batch form takes a dictionary, so each symbol appears only once there.
        /// </summary>
        public int FixPastPredictionActuals(string symbol, decimal value, string? connectionName)
        {
            return BotTickerPrediction.FixPastPredictionActuals(symbol, value, connectionName);
        }

        /// <summary>
        /// Saves a batch of BotTickerPrediction records using the dedicated model method.
        /// </summary>
        /// <param name="recs">The list of BotTickerPrediction objects to save.</param>
        /// <param name="connectionName">The optional database connection name.</param>
        /// <returns>True if all operations succeed, otherwise false.</returns>
        public bool SaveAll(List<BotTickerPrediction> recs, string? connectionName)
        {
             // The operation is delegated to the model, keeping the service thin.
             return BotTickerPrediction.SaveAll(recs, connectionName);
        }

        /// <summary>
        /// Updates actual values for a batch of symbols.
        /// </summary>
        /// <param name="symbolValues">Dictionary of symbol -> actual value.</param>
        /// <param name="connectionName">Optional DB connection name.</param>
        /// <returns>Total rows updated.</returns>
        public int FixPastPredictionActualsBatch(Dictionary<string, decimal> symbolValues, string? connectionName)
        {
            // The result is whatever total the model returns for the whole dictionary; this layer
            // neither splits the work per symbol nor checks for an empty dictionary.
            return BotTickerPrediction.FixPastPredictionActualsBatch(symbolValues, connectionName);
        }

        /// <summary>
        /// Finds all BotTickerPrediction records for a specific Bot, grouped by symbol.
        /// </summary>
        /// <param name="botId">Bot identifier.</param>
        /// <param name="connectionName">Optional DB connection name.</param>
        /// <returns>Dictionary of symbol -> list of predictions.</returns>
        public Dictionary<string, List<BotTickerPrediction>> FindAllForBotGrouped(long botId, string? connectionName)
        {
            return BotTickerPrediction.FindAllForBotGrouped(botId, connectionName);
        }
    }
}
