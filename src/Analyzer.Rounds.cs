/*
 * A trading round runs here, bot by bot. RunPredictionsForRound gathers the round's candles from
 * symbolCache and freezes one market regime for the round. It then runs each prediction bot
 * through GetNextMove and ExecuteMoveAsync, and in non-monitor rounds moves on to ladder fills,
 * grid and rebalance steps and the benchmark. Simulated trades go through the ApplySimulated fill
 * helpers. Live trades go through ExecuteLiveOrderAndResolveAsync, which stores an order intent
 * before calling the venue and books only filled quantity. Shared fields tie the steps together:
 * iteration, currentRoundRegime, activeLadderStore and the liveOrderDbLock that guards ladder and
 * order writes. The regime has to be set before any bot acts, because history rows and entry gates
 * read it.
 */
using System.Collections.Concurrent;
using MelriVel.Bots;
using MelriVel.Data;
using MelriVel.Data.Interfaces;
using MelriVel.Services;
using MelriVel.Services.Backtest;
using Microsoft.Extensions.Logging;
using Microsoft.ML;

namespace MelriVel
{
    /// <summary>
    /// One analyzer round and the per-bot steps it runs: prediction moves, simulated and live orders,
    /// ladder, grid and rebalance steps, monitor-round selection. The loop that schedules rounds
    /// (and advances a backtest's feed) calls <see cref="RunPredictionsForRound"/>.
    /// </summary>
    public partial class Analyzer
    {
        // One decision engine per bot, so its model caches live across rounds (it reads the round's bot instance).
        private readonly ConcurrentDictionary<long, TradeBotBase> botEngines = new();

        /// <summary>
        /// Runs one round over <paramref name="tradeBots"/>: prediction bots decide and act, then (in
        /// trading rounds) ladder levels fill, grid and rebalance bots step and the benchmark is
        /// captured. A monitor round only judges held positions. Sets <see cref="currentRoundOutcome"/>;
        /// the callers own the status (it stays busy until they finish the round).
        /// </summary>
        internal async Task RunPredictionsForRound(List<TradeBot> tradeBots, List<WatchedSymbol> symbols, bool firstRound, AnalyzerRoundKind kind)
        {
            // currentRoundIsMonitor holds for the whole round and is cleared in the finally block
            // even when the round fails.
            var monitor = kind == AnalyzerRoundKind.MonitorExitOnly;
            currentRoundIsMonitor = monitor;
            try
            {
                var run = backtestRunContext;
                // Save faults of the history service are reported to RecordPersistenceFault. A
                // backtest uses its session store's services, and a live round uses fresh ones.
                ITradeBotHistory historySvc = new FaultTrackingTradeBotHistoryService(
                    run?.SessionStore.HistoryService ?? new TradeBotHistoryService(), RecordPersistenceFault);
                ITradeBot botSvc = run?.SessionStore.BotService ?? new TradeBotService();
                // The ladder and grid helpers in this file all read activeLadderStore. It is the
                // run's own store during a backtest and the shared SQLite store otherwise.
                activeLadderStore = run?.LadderStore ?? SqliteLadderLevelStore.Instance;
                var mrkt = GetMarketConnection();
                var symHistory = new List<SymbolHistory>();
                // The candles of every symbol go into one list. The helpers below pick out a
                // symbol's rows by name.
                foreach (var symbol in symbols)
                    symHistory.AddRange(await symbolCache.LookupSymbolHistoryAsync(symbol.Symbol, dbConnectionString) ?? new List<SymbolHistory>());
                // Without any candle no bot runs and the round is marked Skipped. The finally
                // block still clears the monitor flag.
                if (symHistory.Count == 0)
                {
                    currentRoundOutcome = AnalyzerRoundOutcome.Skipped;
                    return;
                }
                // The MLContext is created once with the fixed seed and reused by later rounds.
                mlContext ??= new MLContext(ML_SEED);
                var runtime = EnsureAcceleratorRuntime();
                var accelerator = runtime.Accelerator;
                // The round's one regime (majority over the universe), frozen for every gate of the round.
                lastRegimeExecution = runtime.Regime.Evaluate(regimeUniverse, symHistory, run?.CurrentOpenTime > 0 ? run.CurrentOpenTime : null);
                currentRoundRegime = (lastRegimeExecution.Result as RegimeVoteOutcome)?.Regime ?? MarketRegime.Sideways;
                var predictionService = new BotTickerPredictionService();
                // The latest close of each symbol with a candle is passed on. Symbols without a
                // candle are left out.
                predictionService.FixPastPredictionActualsBatch(symbols
                    .Select(s => ResolveLatestCandle(symHistory, s.Symbol)).Where(c => c != null)
                    .ToDictionary(c => c!.Symbol, c => c!.lastPrice), dbSessionConnectionString);
                var idleSymbol = mrkt.GetMarketIdleSymbol();
                // Only Prediction bots run here, in ascending Id order. A stop request ends the
                // loop between bots, not during one.
                foreach (var tradeBot in tradeBots.Where(b => b.StrategyMode == (long)TradeBot.eStrategyMode.Prediction).OrderBy(b => b.Id))
                {
                    if (stopRequested) break;
                    try
                    {
                        // The engine is kept per bot Id across rounds. Its bot field is set to
                        // this round's freshly loaded instance each time.
                        var engine = botEngines.GetOrAdd(tradeBot.Id, _ => new TradeBotBase(tradeBot));
                        engine.bot = tradeBot;
                        var move = await GetNextMove(mlContext, accelerator, tradeBot, engine, idleSymbol,
                            TradeBotIndicator.GetAllForBot(tradeBot.Id, dbConnectionString), symbols, symHistory, tradeBots,
                            historySvc, botSvc, predictionService, symbolCache, dbConnectionString, dbSessionConnectionString, logger, monitor,
                            exclusiveEntryExclusions: ExclusiveSymbolsHeldByOthers(tradeBots, tradeBot));
                        await ExecuteMoveAsync(mrkt, tradeBot, move, symHistory, historySvc, monitor);
                        // The bot is saved after its move, so the ledger changes of the move are
                        // stored with it.
                        botSvc.Save(tradeBot, dbConnectionString);
                    }
                    catch (Exception ex)
                    {
                        // One bot's failure fails the round but not the other bots or the round's later steps.
                        currentRoundOutcome = AnalyzerRoundOutcome.Failed;
                        logger.LogError(ex, "Round {Round}: {Bot} failed: {Message}", iteration, tradeBot.Name, ex.Message);
                    }
                }
                // Monitor rounds and rounds hit by a stop request skip the ladder, grid, rebalance
                // and benchmark steps.
                if (!monitor && !stopRequested)
                {
                    await ResolveLadderLevelFills(tradeBots, symHistory, mrkt, historySvc, botSvc,
                        ExclusiveAssetResolution.None, Array.Empty<RoundBuyIntent>(), true);
                    await GridRoundStep(tradeBots.Where(b => b.StrategyMode == (long)TradeBot.eStrategyMode.Grid).ToList(), tradeBots,
                        symHistory, mrkt, historySvc, botSvc, symbols, firstRound, ExclusiveAssetResolution.None, Array.Empty<RoundBuyIntent>(), true);
                    // Only rebalance bots with a ParentBotId above 0 step here.
                    await RebalanceRoundStep(tradeBots.Where(b => b.StrategyMode == (long)TradeBot.eStrategyMode.Rebalance && b.ParentBotId > 0).ToList(),
                        tradeBots, symHistory, mrkt, historySvc, botSvc, symbols, firstRound);
                    CaptureSessionBuyHoldBenchmarkRound(iteration, symHistory);
                }
            }
            catch (Exception ex)
            {
                // This catch handles failures outside the per-bot loop, such as loading candles or
                // evaluating the regime.
                currentRoundOutcome = AnalyzerRoundOutcome.Failed;
                logger.LogError(ex, "Round {Round} failed: {Message}", iteration, ex.Message);
            }
            finally
            {
                currentRoundIsMonitor = false;
            }
        }

        /// <summary>Symbols an exclusive bot other than <paramref name="bot"/> holds; no other bot may enter them.</summary>
        private static IReadOnlySet<string> ExclusiveSymbolsHeldByOthers(List<TradeBot> bots, TradeBot bot) =>
            bots.Where(b => b.Id != bot.Id && b.IsExclusive > 0 && !string.IsNullOrEmpty(b.StakedSymbol))
                .Select(b => b.StakedSymbol).ToHashSet(StringComparer.OrdinalIgnoreCase);

        private static List<WatchedSymbol> FilterExclusiveEntryCandidates(List<WatchedSymbol> symbols, IReadOnlySet<string>? exclusions) =>
            exclusions == null || exclusions.Count == 0 ? symbols : symbols.Where(s => !exclusions.Contains(s.Symbol)).ToList();

        /// <summary>Carries out a bot's move (buy, sell or swap, simulated or live) and records it.</summary>
        private async Task ExecuteMoveAsync(MarketConnection mrkt, TradeBot bot, TradeBotHistory move, List<SymbolHistory> symHistory,
            ITradeBotHistory historySvc, bool monitor)
        {
            // Each move is stamped with the bot's Id and the round regime's label before any
            // branch uses it.
            var live = bot.CurrentState == (long)TradeBot.eBotState.Live;
            move.TradeBotId = bot.Id;
            move.MarketRegime = currentRoundRegime.ToAuditLabel();
            var action = (TradeBotHistory.eAction)move.Action;
            // A sell or swap acts only while something is staked. With nothing staked, a Swap
            // falls through to the last branch and is saved as Watching.
            if ((action == TradeBotHistory.eAction.Sell || action == TradeBotHistory.eAction.Swap) && bot.GetStakedPurchaseQty() > 0m)
            {
                var symbol = bot.StakedSymbol;
                if (live) await ExecuteSell(mrkt, symHistory, bot, historySvc, LiveOrderIntents.PredictionSell);
                else
                {
                    // The hold time counts from the latest Purchase round. Bought in round 12 and
                    // sold in round 20 gives 8. With no purchase on record the round itself is
                    // used, which gives 0.
                    var buyRound = historySvc.GetAllForBot(bot.Id, dbSessionConnectionString)
                        .Where(h => h.Action == (long)TradeBotHistory.eAction.Purchase).Select(h => h.Round).DefaultIfEmpty(iteration).Max();
                    var sell = new TradeBotHistory
                    {
                        Round = iteration, OpenTime = ResolveMoveOpenTime(symHistory), Symbol = symbol,
                        ActualValue = ResolveCurrentPrice(symHistory, symbol), SellReason = move.SellReason,
                        HoldRounds = Math.Max(0L, iteration - buyRound), MarketRegime = move.MarketRegime, Note = move.Note
                    };
                    ExecuteSimulatedSell(mrkt, symHistory, bot, sell);
                    historySvc.Save(sell, dbSessionConnectionString);
                }
                // Every sell cancels the bot's pending ladder levels.
                activeLadderStore.CancelPendingForBot(bot.Id, dbSessionConnectionString);
                // A swap buys only once the sell (live: booked) left nothing staked.
                if (action == TradeBotHistory.eAction.Swap && !monitor && !RegimeBlocksNewEntries(bot) && bot.GetStakedPurchaseQty() <= 0m)
                    await ExecuteBuyAsync(mrkt, bot, move.SymbolAlt, move, symHistory, historySvc);
                return;
            }
            // A purchase needs a non-monitor round, a regime that allows entries, a symbol and no
            // open position.
            if (action == TradeBotHistory.eAction.Purchase && !monitor && !RegimeBlocksNewEntries(bot)
                && !string.IsNullOrEmpty(move.Symbol) && bot.GetStakedPurchaseQty() <= 0m)
            {
                await ExecuteBuyAsync(mrkt, bot, move.Symbol, move, symHistory, historySvc);
                return;
            }
            if (!monitor)
            {
                // In non-monitor rounds, any move other than Hodl that was not carried out is
                // recorded as Watching. A Purchase refused by the regime filter is one example.
                move.Action = action == TradeBotHistory.eAction.Hodl ? move.Action : (long)TradeBotHistory.eAction.Watching;
                // A move on no symbol is recorded on what the bot holds (its idle symbol); the store refuses a row without one.
                if (string.IsNullOrEmpty(move.Symbol)) move.Symbol = string.IsNullOrEmpty(bot.CurrentSymbol) ? mrkt.GetMarketIdleSymbol() : bot.CurrentSymbol;
                historySvc.Save(move, dbSessionConnectionString);
            }
        }

        /// <summary>Spends the bot's free funds on <paramref name="symbol"/>; with a buy ladder only one
        /// share of the funds is spent now and the rest is laid as ladder levels.</summary>
        private async Task ExecuteBuyAsync(MarketConnection mrkt, TradeBot bot, string symbol, TradeBotHistory move,
            List<SymbolHistory> symHistory, ITradeBotHistory historySvc)
        {
            // A price of 0 means the symbol has no candle this round. The method then returns
            // without a trade or a history row.
            var price = ResolveCurrentPrice(symHistory, symbol);
            var funds = bot.GetCurrentQty();
            // Risk sizing caps the funds at InitialQty × RiskPercentBps / 10000. With InitialQty
            // 1000 and 250 bps, at most 25 is spent.
            if (bot.RiskSizingEnabled > 0 && bot.RiskPercentBps > 0) funds = Math.Min(funds, bot.InitialQty * bot.RiskPercentBps / 10000m);
            if (price <= 0m || funds <= 0m) return;
            var ladderSteps = bot.LadderBuyEnabled > 0 ? Math.Max(0L, bot.LadderBuySteps) : 0L;
            // The funds are split into ladderSteps + 1 equal parts. With 100 in funds and 3 steps,
            // 25 is spent now and 75 is laid as levels.
            var spend = funds / (ladderSteps + 1);
            var history = new TradeBotHistory
            {
                TradeBotId = bot.Id, Round = iteration, OpenTime = ResolveMoveOpenTime(symHistory), ActualValue = price,
                PredictedValue = move.PredictedValue, PredictionAccuracy = move.PredictionAccuracy, MarketRegime = currentRoundRegime.ToAuditLabel()
            };
            if (bot.CurrentState == (long)TradeBot.eBotState.Live)
            {
                // BuyFactor / 10 becomes the percentDiff for the order. A BuyFactor of 5 gives 0.5
                // percent.
                var result = await ExecuteLiveOrderAndResolveAsync(mrkt, MarketConnection.OrderSide.Buy, symbol, spend, price,
                    (float)bot.BuyFactor / 10f, bot, LiveOrderIntents.PredictionBuy, $"r{iteration}");
                // An unbooked live order leaves no history row and lays no ladder levels.
                if (!result.Booked) return;
                DecorateLadderBuyHistory(bot, history, symbol, result.ExecutedQty, result.AveragePrice, 0m);
            }
            else ApplySimulatedLadderBuyFill(bot, history, symbol, price, spend);
            historySvc.Save(history, dbSessionConnectionString);
            // The remaining funds are laid as levels starting from the actual fill price, not the
            // round's price.
            if (ladderSteps > 0) LayLadderBuyLevels(bot, history.FillPrice, funds - spend);
            RefreshLadderSellLevels(bot);
        }

        /// <summary>Sells the bot's whole position at the replayed (or latest) price with the run's costs;
        /// <paramref name="row"/> (when given) becomes the sell's history row.</summary>
        protected BacktestSellFill ExecuteSimulatedSell(MarketConnection mrkt, List<SymbolHistory> history, TradeBot bot, TradeBotHistory? row = null)
        {
            var symbol = bot.StakedSymbol;
            var run = GetActiveBacktestRunContext();
            // The price comes first from the run's candle at or before the replay time, then from
            // the latest candle in the list, and last from the bot's StakedPrice.
            var price = run != null && run.CurrentOpenTime > 0
                ? BacktestRunCandle.FindLatestAtOrBefore(symbol, run.CurrentOpenTime, dbSessionConnectionString)?.lastPrice ?? 0m
                : 0m;
            if (price <= 0m) price = ResolveCurrentPrice(history ?? new List<SymbolHistory>(), symbol);
            if (price <= 0m) price = bot.StakedPrice;
            // The whole staked quantity is sold. Without a row given, the fill goes into a
            // throw-away TradeBotHistory.
            return ApplySimulatedLadderSellFill(bot, row ?? new TradeBotHistory(), price, bot.GetStakedPurchaseQty());
        }

        /// <summary>Sells the bot's whole position with a live market order and records the sell.</summary>
        protected async Task ExecuteSell(MarketConnection mrkt, List<SymbolHistory> history, TradeBot bot, ITradeBotHistory historySvc, string intentKind)
        {
            var symbol = bot.StakedSymbol;
            var price = ResolveCurrentPrice(history ?? new List<SymbolHistory>(), symbol);
            // When the symbol has no price this round, the bot's StakedPrice is passed to the
            // venue instead, and SellFactor / 10 is the percentDiff.
            var result = await ExecuteLiveOrderAndResolveAsync(mrkt, MarketConnection.OrderSide.Sell, symbol, bot.GetStakedPurchaseQty(),
                price > 0m ? price : bot.StakedPrice, (float)bot.SellFactor / 10f, bot, intentKind, $"r{iteration}");
            if (!result.Booked) return;
            historySvc.Save(new TradeBotHistory
            {
                TradeBotId = bot.Id, Round = iteration, OpenTime = ResolveMoveOpenTime(history), Symbol = symbol,
                Action = (long)TradeBotHistory.eAction.Sell, TransactionAmount = result.ExecutedQty, FillPrice = result.AveragePrice,
                Profit = result.Receipt.AppliedRealizedPnl, AssetValue = bot.GetCurrentQty(), ActualValue = price,
                SellReason = intentKind == LiveOrderIntents.StopCloseOut ? (long)TradeBotHistory.eSellReason.SessionStopped : 0L,
                MarketRegime = currentRoundRegime.ToAuditLabel()
            }, dbSessionConnectionString);
        }

        /// <summary>
        /// Places a live market order and books what the venue filled. The intent is stored (and
        /// claims the bot's slot for that side and symbol) before the venue is called, so a lost
        /// response can be reconciled. A buy's <paramref name="quantity"/> is quote funds, a sell's
        /// the base quantity.
        /// </summary>
        protected async Task<LiveOrderExecutionResult> ExecuteLiveOrderAndResolveAsync(MarketConnection mrkt, MarketConnection.OrderSide side,
            string symbol, decimal quantity, decimal price, float percentDiff, TradeBot bot, string intentKind, string intentKey)
        {
            // A buy's funds cover the quote at a fill up to percentDiff percent above the round's price,
            // and the fee the ledger takes on top of it.
            var orderQty = side == MarketConnection.OrderSide.Buy
                ? (price > 0m ? quantity / (1m + exchangeFees.GetValueOrDefault(symbol, 0.001m)) / (price * (1m + (decimal)percentDiff / 100m)) : 0m) : quantity;
            // Example for orderQty: 100 quote funds, fee 0.001 (the default for a symbol not in
            // exchangeFees), price 50 and percentDiff 0.5 give 100 / 1.001 / 50.25 ≈ 1.988 base
            // units. The intent id joins kind, bot, key and a Guid, and is cut to 64 characters.
            var intentId = $"{intentKind}:{bot.Id}:{intentKey}:{Guid.NewGuid():N}";
            var receipt = new OrderReceipt
            {
                Symbol = symbol, OrderSide = side.ToString(), OrderType = "MARKET", BotId = bot.Id, Market = settings?.Market ?? string.Empty,
                IntentId = intentId.Length > 64 ? intentId[..64] : intentId,
                IntentKind = intentKind, Status = "PENDING_SUBMIT", OrigQty = LiveOrderReconciliation.Format(orderQty),
                ExecutedQty = "0", CummulativeQuoteQty = "0", OrderDateTime = DateTime.UtcNow
            };
            // A zero quantity, such as a buy at price 0, returns before any intent is reserved.
            if (orderQty <= 0m) return new LiveOrderExecutionResult(receipt, 0m, 0m, false, "EMPTY_ORDER");
            bool reserved;
            // When the reservation fails, the venue is not called and the result is
            // LIVE_ORDER_SLOT_BUSY.
            lock (liveOrderDbLock) reserved = LiveOrderIntentRepository.ReserveIntent(dbConnectionString, receipt);
            if (!reserved) return new LiveOrderExecutionResult(receipt, 0m, 0m, false, "LIVE_ORDER_SLOT_BUSY");
            OrderReceipt placed;
            try
            {
                // The intent id travels with the submission, which lets reconciliation match the
                // venue's order to this receipt.
                placed = await mrkt.CreateOrder(side, symbol, orderQty, price, percentDiff, Settings,
                    new LiveOrderSubmissionRequest { IntentId = receipt.IntentId });
            }
            catch (Exception ex)
            {
                // The outcome is unknown: the receipt stays blocking until reconciliation resolves it.
                receipt.Status = "SUBMISSION_UNKNOWN";
                receipt.FailureReason = ex.Message;
                // The receipt is stored as SUBMISSION_UNKNOWN and nothing is booked to the ledger.
                SaveReceiptOrFault(receipt);
                return new LiveOrderExecutionResult(receipt, 0m, 0m, false, ex.Message);
            }
            // An answer without an OrderId is stored as a rejected, terminal and fully reconciled
            // receipt.
            if (placed == null || string.IsNullOrEmpty(placed.OrderId))
            {
                receipt.Status = placed?.Status ?? "REJECTED";
                receipt.ReconciliationState = LiveOrderTerminalState.Rejected.ToString();
                receipt.ReconciliationComplete = true;
                lock (liveOrderDbLock) LiveOrderIntentRepository.SaveReceiptAndUpdateClaim(dbConnectionString, receipt);
                return new LiveOrderExecutionResult(receipt, 0m, 0m, false, receipt.Status);
            }
            // The venue's order fields are taken into the receipt and its state is computed. The
            // receipt is then saved before the ledger is touched.
            AdoptVenueOrder(receipt, placed, mrkt);
            receipt.ReconciliationState = LiveOrderReconciliation.BuildSnapshot(receipt, logger).State.ToString();
            lock (liveOrderDbLock) LiveOrderIntentRepository.SaveReceiptAndUpdateClaim(dbConnectionString, receipt);
            var family = LiveOrderIntents.FamilyOf(intentKind);
            // CommitLiveFillDelta books only the quantity newly executed since the last booking,
            // applying it with the ledger rules of the intent's family.
            var outcome = CommitLiveFillDelta(bot, receipt, (b, r, snap) => ApplyLiveFillToLedger(b, r, snap, family));
            return new LiveOrderExecutionResult(receipt, outcome.NewlyExecutedQty, outcome.NewlyExecutedQuote, outcome.Applied, outcome.Fault);
        }

        // ---- History helpers ----

        private static SymbolHistory? ResolveLatestCandle(List<SymbolHistory> symHistory, string symbol) =>
            string.IsNullOrEmpty(symbol) ? null : symHistory
                .Where(h => string.Equals(h.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                .MaxBy(h => h.openTime);

        /// <summary>
        /// A symbol without a candle gives 0. Callers treat a price of 0 or less as no price.
        /// </summary>
        private static decimal ResolveCurrentPrice(List<SymbolHistory> symHistory, string symbol) =>
            ResolveLatestCandle(symHistory, symbol)?.lastPrice ?? 0m;

        /// <summary>The candles of the symbols a bot trades, trimmed to its history window.</summary>
        private List<SymbolHistory> SliceHistoryForBot(TradeBot bot, List<SymbolHistory> symHistory, List<WatchedSymbol> symbols)
        {
            // A bot's symbols are its pinned, staked and grid symbols plus its comma-separated
            // watch list. An empty set leaves all candles in the slice.
            var own = new[] { bot.PinnedSymbol, bot.StakedSymbol, bot.GridSymbol }
                .Concat((bot.WatchingSymbols ?? string.Empty).Split(','))
                .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var slice = own.Count == 0 ? symHistory : symHistory.Where(h => own.Contains(h.Symbol)).ToList();
            // Outside a backtest there is no plan and window is null.
            var window = backtestRunContext?.HistoryWindowPlan.Find(bot.Id, bot.ParentBotId);
            if (window == null)
            {
                // TryAdd succeeds once per bot Id, so the fallback is logged only once per bot.
                if (historyWindowFallbackLogged.TryAdd(bot.Id, 0))
                    logger.LogDebug("{Bot} has no history window; it reads the whole round window.", bot.Name);
                return slice;
            }
            // The last EffectiveCandles candles by openTime are kept per symbol, at least 1. Three
            // symbols with a window of 50 give up to 150 rows.
            return slice.GroupBy(h => h.Symbol).SelectMany(g => g.OrderBy(h => h.openTime).TakeLast(Math.Max(1, window.EffectiveCandles))).ToList();
        }

        private long ResolveRoundsSinceLastTrade(TradeBot bot, ITradeBotHistory historySvc)
        {
            // The round cached by the rebalance commits takes precedence. Otherwise the history is
            // scanned, and a bot that never traded gets long.MaxValue.
            if (rebalanceLastTradeRoundByBotId.TryGetValue(bot.Id, out var round)) return iteration - round;
            var last = historySvc.GetAllForBot(bot.Id, dbSessionConnectionString)
                .Where(h => h.Action == (long)TradeBotHistory.eAction.Purchase || h.Action == (long)TradeBotHistory.eAction.Sell)
                .Select(h => (long?)h.Round).Max();
            return last.HasValue ? iteration - last.Value : long.MaxValue;
        }

        /// <summary>The parent's target weight for the clone's symbol; an equal split when none is configured.</summary>
        private long ResolveRebalanceTargetWeightBps(TradeBot clone, string symbol, int cloneCount)
        {
            // The weights are loaded only once, from the parent of the clone that asks first.
            // Later calls reuse the dictionary.
            if (!rebalanceTargetWeightsLoaded)
            {
                foreach (var w in TradeBotWeight.GetAllForBot(clone.ParentBotId, dbConnectionString))
                    rebalanceTargetWeightBpsBySymbol[w.Symbol] = w.WeightBps;
                rebalanceTargetWeightsLoaded = true;
            }
            // A symbol with no configured weight gets TOTAL_BPS divided evenly over cloneCount,
            // which is taken as at least 1.
            return rebalanceTargetWeightBpsBySymbol.TryGetValue(symbol, out var bps) ? bps : TradeBotWeight.TOTAL_BPS / Math.Max(1, cloneCount);
        }

        /// <summary>Records an idle clone's equity when it changed or at most every IDLE_EQUITY_SNAPSHOT_MAX_ROUNDS rounds.</summary>
        private void RecordIdleEquitySnapshot(TradeBot bot, string symbol, decimal price, List<SymbolHistory> botHistory, ITradeBotHistory historySvc)
        {
            // Equity is free funds plus staked quantity times the price.
            var equity = bot.GetCurrentQty() + bot.GetStakedPurchaseQty() * price;
            // Nothing is written when this round already has a snapshot, or when equity is
            // unchanged and fewer than IDLE_EQUITY_SNAPSHOT_MAX_ROUNDS rounds have passed. With a
            // maximum of 10 and an unchanged value from round 5, the next row comes in round 15.
            if (lastEquitySnapshotByBotId.TryGetValue(bot.Id, out var last)
                && (last.RoundId == iteration || (last.Equity == equity && iteration - last.RoundId < IDLE_EQUITY_SNAPSHOT_MAX_ROUNDS)))
                return;
            lastEquitySnapshotByBotId[bot.Id] = (iteration, equity);
            historySvc.Save(new TradeBotHistory
            {
                TradeBotId = bot.Id, Round = iteration, OpenTime = ResolveMoveOpenTime(botHistory), Symbol = symbol,
                Action = (long)TradeBotHistory.eAction.Hodl, AssetValue = equity, ActualValue = price,
                MarketRegime = currentRoundRegime.ToAuditLabel()
            }, dbSessionConnectionString);
        }

        /// <summary>
        /// An unbooked live order, or a plan with neither a live result nor a buy fill, returns
        /// without saving. Otherwise the trade round is cached for ResolveRoundsSinceLastTrade.
        /// </summary>
        private void CommitRebalanceBuy(RebalanceTradePlan plan, RebalanceOrderOutcome outcome, ITradeBotHistory historySvc)
        {
            var history = CreateLadderHistory(plan.Clone, TradeBotHistory.eAction.Purchase, plan.Candle, plan.CurrentPrice);
            if (outcome.Live != null)
            {
                if (!outcome.Live.Booked) return;
                DecorateLadderBuyHistory(plan.Clone, history, plan.Symbol, outcome.Live.ExecutedQty, outcome.Live.AveragePrice, 0m);
            }
            else if (outcome.BuyFill != null)
            {
                ApplyWeightedLadderBuy(plan.Clone, plan.Symbol, outcome.BuyFill.Quantity, outcome.BuyFill.CostBasis, outcome.BuyFill.FillPrice);
                DecorateLadderBuyHistory(plan.Clone, history, plan.Symbol, outcome.BuyFill.Quantity, outcome.BuyFill.FillPrice, outcome.BuyFill.FeePaid);
            }
            else return;
            rebalanceLastTradeRoundByBotId[plan.Clone.Id] = iteration;
            historySvc.Save(history, dbSessionConnectionString);
        }

        private void CommitRebalanceSell(RebalanceTradePlan plan, RebalanceOrderOutcome outcome, ITradeBotHistory historySvc)
        {
            var history = CreateLadderHistory(plan.Clone, TradeBotHistory.eAction.Sell, plan.Candle, plan.CurrentPrice);
            history.Symbol = plan.Symbol;
            if (outcome.Live != null)
            {
                if (!outcome.Live.Booked) return;
                DecorateLadderSellHistory(plan.Clone, history, outcome.Live.ExecutedQty, plan.CurrentPrice, outcome.Live.AveragePrice, 0m,
                    outcome.Live.Receipt.AppliedRealizedPnl);
            }
            else if (outcome.SellFill != null)
            {
                // The profit is the net proceeds minus what ApplyAverageCostLadderSell returns.
                // Proceeds of 110 against a return of 100 count 10 as profit and one winning
                // trade.
                var pnl = outcome.SellFill.NetProceeds - ApplyAverageCostLadderSell(plan.Clone, plan.Quantity, outcome.SellFill.NetProceeds);
                plan.Clone.TotalSimulatedTrades += 1;
                if (pnl > 0m) plan.Clone.TotalSimulatedWinningTrades += 1;
                plan.Clone.TotalSimulatedFundsGained += pnl;
                DecorateLadderSellHistory(plan.Clone, history, plan.Quantity, plan.CurrentPrice, outcome.SellFill.FillPrice, outcome.SellFill.FeePaid, pnl);
            }
            else return;
            rebalanceLastTradeRoundByBotId[plan.Clone.Id] = iteration;
            historySvc.Save(history, dbSessionConnectionString);
        }

        // ---- Ladder and grid ----

        /// <summary>True when the bot's regime filter refuses new entries in the round's regime.</summary>
        private bool RegimeBlocksNewEntries(TradeBot bot) =>
            bot.RegimeFilterEnabled > 0 && (bot.AllowedRegimesMask & (1L << (int)currentRoundRegime)) == 0;

        /// <summary>
        /// OpenTime is the replay time while a backtest round is positioned, and the candle's own
        /// time otherwise.
        /// </summary>
        private TradeBotHistory CreateLadderHistory(TradeBot bot, TradeBotHistory.eAction action, SymbolHistory candle, decimal levelPrice) => new()
        {
            TradeBotId = bot.Id, Round = iteration, Symbol = candle.Symbol, Action = (long)action,
            OpenTime = backtestRunContext?.CurrentOpenTime is > 0 ? backtestRunContext.CurrentOpenTime : candle.openTime,
            ActualValue = candle.lastPrice, PurchasePrice = levelPrice, AssetValue = bot.GetCurrentQty(),
            MarketRegime = currentRoundRegime.ToAuditLabel()
        };

        private TradeBotHistory? ApplySimulatedLadderBuyLevel(TradeBot bot, string symbol, SymbolHistory candle, LadderLevelFill fill)
        {
            // A buy level is not filled when the bot has no free funds. A sell level below is not
            // filled when nothing is staked.
            if (bot.GetCurrentQty() <= 0m) return null;
            var history = CreateLadderHistory(bot, TradeBotHistory.eAction.Purchase, candle, fill.Level.LevelPrice);
            ApplySimulatedLadderBuyFill(bot, history, symbol, fill.Level.LevelPrice, fill.Level.Quantity);
            return history;
        }

        private TradeBotHistory? ApplySimulatedLadderSellLevel(TradeBot bot, SymbolHistory candle, LadderLevelFill fill)
        {
            if (bot.GetStakedPurchaseQty() <= 0m) return null;
            var history = CreateLadderHistory(bot, TradeBotHistory.eAction.Sell, candle, fill.Level.LevelPrice);
            ApplySimulatedLadderSellFill(bot, history, fill.Level.LevelPrice, fill.Level.Quantity);
            return history;
        }

        private async Task<TradeBotHistory?> ApplyLiveLadderBuyFill(MarketConnection mrkt, TradeBot bot, string symbol, SymbolHistory candle, LadderLevelFill fill)
        {
            // The buy is capped at the bot's free funds. The intent key is "L" plus the level Id,
            // which ties the order to its level.
            var result = await ExecuteLiveOrderAndResolveAsync(mrkt, MarketConnection.OrderSide.Buy, symbol,
                Math.Min(fill.Level.Quantity, bot.GetCurrentQty()), fill.Level.LevelPrice, (float)bot.BuyFactor / 10f, bot,
                LiveOrderIntents.LadderBuy, $"L{fill.Level.Id}");
            return result.Booked ? CompleteLiveLevel(bot, candle, fill, result, TradeBotHistory.eAction.Purchase) : null;
        }

        private async Task<TradeBotHistory?> ApplyLiveLadderSellFill(MarketConnection mrkt, TradeBot bot, SymbolHistory candle, LadderLevelFill fill)
        {
            var result = await ExecuteLiveOrderAndResolveAsync(mrkt, MarketConnection.OrderSide.Sell, bot.StakedSymbol,
                Math.Min(fill.Level.Quantity, bot.GetStakedPurchaseQty()), fill.Level.LevelPrice, (float)bot.SellFactor / 10f, bot,
                LiveOrderIntents.LadderSell, $"L{fill.Level.Id}");
            return result.Booked ? CompleteLiveLevel(bot, candle, fill, result, TradeBotHistory.eAction.Sell) : null;
        }

        /// <summary>A booked live level: its history row and the level marked filled.</summary>
        private TradeBotHistory CompleteLiveLevel(TradeBot bot, SymbolHistory candle, LadderLevelFill fill, LiveOrderExecutionResult result, TradeBotHistory.eAction action)
        {
            var history = CreateLadderHistory(bot, action, candle, fill.Level.LevelPrice);
            history.TransactionAmount = result.ExecutedQty;
            history.FillPrice = result.AveragePrice;
            history.Profit = action == TradeBotHistory.eAction.Sell ? result.Receipt.AppliedRealizedPnl : 0m;
            // This save uses a new TradeBotHistoryService rather than the round's fault-tracking
            // service.
            SaveFilledLevel(new TradeBotHistoryService(), history, fill);
            return history;
        }

        /// <summary>A filled level's history row is saved and the level marked filled, together under the live-order lock.</summary>
        private void SaveFilledLevel(ITradeBotHistory historySvc, TradeBotHistory history, LadderLevelFill fill)
        {
            // The history row and the filled state of the level are written under one lock. Other
            // lock holders never see one without the other.
            lock (liveOrderDbLock)
            {
                historySvc.Save(history, dbSessionConnectionString);
                fill.Level.State = TradeBotLadderLevel.STATE_FILLED;
                activeLadderStore.Save(fill.Level, dbSessionConnectionString);
            }
        }

        /// <summary>
        /// One grid step: the grid spans the configured range (or the round window's low..high),
        /// buy levels wait on the lines below the price; a filled buy lays a sell one line up and a
        /// filled sell a buy one line down. A price beyond the range by GridStopOutsideBps closes the grid.
        /// </summary>
        private async Task GridRoundStepForBotAsync(TradeBot bot, List<SymbolHistory> symHistory, MarketConnection mrkt,
            ITradeBotHistory historySvc, ITradeBot botSvc, List<WatchedSymbol> symbols, bool firstRound,
            ExclusiveAssetEntryBlock? entryBlock, bool allowsEntries)
        {
            // The symbol is the GridSymbol if set, else the first non-empty watch list entry, else
            // the round's first symbol, else empty.
            var symbol = !string.IsNullOrEmpty(bot.GridSymbol) ? bot.GridSymbol
                : (bot.WatchingSymbols ?? string.Empty).Split(',').FirstOrDefault(s => s.Length > 0) ?? symbols.FirstOrDefault()?.Symbol ?? string.Empty;
            var candle = ResolveLatestCandle(symHistory, symbol);
            if (candle == null) return;
            var live = bot.CurrentState == (long)TradeBot.eBotState.Live;
            // A grid starts on its whole budget (the session start leaves the bot unfunded).
            if (firstRound && bot.GetCurrentQty() == 0m && bot.GetStakedPurchaseQty() <= 0m) bot.SetCurrentQty(bot.InitialQty);
            // The range is resolved once per bot and cached; SaveBacktestCheckpoint saves it. A
            // configured range needs a low above 0 and a high above the low. Otherwise the
            // symbol's lowest low and highest high in the round window are used.
            var (lower, upper) = gridResolvedRangeByBotId.GetOrAdd(bot.Id, _ => bot.GridRangeLowPrice > 0m && bot.GridRangeHighPrice > bot.GridRangeLowPrice
                ? (bot.GridRangeLowPrice, bot.GridRangeHighPrice)
                : (symHistory.Where(h => h.Symbol == symbol).Min(h => h.lowPrice), symHistory.Where(h => h.Symbol == symbol).Max(h => h.highPrice)));
            if (upper <= lower) return;
            var lines = GridStrategy.Lines(lower, upper, bot.GridLines);
            // Each line gets InitialQty divided by the clamped line count. A budget of 1000 over
            // 10 lines gives 100 per line.
            var perLine = bot.InitialQty / GridStrategy.ClampGridLines(bot.GridLines);
            var stop = bot.GridStopOutsideBps / 10000m;
            // With a lower bound of 100 and 200 bps, a price below 98 stops the grid. A
            // GridStopOutsideBps of 0 turns the stop off.
            if (bot.GridStopOutsideBps > 0 && (candle.lastPrice < lower * (1m - stop) || candle.lastPrice > upper * (1m + stop)))
            {
                lock (liveOrderDbLock) activeLadderStore.CancelPendingForBot(bot.Id, dbSessionConnectionString);
                if (bot.GetStakedPurchaseQty() > 0m)
                {
                    if (live) await ExecuteSell(mrkt, symHistory, bot, historySvc, LiveOrderIntents.GridLiquidation);
                    else
                    {
                        var history = CreateLadderHistory(bot, TradeBotHistory.eAction.Sell, candle, candle.lastPrice);
                        ApplySimulatedLadderSellFill(bot, history, candle.lastPrice, bot.GetStakedPurchaseQty());
                        historySvc.Save(history, dbSessionConnectionString);
                    }
                }
                botSvc.Save(bot, dbConnectionString);
                return;
            }
            List<TradeBotLadderLevel> pending;
            lock (liveOrderDbLock) pending = activeLadderStore.GetPendingForBot(bot.Id, dbSessionConnectionString);
            var entriesAllowed = allowsEntries && entryBlock == null && !RegimeBlocksNewEntries(bot);
            // A fresh grid lays buy levels only on lines strictly below the last price. It does so
            // only with no pending level, no stake and entries allowed, and returns without
            // checking fills this round.
            if (pending.Count == 0 && bot.GetStakedPurchaseQty() <= 0m && entriesAllowed)
            {
                lock (liveOrderDbLock) activeLadderStore.InsertBulk(ToPendingLevels(bot, lines.Where(p => p < candle.lastPrice)
                    .Select(p => new LadderLevelSpec(TradeBotLadderLevel.SIDE_BUY, p, perLine))), dbSessionConnectionString);
                botSvc.Save(bot, dbConnectionString);
                return;
            }
            var next = new List<LadderLevelSpec>();
            // Ordering by the boolean puts false first, so sell fills are handled before buy
            // fills.
            foreach (var fill in LadderEngine.CheckFills(candle, pending).OrderBy(f => f.Level.Side == TradeBotLadderLevel.SIDE_BUY))
            {
                var isBuy = fill.Level.Side == TradeBotLadderLevel.SIDE_BUY;
                // A blocked buy fill is not executed, and its level stays pending.
                if (isBuy && !entriesAllowed) continue;
                TradeBotHistory? history;
                if (live)
                    history = isBuy ? await ApplyLiveLadderBuyFill(mrkt, bot, symbol, candle, fill) : await ApplyLiveLadderSellFill(mrkt, bot, candle, fill);
                else
                {
                    history = isBuy ? ApplySimulatedLadderBuyLevel(bot, symbol, candle, fill) : ApplySimulatedLadderSellLevel(bot, candle, fill);
                    // Simulated fills are saved here. Live fills were already saved by
                    // CompleteLiveLevel.
                    if (history != null) SaveFilledLevel(historySvc, history, fill);
                }
                if (history == null) continue;
                var index = lines.FindIndex(p => p >= fill.Level.LevelPrice);
                if (isBuy && index + 1 < lines.Count)
                    next.Add(new LadderLevelSpec(TradeBotLadderLevel.SIDE_SELL, lines[index + 1], history.TransactionAmount));
                else if (!isBuy && index > 0)
                    next.Add(new LadderLevelSpec(TradeBotLadderLevel.SIDE_BUY, lines[index - 1], perLine));
            }
            if (next.Count > 0) lock (liveOrderDbLock) activeLadderStore.InsertBulk(ToPendingLevels(bot, next), dbSessionConnectionString);
            lock (liveOrderDbLock) botSvc.Save(bot, dbConnectionString);
        }

        // ---- Monitor rounds ----

        /// <summary>Bots of the session's mode that hold a position.</summary>
        private static List<TradeBot> SelectMonitorBots(string? mode, IEnumerable<TradeBot> tradeBots)
        {
            // A Trading mode selects Live bots, and any other mode selects SimulateOnly bots.
            var state = IsTradingMode(mode ?? string.Empty, MelriVelSettings.TradingMode.Trading) ? (long)TradeBot.eBotState.Live : (long)TradeBot.eBotState.SimulateOnly;
            return tradeBots.Where(b => b.CurrentState == state && b.GetStakedPurchaseQty() > 0m && !string.IsNullOrEmpty(b.StakedSymbol)).ToList();
        }

        /// <summary>
        /// The result has one entry per distinct staked symbol, compared case-insensitively, each
        /// with Factor "1".
        /// </summary>
        private static List<WatchedSymbol> BuildMonitorSymbols(List<TradeBot> bots, string? market) =>
            bots.Select(b => b.StakedSymbol).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(s => new WatchedSymbol { Symbol = s, Factor = "1" }).ToList();

        /// <summary>Asks a session market's clock (at most every PdtGuardService.MarketClockRefreshInterval).</summary>
        private async Task<bool> IsMarketClosedNowAsync(MarketConnection mrkt)
        {
            // A market that is not session-based is never reported closed.
            if (!mrkt.IsSessionBased) return false;
            if (cachedMarketClock == null || DateTime.UtcNow - marketClockFetchedAtUtc > PdtGuardService.MarketClockRefreshInterval)
            {
                cachedMarketClock = await mrkt.GetMarketClockAsync();
                marketClockFetchedAtUtc = DateTime.UtcNow;
                // The closed message is logged only when the next open time changes while the
                // market is closed, so it appears once per closure.
                if (cachedMarketClock.NextOpenUtc != lastLoggedNextOpenUtc && !cachedMarketClock.IsOpen)
                {
                    lastLoggedNextOpenUtc = cachedMarketClock.NextOpenUtc;
                    logger.LogInformation("Market closed; next open {NextOpen:o}.", cachedMarketClock.NextOpenUtc);
                }
            }
            return !cachedMarketClock.IsOpen;
        }

        /// <summary>Bots whose position shrank during the round (the exits a monitor round made).</summary>
        private static int CountDueMonitorHoldings(List<TradeBot> bots, Dictionary<long, decimal> startingStakeByBotId) =>
            bots.Count(b => startingStakeByBotId.TryGetValue(b.Id, out var start) && b.GetStakedPurchaseQty() < start);
    }
}
