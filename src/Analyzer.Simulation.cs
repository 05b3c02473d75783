using MelriVel.Bots;
using MelriVel.Data;
using MelriVel.Data.Binance;
using MelriVel.Data.Interfaces;
using MelriVel.Services;
using MelriVel.ViewModels;
using Microsoft.ML;

namespace MelriVel
{
    /// <summary>The simulation side of the engine: scenario candles and one-off analyses of a bot.</summary>
    public partial class Analyzer
    {
        private readonly object scenarioCacheLock = new();

        /// <summary>
        /// The candles of a simulation scenario ("default" is ETH, the others the lower-case coin),
        /// read from the shipped CSVs (wwwroot/hist) on first use and kept in scenarioCache. An unknown
        /// scenario gives an empty list and is not cached.
        /// </summary>
        public Task<List<SymbolHistory>> GetScenario(string scenario)
        {
            lock (scenarioCacheLock)
            {
                if (!scenarioCache.TryGetValue(scenario, out var history))
                {
                    DateTime from = DateTime.MinValue, to = DateTime.MaxValue;
                    history = scenario switch
                    {
                        "default" => HistoricalDataSetFactory.GetEthHist(from, to),
                        "btc" => HistoricalDataSetFactory.GetBitcoinHist(from, to),
                        "ada" => HistoricalDataSetFactory.GetAdaHist(from, to),
                        "doge" => HistoricalDataSetFactory.GetDogeHist(from, to),
                        "ltc" => HistoricalDataSetFactory.GetLtcHist(from, to),
                        "sol" => HistoricalDataSetFactory.GetSolHist(from, to),
                        "xrp" => HistoricalDataSetFactory.GetXrpHist(from, to),
                        "xlm" => HistoricalDataSetFactory.GetXlmHist(from, to),
                        "shib" => HistoricalDataSetFactory.GetShibHist(from, to),
                        "trx" => HistoricalDataSetFactory.GetTrxHist(from, to),
                        _ => new List<SymbolHistory>()
                    };
                    if (history.Count > 0) scenarioCache[scenario] = history;
                }
                return Task.FromResult(history);
            }
        }

        /// <summary>
        /// One analysis of <paramref name="tradeBot"/> over <paramref name="history"/>, apart from the
        /// session: the candles are replayed round by round from the second open time on (so each round
        /// has a prior candle), each round calling GetNextMove on the candles so far with the given
        /// services, and its move is recorded in <paramref name="historyService"/>.
        /// </summary>
        public async Task RunAnalysis(TradeBot tradeBot, List<TradeBotIndicator> indicators, List<WatchedSymbol> symbols,
            List<SymbolHistory> history, string idleSymbol, IBotTickerPrediction predictionService, ITradeBot botService,
            ITradeBotHistory historyService, List<StepSignalViewModel>? signalCapture, List<BotTickerPrediction>? predictionCapture)
        {
            mlContext ??= new MLContext(ML_SEED);
            var accelerator = EnsureAcceleratorRuntime().Accelerator;
            var engine = new TradeBotBase(tradeBot);
            var bots = new List<TradeBot> { tradeBot };
            foreach (var time in history.Select(h => h.openTime).Distinct().Order().Skip(1).ToList())
            {
                var soFar = history.Where(h => h.openTime <= time).OrderBy(h => h.openTime).ToList();
                var symbolService = new SymbolHistoryCache(s => Task.FromResult(soFar.Where(h => h.Symbol == s).ToList()));
                var move = await GetNextMove(mlContext, accelerator, tradeBot, engine, idleSymbol, indicators, symbols, soFar, bots,
                    historyService, botService, predictionService, symbolService, dbConnectionString, dbSessionConnectionString, logger, false,
                    signalCapture: signalCapture, predictionCapture: predictionCapture);
                move.TradeBotId = tradeBot.Id;
                historyService.Save(move, dbSessionConnectionString);
            }
        }
    }
}
