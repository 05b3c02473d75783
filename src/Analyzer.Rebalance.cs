/*
 * Runs the rebalancing step for clone bots (bots with a positive ParentBotId) and records
 * buy-and-hold benchmark prices for the session. For each round, a trade plan is built for every
 * clone whose holding is far enough from its target weight. Sell orders are then started together
 * and drained in plan order, and only after that are the buy orders started and drained. Each
 * finished order is committed to history, and its clone is saved. Separate helpers fold clone
 * counters back into their parent bots or delete clones outright. A lazily finalized symbol list
 * drives one benchmark price point per symbol per captured round.
 */
namespace MelriVel
{
    using MelriVel.Bots;
    using MelriVel.Data;
    using MelriVel.Data.Interfaces;
    using MelriVel.Services;
    using MelriVel.Services.Backtest;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.WebSockets;
    using System.Net.Mail;
    using System.Net.NetworkInformation;
    using System.Text.Json;
    using System.Threading.Tasks;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using Newtonsoft.Json.Linq;
    using ILGPU.Runtime.Cuda;
    using System.Runtime.CompilerServices;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Data.Sqlite;

    public partial class Analyzer
    {
        /// <summary>
        /// Fixes the benchmark symbol list for the session. It uses the preset candidates if any
        /// exist; otherwise it derives them from the history's symbols through
        /// DistinctSymbolsInOrder. It then keeps at most MAX_BUY_HOLD_BENCHMARK_SYMBOLS of them and
        /// sets the finalized flag. If neither source yields a symbol, it returns without setting
        /// the flag, so a later round with more history can try again.
        /// </summary>
        private void FinalizeSessionBuyHoldBenchmarkSymbols(List<SymbolHistory>? symHistory)
        {
            var candidates = sessionBuyHoldBenchmarkCandidates;
            if (candidates.Count == 0)
            {
                // A null history is treated as empty, so this yields no candidates and the method
                // returns early.
                candidates = DistinctSymbolsInOrder((symHistory ?? new List<SymbolHistory>()).Select(h => h.Symbol));
                if (candidates.Count == 0)
                    return;
                sessionBuyHoldBenchmarkCandidates = candidates;
                // The capped flag is set only in this derived branch. For example, if the maximum
                // were 5 and the history held 8 symbols, the flag would be true and only the first
                // 5 would be benchmarked.
                sessionBuyHoldBenchmarkCapped = candidates.Count > MAX_BUY_HOLD_BENCHMARK_SYMBOLS;
            }

            sessionBuyHoldBenchmarkSymbols = candidates.Take(MAX_BUY_HOLD_BENCHMARK_SYMBOLS).ToList();
            sessionBuyHoldBenchmarkFinalized = true;
        }

        /// <summary>
        /// These properties expose the session benchmark state to other classes. The lists are
        /// returned as the same list instances, typed as read-only, so later reassignment of the
        /// fields is visible through them.
        /// </summary>
        internal IReadOnlyList<string> SessionBuyHoldBenchmarkSymbols =>
            sessionBuyHoldBenchmarkSymbols;

        internal IReadOnlyList<string> SessionBuyHoldBenchmarkCandidates =>
            sessionBuyHoldBenchmarkCandidates;

        internal bool SessionBuyHoldBenchmarkCapped => sessionBuyHoldBenchmarkCapped;

        internal string SessionBuyHoldBenchmarkMode =>
            sessionBuyHoldBenchmarkMode;

        /// <summary>
        /// Writes one price point per benchmark symbol for the given round. It returns early when
        /// the mode string is empty, when the round is not selected for capture, or when there are
        /// no symbols or no history. The symbol list is finalized on the first round that passes
        /// the first two checks.
        /// </summary>
        internal void CaptureSessionBuyHoldBenchmarkRound(long round, List<SymbolHistory>? symHistory)
        {
            if (sessionBuyHoldBenchmarkMode.Length == 0)
                return;
            if (!ShouldCaptureSessionBuyHoldBenchmarkRound(round))
                return;
            if (!sessionBuyHoldBenchmarkFinalized)
                FinalizeSessionBuyHoldBenchmarkSymbols(symHistory);
            if (sessionBuyHoldBenchmarkSymbols.Count == 0
                || symHistory == null || symHistory.Count == 0)
                return;

            var points = new List<SessionBuyHoldBenchmarkPoint>();
            foreach (var symbol in sessionBuyHoldBenchmarkSymbols)
            {
                // Picks the newest candle for the symbol by openTime, matching names
                // case-insensitively. A symbol with no candle in this round's history gets no
                // point.
                var candle = symHistory
                    .Where(h => string.Equals(h.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(h => h.openTime)
                    .FirstOrDefault();
                if (candle == null)
                    continue;

                points.Add(new SessionBuyHoldBenchmarkPoint
                {
                    Symbol = symbol,
                    Round = round,
                    OpenTime = sessionRunWindow == null
                        ? candle.openTime
                        : Math.Max(candle.openTime, sessionRunWindow.RequestedStartUtc.Ticks),
                    Price = candle.lastPrice
                });
            }

            if (points.Count == 0)
                return;

            if (backtestRunContext != null &&
                settings?.CurrentTradingMode == MelriVelSettings.TradingMode.Backtesting.ToString())
            {
                // All points of the round go to the session database in a single bulk insert.
                SessionBuyHoldBenchmarkPoint.InsertBulk(points, dbSessionConnectionString);
            }
            else
            {
                SessionBuyHoldBenchmarkPoint.InsertBulk(points, dbSessionConnectionString);
            }
        }

        /// <summary>
        /// Deletes every bot with a positive ParentBotId from the store and from the passed list,
        /// without adding its totals to any parent. The ToList snapshot is needed because the loop
        /// removes items from the same list, and changing a List while enumerating it throws.
        /// </summary>
        private void SweepOrphanClones(List<TradeBot> bots)
        {
            foreach (var clone in bots.Where(b => b.ParentBotId > 0).ToList())
            {
                TradeBot.Delete(clone, dbConnectionString);
                bots.Remove(clone);
            }
        }

        /// <summary>
        /// Adds each clone's counters and funds gained into its parent, saves the parent, then
        /// deletes all clones. The parent is looked up in the list first and then by id in the
        /// database. If neither finds it, that group's totals are dropped, but its clones are still
        /// deleted. For example, a parent with TotalTrades 10 and two clones with 3 and 4 ends with
        /// 17.
        /// </summary>
        private void RollupRebalanceClones(List<TradeBot> tradeBots)
        {
            var clones = tradeBots.Where(b => b.ParentBotId > 0).ToList();
            if (clones.Count == 0) return;
            // A HashSet makes each parent get updated and saved once, however many clones point to
            // it.
            var parentIds = clones.Select(c => c.ParentBotId).ToHashSet();
            foreach (var parentId in parentIds)
            {
                var parent = tradeBots.FirstOrDefault(b => b.Id == parentId);
                if (parent == null)
                    parent = TradeBot.GetById(parentId, dbConnectionString);
                if (parent == null) continue;
                var siblings = clones.Where(c => c.ParentBotId == parentId).ToList();
                parent.TotalRounds += siblings.Sum(c => c.TotalRounds);
                parent.TotalWins += siblings.Sum(c => c.TotalWins);
                parent.TotalTrades += siblings.Sum(c => c.TotalTrades);
                parent.TotalWinningTrades += siblings.Sum(c => c.TotalWinningTrades);
                parent.TotalSimulatedRounds += siblings.Sum(c => c.TotalSimulatedRounds);
                parent.TotalSimulatedWins += siblings.Sum(c => c.TotalSimulatedWins);
                parent.TotalSimulatedTrades += siblings.Sum(c => c.TotalSimulatedTrades);
                parent.TotalSimulatedWinningTrades += siblings.Sum(c => c.TotalSimulatedWinningTrades);
                parent.TotalFundsGained += siblings.Sum(c => c.TotalFundsGained);
                parent.TotalSimulatedFundsGained += siblings.Sum(c => c.TotalSimulatedFundsGained);
                TradeBot.Save(parent, dbConnectionString);
            }
            foreach (var clone in clones)
                TradeBot.Delete(clone, dbConnectionString);
            // Uses the same predicate as the clone selection, so the in-memory list matches the
            // rows just deleted.
            tradeBots.RemoveAll(b => b.ParentBotId > 0);
            this.logger.LogInformation($"Rolled up {clones.Count} rebalance clones and removed them.");
        }

        /// <summary>
        /// Derives the watched symbols from the history and delegates to the full overload. Each
        /// non-blank symbol appears once, in first-seen order, with Factor "1".
        /// </summary>
        protected Task RebalanceRoundStep(List<TradeBot> rebalanceClones,
                                          List<TradeBot> allBots,
                                          List<SymbolHistory> symHistory,
                                          MarketConnection mrkt,
                                          ITradeBotHistory historySvc,
                                          ITradeBot botSvc,
                                          bool firstRound)
        {
            // HashSet.Add returns false for a repeat, so only the first candle of each symbol
            // passes. Input "BTC", "btc", "ETH" yields BTC and ETH.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var symbols = symHistory
                .Where(candle => !string.IsNullOrWhiteSpace(candle.Symbol) && seen.Add(candle.Symbol))
                .Select(candle => new WatchedSymbol { Symbol = candle.Symbol, Factor = "1" })
                .ToList();
            return RebalanceRoundStep(rebalanceClones, allBots, symHistory, mrkt, historySvc, botSvc,
                symbols, firstRound);
        }

        /// <summary>
        /// Runs one rebalance round in two phases: all sells, then all buys. A phase's failures are
        /// thrown as one AggregateException only after the whole phase is drained. Every order in
        /// that phase that succeeded is therefore committed before the throw, and a sell failure
        /// prevents the buy phase from starting.
        /// </summary>
        protected async Task RebalanceRoundStep(List<TradeBot> rebalanceClones,
                                                List<TradeBot> allBots,
                                                List<SymbolHistory> symHistory,
                                                MarketConnection mrkt,
                                                ITradeBotHistory historySvc,
                                                ITradeBot botSvc,
                                                List<WatchedSymbol> symbols,
                                                bool firstRound)
        {
            if (rebalanceClones.Count == 0 || stopRequested) return;
            var plans = BuildRebalanceTradePlans(rebalanceClones, allBots, symHistory, historySvc, symbols);
            if (plans.Count == 0 || stopRequested) return;
            // ToList calls StartRebalanceOrder for every sell now, so all sell tasks are running
            // before the first is awaited.
            var sellExecutions = plans
                .Where(p => p.Side == "Sell")
                .Select(p => StartRebalanceOrder(mrkt, p))
                .ToList();
            var sellFailures = await DrainAndCommitRebalanceOrdersAsync(sellExecutions, historySvc, botSvc);
            if (sellFailures.Count > 0)
                throw new AggregateException("Rebalance sell task failure(s) after drain.", sellFailures);
            // A stop request seen here still leaves the sells fully committed; only the buy phase
            // is skipped.
            if (stopRequested)
            {
                this.logger.LogInformation($"RebalancePhaseSkipped: stop requested during round {iteration}; sells drained, buys skipped.");
                return;
            }
            var buyExecutions = plans
                .Where(p => p.Side == "Buy")
                .Select(p => StartRebalanceOrder(mrkt, p))
                .ToList();
            var buyFailures = await DrainAndCommitRebalanceOrdersAsync(buyExecutions, historySvc, botSvc);
            if (buyFailures.Count > 0)
                throw new AggregateException("Rebalance buy task failure(s) after drain.", buyFailures);
        }

        /// <summary>
        /// Builds the round's trade plans. Portfolio value covers every bot in SimulateOnly or Live
        /// state, priced from the full history, while each clone is priced from its own slice of
        /// the history. A clone that gets no trade has an idle equity snapshot recorded instead.
        /// botOrderIndex counts only planned trades across both sides and later sets the commit
        /// order.
        /// </summary>
        private List<RebalanceTradePlan> BuildRebalanceTradePlans(List<TradeBot> rebalanceClones,
                                                                  List<TradeBot> allBots,
                                                                  List<SymbolHistory> symHistory,
                                                                  ITradeBotHistory historySvc,
                                                                  List<WatchedSymbol> symbols)
        {
            var plans = new List<RebalanceTradePlan>();
            decimal portfolioValue = RebalanceStrategy.ComputePortfolioValue(
                allBots.Where(b => b.CurrentState == (long)TradeBot.eBotState.SimulateOnly || b.CurrentState == (long)TradeBot.eBotState.Live).ToList(),
                sym => ResolveCurrentPrice(symHistory, sym));
            // A non-positive portfolio value returns no plans and records no idle snapshots for
            // any clone.
            if (portfolioValue <= 0M) return plans;
            var (feeBps, slipBps) = ResolveLadderCostBps();
            int botOrderIndex = 0;
            foreach (var clone in rebalanceClones)
            {
                if (stopRequested) break;
                // PinnedSymbol takes precedence over StakedSymbol. A clone with neither is skipped
                // without a snapshot, as is one whose price resolves to zero or less.
                var sym = !string.IsNullOrEmpty(clone.PinnedSymbol) ? clone.PinnedSymbol : clone.StakedSymbol;
                if (string.IsNullOrEmpty(sym)) continue;
                var botHistory = SliceHistoryForBot(clone, symHistory, symbols);
                decimal currentPrice = ResolveCurrentPrice(botHistory, sym);
                if (currentPrice <= 0M) continue;
                long roundsSinceLastTrade = ResolveRoundsSinceLastTrade(clone, historySvc);
                // A clone traded too recently only gets a snapshot. For example, with
                // RebalanceMinRounds 3 and a last trade 2 rounds ago, 2 < 3, so it waits.
                if (roundsSinceLastTrade < clone.RebalanceMinRounds)
                {
                    RecordIdleEquitySnapshot(clone, sym, currentPrice, botHistory, historySvc);
                    continue;
                }
                decimal currentDeployedValue = RebalanceStrategy.ComputeDeployedValue(
                    clone,
                    s => ResolveCurrentPrice(botHistory, s));
                // The number of clones in this round is passed in as an input to the target
                // weight.
                long targetWeightBps = ResolveRebalanceTargetWeightBps(
                    clone,
                    sym,
                    rebalanceClones.Count);
                // RebalanceStrategy decides whether the deviation passes the clone's threshold,
                // taking its cash reserve into account, and returns the side and a quote-currency
                // trade value.
                var (needsRebalance, side, tradeQuoteValue) = RebalanceStrategy.EvaluateDeviation(
                    portfolioValue,
                    currentDeployedValue,
                    targetWeightBps,
                    clone.RebalanceThresholdBps,
                    clone.RebalanceCashReservePercent);
                if (!needsRebalance || tradeQuoteValue <= 0M)
                {
                    RecordIdleEquitySnapshot(clone, sym, currentPrice, botHistory, historySvc);
                    continue;
                }
                var candle = ResolveLatestCandle(botHistory, sym);
                if (candle == null)
                {
                    RecordIdleEquitySnapshot(clone, sym, currentPrice, botHistory, historySvc);
                    continue;
                }
                // The staked quantity is read before any order, so the plan keeps the pre-trade
                // amount for the sell sizing below and for the commit.
                decimal stakedQtyBefore = clone.GetStakedPurchaseQty();
                decimal qty;
                if (side == "Buy")
                {
                    decimal currentQty = clone.GetCurrentQty();
                    if (currentQty <= 0M)
                    {
                        RecordIdleEquitySnapshot(clone, sym, currentPrice, botHistory, historySvc);
                        continue;
                    }
                    qty = Math.Min(tradeQuoteValue, currentQty);
                }
                else if (side == "Sell")
                {
                    if (stakedQtyBefore <= 0M)
                    {
                        RecordIdleEquitySnapshot(clone, sym, currentPrice, botHistory, historySvc);
                        continue;
                    }
                    // This sells the share of the position that the quote value covers. With 10
                    // staked at a price of 5 (worth 50), a value of 20 gives fraction 0.4 and a
                    // quantity of 4. A value of 80 is capped at fraction 1, which sells all 10.
                    decimal fraction = Math.Min(1M, tradeQuoteValue / (stakedQtyBefore * currentPrice));
                    qty = stakedQtyBefore * fraction;
                }
                else continue;
                if (qty <= 0M)
                {
                    RecordIdleEquitySnapshot(clone, sym, currentPrice, botHistory, historySvc);
                    continue;
                }

                // Fee and slippage in basis points come from the ladder cost settings and are read
                // only by the simulated fill path.
                plans.Add(new RebalanceTradePlan
                {
                    Clone = clone,
                    Symbol = sym,
                    Candle = candle,
                    CurrentPrice = currentPrice,
                    Quantity = qty,
                    StakedQtyBefore = stakedQtyBefore,
                    Side = side,
                    IsLive = clone.CurrentState == (long)TradeBot.eBotState.Live,
                    BotOrderIndex = botOrderIndex++,
                    FeeBps = feeBps,
                    SlippageBps = slipBps
                });
            }

            return plans;
        }

        /// <summary>
        /// Starts the order without awaiting it. Live clones place a real order through the market
        /// connection; simulated ones compute a fill from the cost model on the thread pool.
        /// </summary>
        private RebalanceOrderExecution StartRebalanceOrder(MarketConnection mrkt, RebalanceTradePlan plan)
        {
            Task<RebalanceOrderOutcome> task = plan.IsLive
                ? StartLiveRebalanceOrderAsync(mrkt, plan)
                : Task.Run(() => ComputeSimulatedRebalanceOutcome(plan));
            this.logger.LogInformation($"Rebalance{plan.Side}IntentStarted: bot {plan.Clone.Id} {plan.Symbol} idx {plan.BotOrderIndex} ({(plan.IsLive ? "live" : "simulated")}).");
            return new RebalanceOrderExecution { Plan = plan, Task = task };
        }

        /// <summary>
        /// Places the live order. The limit factor is the clone's buy or sell factor divided by 10,
        /// so a factor of 5 gives 0.5f. Orders are tagged "rebalance:" plus the plan index. Any
        /// exception is returned inside the outcome instead of faulting the task.
        /// </summary>
        private async Task<RebalanceOrderOutcome> StartLiveRebalanceOrderAsync(MarketConnection mrkt, RebalanceTradePlan plan)
        {
            try
            {
                if (plan.Side == "Buy")
                {
                    var execution = await ExecuteLiveOrderAndResolveAsync(
                        mrkt,
                        MarketConnection.OrderSide.Buy,
                        plan.Symbol,
                        plan.Quantity,
                        plan.CurrentPrice,
                        (float)plan.Clone.BuyFactor / 10f,
                        plan.Clone,
                        "rebalance-buy",
                        $"rebalance:{plan.BotOrderIndex}");
                    return new RebalanceOrderOutcome { Live = execution };
                }

                var sellExecution = await ExecuteLiveOrderAndResolveAsync(
                    mrkt,
                    MarketConnection.OrderSide.Sell,
                    plan.Symbol,
                    plan.Quantity,
                    plan.CurrentPrice,
                    (float)plan.Clone.SellFactor / 10f,
                    plan.Clone,
                    "rebalance-sell",
                    $"rebalance:{plan.BotOrderIndex}");
                return new RebalanceOrderOutcome { Live = sellExecution };
            }
            catch (Exception ex)
            {
                return new RebalanceOrderOutcome { Exception = ex };
            }
        }

        /// <summary>
        /// Prices a simulated fill from the current price and quantity, with the plan's fee and
        /// slippage basis points applied by BacktestExecutionCostModel. Exceptions are captured in
        /// the outcome.
        /// </summary>
        private RebalanceOrderOutcome ComputeSimulatedRebalanceOutcome(RebalanceTradePlan plan)
        {
            try
            {
                if (plan.Side == "Buy")
                {
                    return new RebalanceOrderOutcome
                    {
                        BuyFill = BacktestExecutionCostModel.ResolveBuyFill(
                            plan.CurrentPrice,
                            plan.Quantity,
                            plan.FeeBps,
                            plan.SlippageBps)
                    };
                }

                return new RebalanceOrderOutcome
                {
                    SellFill = BacktestExecutionCostModel.ResolveSellFill(
                        plan.CurrentPrice,
                        plan.Quantity,
                        plan.FeeBps,
                        plan.SlippageBps)
                };
            }
            catch (Exception ex)
            {
                return new RebalanceOrderOutcome { Exception = ex };
            }
        }

        /// <summary>
        /// Awaits the executions in BotOrderIndex order, not in completion order. Commits therefore
        /// happen in plan order even though the tasks ran concurrently. Task and commit failures
        /// are logged and collected, and the loop goes on, so one failure does not stop later
        /// commits.
        /// </summary>
        private async Task<List<Exception>> DrainAndCommitRebalanceOrdersAsync(List<RebalanceOrderExecution> executions,
                                                                                ITradeBotHistory historySvc,
                                                                                ITradeBot botSvc)
        {
            var failures = new List<Exception>();

            foreach (var execution in executions.OrderBy(e => e.Plan.BotOrderIndex))
            {
                RebalanceOrderOutcome outcome;
                try
                {
                    // The catch also turns a task that faults or is cancelled despite its own
                    // handler into a failure outcome, so the loop never throws.
                    outcome = await execution.Task;
                }
                catch (Exception ex)
                {
                    outcome = new RebalanceOrderOutcome { Exception = ex };
                }

                if (outcome.Exception != null)
                {
                    failures.Add(outcome.Exception);
                    this.logger.LogError(outcome.Exception, $"Rebalance{execution.Plan.Side}ResultDrained: bot {execution.Plan.Clone.Id} {execution.Plan.Symbol} order task failed: {outcome.Exception.Message}");
                    continue;
                }

                try
                {
                    CommitRebalanceOrder(execution.Plan, outcome, historySvc, botSvc);
                    this.logger.LogDebug($"Rebalance{execution.Plan.Side}ResultCommitted: bot {execution.Plan.Clone.Id} {execution.Plan.Symbol} idx {execution.Plan.BotOrderIndex}.");
                }
                catch (Exception ex)
                {
                    failures.Add(ex);
                    this.logger.LogError(ex, $"{execution.Plan.Clone.Name} could not commit rebalance {execution.Plan.Side} of {execution.Plan.Symbol}: {ex.Message}");
                }
            }

            return failures;
        }

        /// <summary>
        /// Records the fill in history according to the side, then saves the clone through the bot
        /// service. If the side-specific commit throws, the save is skipped and the drain loop
        /// records the failure.
        /// </summary>
        private void CommitRebalanceOrder(RebalanceTradePlan plan,
                                          RebalanceOrderOutcome outcome,
                                          ITradeBotHistory historySvc,
                                          ITradeBot botSvc)
        {
            if (plan.Side == "Buy")
                CommitRebalanceBuy(plan, outcome, historySvc);
            else if (plan.Side == "Sell")
                CommitRebalanceSell(plan, outcome, historySvc);

            botSvc.Save(plan.Clone, dbConnectionString);
        }
    }
}
