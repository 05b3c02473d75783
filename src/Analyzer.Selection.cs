/*
 * Picks a trading bot's move for each round and prepares or checks a session before it runs.
 * GetNextMove first scores the bot's previous move against the latest candle and updates its win
 * and round counters. It then runs predictions over a symbol set chosen by the round's work plan
 * and lets the bot choose to hold, swap, buy or just watch. Finally it stamps the move with its
 * round number and an open time. The validation helpers return the first error text found, or null
 * when the selection passes. The rebalance, buy-and-hold benchmark and sampling helpers fill
 * instance fields that later rounds read, and ConfigureSessionBuyHoldBenchmark always resets those
 * fields before refilling them.
 */
using System.Linq;
using System.Threading.Tasks;
using MelriVel.Bots;
using MelriVel.Data;
using MelriVel.Data.Interfaces;
using MelriVel.Services;
using MelriVel.Services.Backtest;
using MelriVel.ViewModels;
using StrategyMode = MelriVel.Data.TradeBot.eStrategyMode;
using ILGPU;
using ILGPU.Runtime;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.ML;

namespace MelriVel
{
    public partial class Analyzer
    {
        /// <summary>
        /// Gets the next move.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="tradeBot">The trade bot.</param>
        /// <param name="bot">The bot.</param>
        /// <param name="mrktIdleSymbol">The MRKT idle symbol.</param>
        /// <param name="originalRound">The original round.</param>
        /// <param name="symbols">The symbols.</param>
        /// <param name="symHistory">The sym history.</param>
        /// <param name="allBots">All bots.</param>
        /// <param name="isMonitorRound">if set to <c>true</c> [is monitor round].</param>
        /// <returns></returns>
        protected async Task<TradeBotHistory> GetNextMove(MLContext context, Accelerator accelerator,
                                    TradeBot tradeBot, TradeBotBase bot, string mrktIdleSymbol, List<TradeBotIndicator> indicators, List<WatchedSymbol> symbols, List<SymbolHistory> symHistory,
                                    List<TradeBot> allBots, ITradeBotHistory historyService, ITradeBot botService, IBotTickerPrediction predictionService,
                                    ISymbolHistory symbolService, string dbConnection, string dbSessionConnection, ILogger logService, bool isMonitorRound,
                                    PredictionRoundWorkPlan? workPlan = null,
                                    List<StepSignalViewModel>? signalCapture = null,
                                    List<BotTickerPrediction>? predictionCapture = null,
                                    IReadOnlySet<string>? exclusiveEntryExclusions = null)
        {
            // Stays 1 for monitor rounds and for bots with no stored history; only the branch
            // below moves it forward.
            var round = 1;
            // A caller-supplied plan wins; otherwise one is built from the bot, the current regime
            // and the monitor flag, and it decides both the prediction scope and whether
            // candidates get ranked.
            var plan = workPlan ?? PredictionRoundWorkPlanner.Plan(tradeBot, currentRoundRegime, isMonitorRound);

            //calculate history for the most recent move
            var recentMoves = historyService.GetAllForBot(tradeBot.Id, dbSessionConnection);
            // A null history from the service is treated like an empty one, so the checks below
            // need no null test.
            var moves = recentMoves ?? new List<TradeBotHistory>();

            // Monitor rounds never advance the round number or touch the counters, even when
            // history exists.
            if (moves.Count > 0 && !isMonitorRound)
            {
                // The next round is one past the highest stored round, and never below 1. For
                // example, stored rounds 3 and 5 give round 6.
                round = Math.Max(moves.Max(s => Convert.ToInt32(s.Round)) + 1, 1);

                logger.LogDebug($"Previous round for {tradeBot.Name}...");

                //Used to check the ratios, i.e. 3/4 times i'm correct, 50% of the time etc...
                if (tradeBot.CurrentState == (long)TradeBot.eBotState.SimulateOnly)
                {
                    // Simulated and live runs keep separate tallies, so win ratios can be computed
                    // per mode; bots in any other state are counted in neither.
                    tradeBot.TotalSimulatedRounds += 1;   
                }
                else if (tradeBot.CurrentState == (long)TradeBot.eBotState.Live)
                {
                    tradeBot.TotalRounds += 1;
                }
                
                // Look into previous move history and backcast results from prediction
                var sym = symbols.FirstOrDefault(s => s.Symbol == moves.Last().Symbol);
                // The previous move is the last entry in the list as the service returned it, and
                // it is only backcast while its symbol is still in the watched list.
                if (sym != null)
                {
                    // Candles are sorted by open time, so the last of the two is the newest one
                    // for that symbol; only that candle is used below.
                    var lastTwoCandles = symHistory
                        .Where(s => s.Symbol == sym.Symbol)
                        .OrderBy(f => f.openTime)
                        .ToList()
                        .TakeLast(2);

                    var prevMove = moves.Last();
                    // The newest price is written back as the previous move's outcome and saved
                    // before the comparison.
                    prevMove.FutureValue = lastTwoCandles.Last().lastPrice;

                    historyService.Save(prevMove, dbSessionConnection);

                    // A move counts as a win only when the price rose above the value at decision
                    // time; for example, 100 then 101 is a win, while 100 then 100 is not.
                    if (prevMove.FutureValue > prevMove.ActualValue)
                    {
                        //win counter
                        if (tradeBot.CurrentState == (long)TradeBot.eBotState.SimulateOnly)
                        {
                            tradeBot.TotalSimulatedWins += 1;
                        }
                        else if (tradeBot.CurrentState == (long)TradeBot.eBotState.Live)
                        {
                            tradeBot.TotalWins += 1;
                        }

                        logService.LogDebug($"{tradeBot.Name} is on to something...");
                    }

                    // The round and win counters changed above are saved here, inside the branch
                    // for a matched symbol.
                    botService.Save(tradeBot, dbConnection);
                }
            }
            else if (moves.Count ==  0 && tradeBot.GetCurrentQty() == 0 && tradeBot.GetStakedPurchaseQty() <= 0)
            {
                // A bot with no history, no current quantity and no staked purchase starts over
                // with its initial quantity parked on the idle symbol.
                tradeBot.SetCurrentQty(tradeBot.InitialQty);
                tradeBot.CurrentSymbol = mrktIdleSymbol; //default back to safe haven

                botService.Save(tradeBot, dbConnection);
            }

            // Chooses which symbols get predictions this round: the staked one alone, every
            // watched one, or none.
            var predictionSymbols = ResolvePredictionScope(plan, tradeBot, symbols, mrktIdleSymbol);
            // The evaluation count is recorded against the plan even when the scope is empty.
            predictionWorkCounters.RecordPredictionEvaluations(plan, predictionSymbols.Count);

            //Now perform the current round, predictions, best result on decision etc...
            bot.MlModelCacheRetrainEvery = GetActiveBacktestRunContext() != null ? CalculusService.DefaultStackingRetrainEvery : 1;

            // Stays null when the scope is empty, which also skips the saving and capture steps
            // below.
            List<BotTickerPrediction>? currentRoundPrediction = null;
            if (predictionSymbols.Count > 0)
            {
                // When a signal list is supplied, the extended prediction path runs and its
                // per-symbol step signals are appended to that list.
                if (signalCapture != null)
                {
                    //Shadow-backtest path: capture the extended signal of each prediction
                    //alongside the combined prediction.
                    var extended = await bot.PerformPredictionsExtended(
                        context, accelerator, predictionSymbols, indicators, iteration, symbolService,
                        dbSessionConnection, () => stopRequested, logService);
                    // Only the combined prediction of each extended result is kept as this round's
                    // prediction list.
                    currentRoundPrediction = extended.Select(e => e.Combined).ToList();
                    foreach (var e in extended)
                        signalCapture.Add(TradeBotBase.ToStepSignal(e));
                }
                else
                {
                    // A progress callback is only passed when startup reporting is active; it
                    // advances the reporter with the bot and symbol name.
                    Action<string, int, int>? progress = IsStartupReportable()
                        ? (symbol, completed, total) => startupReporter.Advance(completed, $"{tradeBot.Name} — {symbol}")
                        : null;
                    // Both prediction paths receive a delegate that reads stopRequested on each
                    // call, so they see a stop requested while they run.
                    currentRoundPrediction = await bot.PerformPredictions(context, accelerator, predictionSymbols, indicators, iteration, symbolService, dbSessionConnection, () => stopRequested, logService, progress);
                }
            }

            // Monitor rounds compute predictions but never save them.
            if (!isMonitorRound && currentRoundPrediction != null)
            {
                predictionService.SaveAll(currentRoundPrediction, dbSessionConnection);
            }

            // Capture happens whether or not this is a monitor round.
            if (predictionCapture != null && currentRoundPrediction != null)
            {
                predictionCapture.AddRange(currentRoundPrediction);
            }

            TradeBotHistory move;

            // A bot with a staked position has that holding judged first; bots without one go
            // straight to ranking or watching.
            if (tradeBot.StakedQty > 0)
            {
                // The staked symbol's history and this bot's earlier predictions for it are both
                // loaded to judge the holding.
                var stakedSymbolHistory = await symbolService.LookupSymbolHistoryAsync(tradeBot.StakedSymbol, dbConnection);
                var prevPredictions = predictionService.FindAllForBot(tradeBot.StakedSymbol, tradeBot.Id, dbSessionConnection);
                // Pass the full signal universe so the holding is judged against it.
                move = bot.ToJalmeVel(context, accelerator, symbols, moves, stakedSymbolHistory, prevPredictions, logService);
                // Only a decision to keep holding, in a plan that ranks candidates, triggers a
                // search for something better to switch into.
                if (move.Action == (long)TradeBotHistory.eAction.Hodl && plan.RanksCandidates)
                {
                    predictionWorkCounters.RecordCandidateRankingCall();
                    //i'm holding onto something, and i might sell it, but what am i buying
                    var switchMove = await bot.DetermineNextMove(FilterExclusiveEntryCandidates(symbols, exclusiveEntryExclusions), moves, predictionService, symbolService, dbConnection, dbSessionConnection, logService);
                    // A switch needs a named candidate that differs from the held symbol and is
                    // itself a purchase; otherwise the hold decision stands.
                    if (switchMove != null
                        && !string.IsNullOrEmpty(switchMove.Symbol)
                        && switchMove.Symbol != move.Symbol
                        && switchMove.Action == (long)TradeBotHistory.eAction.Purchase)
                    {
                        // Release the staked symbol and enter the new candidate this same round.
                        move.Action = (long)TradeBotHistory.eAction.Swap;
                        // The new symbol goes in SymbolAlt, while Symbol still names the holding
                        // being released.
                        move.SymbolAlt = switchMove.Symbol;
                    }
                }
            }
            else if (plan.RanksCandidates)
            {
                // Candidates are filtered by the exclusive-entry exclusions before ranking, the
                // same as in the switch search above.
                predictionWorkCounters.RecordCandidateRankingCall();
                move = await bot.DetermineNextMove(FilterExclusiveEntryCandidates(symbols, exclusiveEntryExclusions), moves, predictionService, symbolService, dbConnection, dbSessionConnection, logService);
            }
            else
            {
                // No candidate ranking is planned for this round: record an idle move.
                move = new TradeBotHistory {
                    TradeBotId = tradeBot.Id,
                    Action = (long)TradeBotHistory.eAction.Watching,
                    AssetValue = tradeBot.GetCurrentQty()
                };
            }

            // Every branch, including the idle watching move, gets the round number and open time
            // stamped here.
            move.Round = round;
            move.OpenTime = ResolveMoveOpenTime(symHistory);

            return move;
        }

        /// <summary>
        /// Returns a list for the plan's scope; for the staked scope it builds a one-entry list
        /// with Id 1 and factor "1.00" for the staked symbol.
        /// </summary>
        private static List<WatchedSymbol> ResolvePredictionScope(
            PredictionRoundWorkPlan plan,
            TradeBot tradeBot,
            List<WatchedSymbol> symbols,
            string mrktIdleSymbol)
        {
            switch (plan.Scope)
            {
                case PredictionScope.StakedSymbol:
                    // No stake, or a stake on the idle symbol, means there is nothing to predict
                    // under this scope.
                    if (string.IsNullOrEmpty(tradeBot.StakedSymbol) || tradeBot.StakedSymbol == mrktIdleSymbol)
                    {
                        return new List<WatchedSymbol>();
                    }

                    return new List<WatchedSymbol>
                    {
                        new WatchedSymbol
                        {
                            Id = 1,
                            Factor = "1.00",
                            Symbol = tradeBot.StakedSymbol
                        }
                    };

                case PredictionScope.AllWatched:
                    // Returns the caller's own list instance rather than a copy.
                    return symbols;

                default:
                    // Any other scope: no predictions needed.
                    return new List<WatchedSymbol>();
            }
        }

        /// <summary>
        /// Returns the proper OpenTime for a move decision: in backtest mode this is the
        /// historical bar open time currently being replayed; otherwise it is the local
        /// wall-clock <see cref="DateTime.Now"/> ticks.
        /// </summary>
        protected long ResolveMoveOpenTime(List<SymbolHistory>? symHistory)
        {
            // Historical time is used only when a run context exists and the settings say
            // backtesting; either one alone falls through to wall-clock time.
            if (backtestRunContext != null
                && settings?.CurrentTradingMode == MelriVelSettings.TradingMode.Backtesting.ToString())
            {
                var iterationOpenTime = backtestRunContext.CurrentOpenTime;
                // Zero means the feed has no current bar set, so the newest open time in the
                // supplied history is used instead.
                if (iterationOpenTime != 0)
                {
                    return iterationOpenTime;
                }

                if (symHistory != null && symHistory.Count > 0)
                {
                    return symHistory.Max(h => h.openTime);
                }
            }

            // Outside backtest, or with no bar and no history, local DateTime.Now ticks are
            // returned; this is not UTC.
            return DateTime.Now.Ticks;
        }

        protected static string FormatBacktestError(string code, string message)
        {
            // Builds "code|message"; TryParseBacktestError splits such a string back apart.
            return $"{code}{'|'}{message}";
        }

        public static bool TryParseBacktestError(string error, out string code, out string message)
        {
            // On any failure, code is empty and message holds the whole input, or an empty string
            // for null.
            code = string.Empty;
            message = error ?? string.Empty;

            if (string.IsNullOrEmpty(error))
            {
                return false;
            }

            // Only the first '|' splits the text, so the message may contain further bars; for
            // example, "E1|a|b" gives code "E1" and message "a|b".
            var separatorIndex = error.IndexOf('|');
            // A leading bar (index 0) would give an empty code, so it is treated the same as no
            // bar at all.
            if (separatorIndex <= 0)
            {
                return false;
            }

            code = error[..separatorIndex];
            message = error[(separatorIndex + 1)..];
            return true;
        }

        private static DateTime NormalizeToUtc(DateTime value)
        {
            // Local values are converted to UTC, while Unspecified values are relabelled as UTC
            // with the clock value left unchanged.
            return value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
            };
        }

        /// <summary>
        /// Checks only grid-mode bots, in list order, and returns the first problem found; null
        /// means every grid bot passed.
        /// </summary>
        private static string? ValidateGridBots(List<TradeBot> bots, List<WatchedSymbol> symbols)
        {
            foreach (var bot in bots)
            {
                if (bot.StrategyMode != (long)StrategyMode.Grid)
                {
                    continue;
                }

                // Fewer than 4 lines is rejected before any budget is computed.
                if (bot.GridLines < 4)
                {
                    return $"{bot.Name}: Grid requires at least 4 lines, but {bot.GridLines} were configured.";
                }

                // The per-line budget divides the initial quantity by the clamped line count, so
                // it reflects the number of lines actually used rather than the configured number.
                var lineBudget = bot.InitialQty / GridStrategy.ClampGridLines(bot.GridLines);
                if (lineBudget < 0.00000001m)
                {
                    return $"{bot.Name}: Per-line grid budget ({lineBudget:F10}) is below the dust floor ({0.00000001m}). Increase initial quantity or reduce grid lines.";
                }

                var low = bot.GridRangeLowPrice;
                var high = bot.GridRangeHighPrice;
                // A manual price range is only validated when either bound is set; with both at
                // zero or below, the range check is skipped.
                if (low > 0 || high > 0)
                {
                    var manualError = GridStrategy.ValidateGridConfig(low, high, bot.GridLines, bot.InitialQty);
                    if (manualError != null)
                    {
                        return $"{bot.Name}: {manualError}";
                    }
                }
            }

            return null;
        }

        private string? ValidateRebalanceSelection(List<TradeBot> bots, int[] selectedIds, List<WatchedSymbol> watchedSymbols)
        {
            // Only bots that are both selected and in rebalance mode are considered.
            var rebalanceBots = bots.Where(b => selectedIds.Contains((int)b.Id) && b.StrategyMode == (long)StrategyMode.Rebalance).ToList();
            if (rebalanceBots.Count == 0)
            {
                return null;
            }

            if (rebalanceBots.Count > 1)
            {
                return "Only one Rebalance bot can be selected per session.";
            }

            var parent = rebalanceBots[0];
            // A rebalance bot must be the only selected id, because it runs an exclusive session.
            if (selectedIds.Length > 1)
            {
                return $"The rebalance bot '{parent.Name}' runs an exclusive session. Deselect the other bots.";
            }

            var configuredWeights = TradeBotWeight.GetAllForBot(parent.Id, dbConnectionString);
            // Falls back to an equal split over the watched symbols when the parent has no
            // configured weights.
            var effectiveWeights = ResolveEffectiveWeights(configuredWeights, parent, watchedSymbols);
            var weightError = TradeBotWeight.Validate(effectiveWeights, watchedSymbols);
            if (weightError != null)
            {
                return $"{parent.Name}: {weightError}";
            }

            // The cash reserve percent is taken off first; for example, InitialQty 1000 with a 10
            // percent reserve leaves 900 to invest.
            var investable = parent.InitialQty * (1m - (decimal)parent.RebalanceCashReservePercent / 100m);
            var smallestSleeve = effectiveWeights.Min(w => w.WeightBps);
            // The smallest sleeve gets investable × its basis points ÷ TOTAL_BPS, and that amount
            // must reach 0.01.
            var smallestQty = investable * smallestSleeve / TradeBotWeight.TOTAL_BPS;
            if (smallestQty < 0.01m)
            {
                return $"{parent.Name}: the smallest sleeve ({smallestQty:F4}) is below the {0.01m} dust floor. Increase the initial amount or rebalance weights.";
            }

            return null;
        }

        private string? ValidateSelectedBotsAgainstSkipped(List<TradeBot> bots, int[] selectedIds, List<WatchedSymbol> watchedSymbols, List<BacktestSkippedSymbol>? skipped)
        {
            // With nothing skipped, there is nothing to check.
            if (skipped == null || skipped.Count == 0)
            {
                return null;
            }

            // Case-insensitive lookup; if a symbol appears twice in the skipped list, the later
            // reason wins.
            var skippedBySymbol = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in skipped)
            {
                skippedBySymbol[s.Symbol] = s.Reason;
            }

            foreach (var bot in bots.Where(b => selectedIds.Contains((int)b.Id) && b.StrategyMode == (long)StrategyMode.Grid))
            {
                // A grid bot whose pinned symbol has no history in the window blocks the session.
                if (!string.IsNullOrEmpty(bot.GridSymbol) && skippedBySymbol.TryGetValue(bot.GridSymbol, out var reason))
                {
                    return $"The grid bot '{bot.Name}' is pinned to {bot.GridSymbol}, which has no history in the selected window ({reason}). Choose a later window or change the grid symbol.";
                }
            }

            var rebalanceBot = bots.FirstOrDefault(b => selectedIds.Contains((int)b.Id) && b.StrategyMode == (long)StrategyMode.Rebalance);
            if (rebalanceBot != null)
            {
                // Only weights actually configured for the bot are checked here, not the
                // equal-split fallback, and only those with positive basis points.
                var configuredWeights = TradeBotWeight.GetAllForBot(rebalanceBot.Id, dbConnectionString);
                var missing = configuredWeights
                    .Where(w => w.WeightBps > 0L && skippedBySymbol.ContainsKey(w.Symbol))
                    .ToList();
                if (missing.Count > 0)
                {
                    // All affected symbols are listed together with their skip reasons, joined by
                    // "; ".
                    var names = string.Join("; ", missing.Select(w => $"{w.Symbol} ({skippedBySymbol[w.Symbol]})"));
                    return $"The rebalance bot '{rebalanceBot.Name}' has target weight on symbol(s) with no history in the selected window: {names}. Choose a later window or adjust the rebalance weights / watched symbols.";
                }
            }

            return null;
        }

        private string? ReplicateRebalanceBots(List<TradeBot> bots, int[] selectedIds, List<WatchedSymbol> watchedSymbols, bool isBacktest)
        {
            // Runs on every call, before the selection check, so it happens even when no rebalance
            // bot is selected.
            SweepOrphanClones(bots);

            var rebalanceBots = bots.Where(b => selectedIds.Contains((int)b.Id) && b.StrategyMode == (long)StrategyMode.Rebalance).ToList();
            if (rebalanceBots.Count == 0)
            {
                return null;
            }

            if (rebalanceBots.Count > 1)
            {
                return "Only one Rebalance bot can be selected per session.";
            }

            var parent = rebalanceBots[0];
            var configuredWeights = TradeBotWeight.GetAllForBot(parent.Id, dbConnectionString);
            var effectiveWeights = ResolveEffectiveWeights(configuredWeights, parent, watchedSymbols);
            var weightError = TradeBotWeight.Validate(effectiveWeights, watchedSymbols);
            if (weightError != null)
            {
                return $"{parent.Name}: {weightError}";
            }

            var cashReservePercent = (decimal)parent.RebalanceCashReservePercent / 100m;
            var investable = parent.InitialQty * (1m - cashReservePercent);

            // Read before the parent is paused below: backtests always give simulate-only clones,
            // while other runs copy the parent's state from before the pause.
            var mode = isBacktest ? (long)TradeBot.eBotState.SimulateOnly : parent.CurrentState;

            // The parent is paused and saved, so only the clones trade during the session.
            parent.CurrentState = (long)TradeBot.eBotState.Paused;
            TradeBot.Save(parent, dbConnectionString);

            // Cache the per-symbol target weights of the parent.
            rebalanceTargetWeightBpsBySymbol.Clear();
            // The cache is marked as loaded even when the weight list is empty.
            rebalanceTargetWeightsLoaded = true;
            foreach (var w in effectiveWeights)
            {
                rebalanceTargetWeightBpsBySymbol[w.Symbol] = w.WeightBps;
            }

            // One clone per weighted symbol, each funded with its share of the investable amount.
            foreach (var w in effectiveWeights)
            {
                // Each clone is pinned to one weighted symbol and funded with investable × weight
                // ÷ TOTAL_BPS of the parent's money.
                var clone = TradeBot.Duplicate(parent);
                clone.ParentBotId = parent.Id;
                clone.PinnedSymbol = w.Symbol;
                clone.Name = $"{parent.Name} · {w.Symbol}";
                clone.InitialQty = investable * w.WeightBps / TradeBotWeight.TOTAL_BPS;
                clone.CurrentState = mode;
                // Clones are never exclusive, so they can run side by side.
                clone.IsExclusive = 0;
                clone.StrategyMode = (long)StrategyMode.Rebalance;
                // ResetToInitial runs before CurrentQty and CurrentSymbol are set, so those two
                // assignments are the final values.
                clone.ResetToInitial();
                clone.CurrentQty = clone.InitialQty;
                clone.CurrentSymbol = parent.InitialSymbol;

                TradeBot.Save(clone, dbConnectionString);
                // Clones are appended to the caller's list, so the caller sees them without
                // reloading.
                bots.Add(clone);
            }

            logger.LogInformation($"Replicated {parent.Name} into {effectiveWeights.Count} rebalance clones.");

            return null;
        }

        /// <summary>
        /// Resolves the weight set a rebalance parent should use. Configured weights are returned
        /// verbatim; otherwise falls back to an equal-weight split across the first watched symbols,
        /// capped at eight.
        /// </summary>
        private List<TradeBotWeight> ResolveEffectiveWeights(List<TradeBotWeight> configuredWeights, TradeBot parent, List<WatchedSymbol> watchedSymbols)
        {
            if (configuredWeights.Count > 0)
            {
                return configuredWeights;
            }

            // At most MAX_WEIGHTS symbols are used, taken in watched-list order.
            var count = (int)Math.Min(TradeBotWeight.MAX_WEIGHTS, watchedSymbols.Count);
            // Integer division drops any remainder, so the synthesized weights can add up to
            // slightly less than TOTAL_BPS when the count does not divide it evenly.
            var bpsPerSymbol = count > 0 ? TradeBotWeight.TOTAL_BPS / count : 0L;
            var synthesised = new List<TradeBotWeight>(count);
            for (var i = 0; i < count; i++)
            {
                synthesised.Add(new TradeBotWeight
                {
                    BotId = parent.Id,
                    Symbol = watchedSymbols[i].Symbol,
                    WeightBps = bpsPerSymbol
                });
            }

            return synthesised;
        }

        private void ResetSessionBuyHoldBenchmark()
        {
            // Clears the session benchmark back to an empty, unfinalized state that is sampled
            // every round.
            sessionBuyHoldBenchmarkCandidates = new List<string>();
            sessionBuyHoldBenchmarkSymbols = new List<string>();
            sessionBuyHoldBenchmarkCapped = false;
            sessionBuyHoldBenchmarkFinalized = false;
            sessionBuyHoldBenchmarkMode = string.Empty;
            sessionBuyHoldBenchmarkCaptureEveryRounds = 1;
        }

        private void ConfigureBenchmarkCaptureResolution(BacktestRunContext run)
        {
            const int targetScoredRounds = 5000;
            // The scored-bar count is floored at 1, so an empty feed still gives a valid interval.
            var scoredBars = Math.Max(1, run.Feed.ScoredCandleCount());
            // Sets the capture stride so that about 5000 rounds are stored; for example, 12,000
            // scored bars gives ceil(2.4) = 3, so every third round is kept.
            sessionBuyHoldBenchmarkCaptureEveryRounds = Math.Max(1, (long)Math.Ceiling(scoredBars / (double)targetScoredRounds));
        }

        private bool ShouldCaptureSessionBuyHoldBenchmarkRound(long round)
        {
            // Outside backtest the benchmark is captured every round. In backtest, sampling keeps the
            // number of stored points bounded; the first and final executed rounds are always kept.
            if (backtestRunContext == null
                || settings?.CurrentTradingMode != MelriVelSettings.TradingMode.Backtesting.ToString())
            {
                return true;
            }

            // Round 1, and anything below it, is always captured.
            if (round <= 1)
            {
                return true;
            }

            // The round that completes the feed is always captured, so the final point is kept.
            if (backtestRunContext?.Feed.IsComplete == true)
            {
                return true;
            }

            // Otherwise only rounds that fall on a multiple of the stride are kept.
            return sessionBuyHoldBenchmarkCaptureEveryRounds <= 1
                || round % sessionBuyHoldBenchmarkCaptureEveryRounds == 0;
        }

        /// <summary>
        /// Infers the benchmark mode from archived bots when no session configuration is available.
        /// </summary>
        private static string InferBuyHoldBenchmarkMode(List<TradeBot>? archivedBots)
        {
            if (archivedBots == null || archivedBots.Count == 0)
            {
                return string.Empty;
            }

            // Any clone (a bot with a parent) or any rebalance bot makes the mode Rebalance,
            // whatever else is present.
            if (archivedBots.Any(b => b.ParentBotId > 0 || b.StrategyMode == (long)StrategyMode.Rebalance))
            {
                return "Rebalance";
            }

            var hasGrid = archivedBots.Any(b => b.StrategyMode == (long)StrategyMode.Grid);
            var hasPrediction = archivedBots.Any(b => b.StrategyMode == (long)StrategyMode.Prediction);
            if (hasGrid && hasPrediction)
            {
                return "Mixed";
            }

            if (hasGrid)
            {
                return "Grid";
            }

            // Any mix that has no grid bot reports Prediction, including bots in other modes.
            return "Prediction";
        }

        private static List<string> DistinctSymbolsInOrder(IEnumerable<string> symbols)
        {
            var ordered = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keeps the first spelling of each symbol, compared case-insensitively after trimming,
            // and drops blank entries; for example, "btc", " BTC", "eth" gives "btc", "eth".
            foreach (var raw in symbols)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                var normalized = raw.Trim();
                if (seen.Add(normalized))
                {
                    ordered.Add(normalized);
                }
            }

            return ordered;
        }

        private static List<string> SplitSymbolCsv(string symbols)
        {
            // A null string gives an empty list.
            return DistinctSymbolsInOrder((symbols ?? string.Empty).Split(','));
        }

        internal void ConfigureSessionBuyHoldBenchmark(
            List<TradeBot> allBots,
            int[] selectedBotIds,
            List<WatchedSymbol> watchedSymbols)
        {
            // Resets first, so an early return leaves the benchmark empty and unfinalized.
            ResetSessionBuyHoldBenchmark();

            if (selectedBotIds == null || selectedBotIds.Length == 0)
            {
                return;
            }

            // A selected rebalance bot takes priority: its weighted symbols become the benchmark,
            // uncapped and finalized at once.
            var rebalanceBot = allBots.FirstOrDefault(b =>
                selectedBotIds.Contains((int)b.Id) &&
                b.StrategyMode == (long)StrategyMode.Rebalance);

            if (rebalanceBot != null)
            {
                var configuredWeights = TradeBotWeight.GetAllForBot(rebalanceBot.Id, dbConnectionString);
                var effectiveWeights = ResolveEffectiveWeights(configuredWeights, rebalanceBot, watchedSymbols);
                var weightedSymbols = DistinctSymbolsInOrder(effectiveWeights.Select(w => w.Symbol));

                sessionBuyHoldBenchmarkMode = "Rebalance";
                sessionBuyHoldBenchmarkCandidates = weightedSymbols;
                sessionBuyHoldBenchmarkSymbols = weightedSymbols;
                sessionBuyHoldBenchmarkCapped = false;
                sessionBuyHoldBenchmarkFinalized = true;
                return;
            }

            // Without a rebalance bot, candidates are gathered from every selected bot.
            var selectedBots = allBots
                .Where(b => selectedBotIds.Contains((int)b.Id))
                .ToList();

            if (selectedBots.Count == 0)
            {
                return;
            }

            var candidates = new List<string>();
            var hasGrid = false;
            var hasPrediction = false;

            foreach (var bot in selectedBots)
            {
                // Grid bots add their pinned grid symbol, or else the first watched symbol.
                if (bot.StrategyMode == (long)StrategyMode.Grid)
                {
                    hasGrid = true;
                    if (!string.IsNullOrWhiteSpace(bot.GridSymbol))
                    {
                        candidates.Add(bot.GridSymbol);
                    }
                    else if (!string.IsNullOrWhiteSpace(bot.WatchingSymbols))
                    {
                        // A blank first entry is added as-is here and then dropped by
                        // DistinctSymbolsInOrder below.
                        candidates.Add(bot.WatchingSymbols.Split(',').FirstOrDefault() ?? string.Empty);
                    }

                    continue;
                }

                // Any non-grid bot counts as a prediction bot and adds all of its watched symbols.
                hasPrediction = true;
                if (!string.IsNullOrWhiteSpace(bot.WatchingSymbols))
                {
                    candidates.AddRange(bot.WatchingSymbols.Split(','));
                }
            }

            var orderedCandidates = DistinctSymbolsInOrder(candidates);
            sessionBuyHoldBenchmarkCandidates = orderedCandidates;
            sessionBuyHoldBenchmarkMode = hasGrid && hasPrediction
                ? "Mixed"
                : hasGrid ? "Grid" : "Prediction";
            // The capped flag is set from the full candidate count, before the list is cut down to
            // MAX_BUY_HOLD_BENCHMARK_SYMBOLS.
            sessionBuyHoldBenchmarkCapped = orderedCandidates.Count > MAX_BUY_HOLD_BENCHMARK_SYMBOLS;
            // With no candidates, the symbol list stays empty and the benchmark stays unfinalized.
            if (orderedCandidates.Count > 0)
            {
                sessionBuyHoldBenchmarkSymbols = orderedCandidates.Take(MAX_BUY_HOLD_BENCHMARK_SYMBOLS).ToList();
                sessionBuyHoldBenchmarkFinalized = true;
            }
        }
    }
}
