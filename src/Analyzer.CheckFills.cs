/*
 * Runs ladder orders for trade bots: it lays pending buy and sell price levels, checks them
 * against the latest candle each round, and applies the levels that filled. Buy levels are laid
 * from an entry price and a budget. Sell levels are laid from the bot's average staked cost and
 * its whole staked quantity, and the levels are kept as pending rows in activeLadderStore.
 * ResolveLadderLevelFills picks the eligible bots and resolves each one concurrently. Simulated
 * fills are priced through BacktestExecutionCostModel, using fee and slippage from the active
 * backtest context, and they update the bot's running staked quantity, cost and average price.
 * After the fills, the bot's leftover levels are cancelled or re-laid and the bot is saved under
 * liveOrderDbLock. GridRoundStep fans grid bots out to their own per-bot step in the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using MelriVel.Data;
using MelriVel.Data.Interfaces;
using MelriVel.Services;
using MelriVel.Services.Backtest;
using MelriVel.Bots;
using Microsoft.Extensions.Logging;

namespace MelriVel
{
    public partial class Analyzer
    {
        /// <summary>
        /// Caps the spend at the bot's cash, GetCurrentQty, so a larger availableFunds never
        /// overdraws it. For example, availableFunds 500 with 300 of cash spends 300. The bot is
        /// updated before the history is filled in, because DecorateLadderBuyHistory reads the
        /// post-buy cash and staked quantity to compute AssetValue.
        /// </summary>
        protected MelriVel.Services.Backtest.BacktestBuyFill ApplySimulatedLadderBuyFill(
            TradeBot tradeBot,
            TradeBotHistory history,
            string symbolToBuy,
            decimal fillPrice,
            decimal availableFunds)
        {
            // Both values are basis points and are zero outside an active backtest run.
            var (feeBps, slippageBps) = ResolveLadderCostBps();
            var fill = BacktestExecutionCostModel.ResolveBuyFill(
                fillPrice,
                Math.Min(availableFunds, tradeBot.GetCurrentQty()),
                feeBps,
                slippageBps);
            ApplyWeightedLadderBuy(
                tradeBot,
                symbolToBuy,
                fill.Quantity,
                fill.CostBasis,
                fill.FillPrice);
            DecorateLadderBuyHistory(tradeBot, history, symbolToBuy, fill.Quantity, fill.FillPrice, fill.FeePaid);
            return fill;
        }

        /// <summary>
        /// Sells at most the staked quantity, and books profit as net proceeds minus the average
        /// cost of the units sold. For example, with 10 units staked at a total cost of 1000,
        /// selling 4 for 480 net removes 400 of cost, so pnl is 80.
        /// </summary>
        protected MelriVel.Services.Backtest.BacktestSellFill ApplySimulatedLadderSellFill(
            TradeBot tradeBot,
            TradeBotHistory history,
            decimal fillPrice,
            decimal requestedQuantity)
        {
            // The staked quantity, symbol and average price are read before
            // ApplyAverageCostLadderSell, because a full sell clears the symbol and zeroes the
            // price.
            var stakedQty = tradeBot.GetStakedPurchaseQty();
            var stakedSymbol = tradeBot.StakedSymbol;
            var triggerPrice = tradeBot.StakedPrice;
            var sellQty = Math.Min(requestedQuantity, stakedQty);
            var (feeBps, slippageBps) = ResolveLadderCostBps();
            var fill = BacktestExecutionCostModel.ResolveSellFill(fillPrice, sellQty, feeBps, slippageBps);
            var costRemoved = ApplyAverageCostLadderSell(tradeBot, sellQty, fill.NetProceeds);
            var pnl = fill.NetProceeds - costRemoved;

            // Live bots update the real counters and every other state updates the simulated ones.
            // A pnl of exactly zero counts as a trade but not as a win.
            if (tradeBot.CurrentState == (long)TradeBot.eBotState.Live)
            {
                tradeBot.TotalTrades += 1;
                if (pnl > 0m)
                {
                    tradeBot.TotalWinningTrades += 1;
                }

                tradeBot.TotalFundsGained += pnl;
            }
            else
            {
                tradeBot.TotalSimulatedTrades += 1;
                if (pnl > 0m)
                {
                    tradeBot.TotalSimulatedWinningTrades += 1;
                }

                tradeBot.TotalSimulatedFundsGained += pnl;
            }

            // Falls back to the pre-sell symbol, because after a full sell tradeBot.StakedSymbol
            // is already empty when DecorateLadderSellHistory runs.
            if (string.IsNullOrEmpty(history.Symbol))
            {
                history.Symbol = stakedSymbol;
            }

            // The raw fillPrice is passed as the trigger price, so the decorator values any
            // remaining stake at that price. The next line then replaces PurchasePrice with the
            // pre-sell average cost.
            DecorateLadderSellHistory(tradeBot, history, sellQty, fillPrice, fill.FillPrice, fill.FeePaid, pnl);
            history.PurchasePrice = triggerPrice;
            return fill;
        }

        /// <summary>
        /// Reads fee and slippage from the current backtest run context, or returns (0, 0) when
        /// there is none, so fills outside a backtest carry no costs.
        /// </summary>
        private (int FeeBps, int SlippageBps) ResolveLadderCostBps()
        {
            var backtestRunContext = GetActiveBacktestRunContext();
            if (backtestRunContext != null)
            {
                return (backtestRunContext.FeeBps, backtestRunContext.SlippageBps);
            }

            return (0, 0);
        }

        /// <summary>
        /// Adds the new lot to the running totals and sets StakedPrice to the weighted average
        /// cost, with fees included through costBasis. For example, 2 units costing 200 plus 1 unit
        /// with a cost basis of 110 gives 3 units costing 310, an average of about 103.33.
        /// </summary>
        private void ApplyWeightedLadderBuy(
            TradeBot tradeBot,
            string symbolToBuy,
            decimal boughtQty,
            decimal costBasis,
            decimal fillPrice)
        {
            var newTotalCost = tradeBot.GetStakedPurchaseCost() + costBasis;
            var newTotalQty = tradeBot.GetStakedPurchaseQty() + boughtQty;
            // Cash is reduced by the full cost basis and floored at zero below.
            var remainingFunds = tradeBot.GetCurrentQty() - costBasis;

            tradeBot.SetCurrentQty(remainingFunds < 0m ? 0m : remainingFunds);
            // CurrentSymbol is kept only while some cash remains and is cleared once the cash
            // reaches zero.
            tradeBot.CurrentSymbol = tradeBot.GetCurrentQty() > 0m ? tradeBot.CurrentSymbol : string.Empty;
            tradeBot.SetStakedPurchaseQty(newTotalQty);
            tradeBot.SetStakedPurchaseCost(newTotalCost);
            tradeBot.StakedSymbol = symbolToBuy;
            // When the new total quantity is zero, the division is skipped and the fill price is
            // used instead.
            tradeBot.StakedPrice = newTotalQty > 0m ? newTotalCost / newTotalQty : fillPrice;
            tradeBot.WatchingSymbols = string.Empty;
        }

        /// <summary>
        /// Removes the sold units' share of the total cost in proportion to quantity, credits the
        /// net proceeds to cash, and returns the cost removed. For example, with 10 units costing
        /// 1000, selling 4 removes 400 and leaves 6 units costing 600, so the average price stays
        /// 100. With nothing staked, or a non-positive sellQty, it returns 0 and changes nothing,
        /// including cash.
        /// </summary>
        private decimal ApplyAverageCostLadderSell(
            TradeBot tradeBot,
            decimal sellQty,
            decimal netProceeds)
        {
            var existingQty = tradeBot.GetStakedPurchaseQty();
            var existingCost = tradeBot.GetStakedPurchaseCost();
            if (existingQty <= 0m || sellQty <= 0m)
            {
                return 0m;
            }

            var quantityConsumed = Math.Min(sellQty, existingQty);
            var costConsumed = existingCost * (quantityConsumed / existingQty);
            var remainingQty = existingQty - quantityConsumed;
            var remainingCost = existingCost - costConsumed;

            tradeBot.SetCurrentQty(tradeBot.GetCurrentQty() + netProceeds);
            // A remainder at or below 1e-10 is treated as fully sold, so rounding dust from the
            // ratio above cannot keep a position open.
            tradeBot.SetStakedPurchaseQty(remainingQty <= 0.0000000001m ? 0m : remainingQty);
            tradeBot.SetStakedPurchaseCost(tradeBot.GetStakedPurchaseQty() <= 0m ? 0m : remainingCost);
            // A closed position clears its symbol and price. Otherwise the average price is
            // recomputed from what remains.
            if (tradeBot.GetStakedPurchaseQty() <= 0m)
            {
                tradeBot.StakedSymbol = string.Empty;
                tradeBot.StakedPrice = 0m;
            }
            else
            {
                tradeBot.StakedPrice = tradeBot.GetStakedPurchaseCost() / tradeBot.GetStakedPurchaseQty();
            }

            return costConsumed;
        }

        /// <summary>
        /// Stamps a history row as a purchase. AssetValue is cash plus the staked quantity marked
        /// at this fill's price.
        /// </summary>
        private void DecorateLadderBuyHistory(
            TradeBot tradeBot,
            TradeBotHistory history,
            string symbolToBuy,
            decimal quantity,
            decimal fillPrice,
            decimal feePaid)
        {
            history.TradeBotId = tradeBot.Id;
            history.Symbol = symbolToBuy;
            history.Action = (long)TradeBotHistory.eAction.Purchase;
            history.TransactionAmount = quantity;
            history.PurchasePrice = fillPrice;
            history.FillPrice = fillPrice;
            // The fee is added to the fee already on the row rather than replacing it.
            history.FeePaid += feePaid;
            history.AssetValue = tradeBot.GetCurrentQty();
            if (!string.IsNullOrEmpty(tradeBot.StakedSymbol))
            {
                history.AssetValue += tradeBot.GetStakedPurchaseQty() * fillPrice;
            }
        }

        /// <summary>
        /// Stamps a history row as a sale. A symbol already on the row is kept, and any remaining
        /// stake is valued at triggerPrice.
        /// </summary>
        private void DecorateLadderSellHistory(
            TradeBot tradeBot,
            TradeBotHistory history,
            decimal quantity,
            decimal triggerPrice,
            decimal fillPrice,
            decimal feePaid,
            decimal pnl)
        {
            history.TradeBotId = tradeBot.Id;
            history.Symbol = string.IsNullOrEmpty(history.Symbol) ? tradeBot.StakedSymbol : history.Symbol;
            history.Action = (long)TradeBotHistory.eAction.Sell;
            history.TransactionAmount = quantity;
            history.PurchasePrice = triggerPrice;
            history.FillPrice = fillPrice;
            history.FeePaid += feePaid;
            history.Profit = pnl;
            history.AssetValue = tradeBot.GetCurrentQty();
            if (!string.IsNullOrEmpty(tradeBot.StakedSymbol))
            {
                history.AssetValue += tradeBot.GetStakedPurchaseQty() * triggerPrice;
            }
        }

        /// <summary>
        /// Does nothing when buy laddering is off.
        /// </summary>
        protected void LayLadderBuyLevels(TradeBot tradeBot, decimal entryPrice, decimal totalBudget)
        {
            if (tradeBot.LadderBuyEnabled <= 0)
            {
                return;
            }

            // Existing pending buy levels are cancelled first, so laying again replaces the old
            // ladder instead of stacking levels. If the engine then returns no specs, the bot is
            // left with no pending buys.
            activeLadderStore.CancelPendingForBotSide(tradeBot.Id, TradeBotLadderLevel.SIDE_BUY, dbSessionConnectionString);

            var specs = LadderEngine.LayBuyLevels(
                entryPrice,
                tradeBot.LadderBuySteps,
                tradeBot.LadderBuyStepBps,
                totalBudget);
            if (specs.Count == 0)
            {
                return;
            }

            // Each level is stored as pending and tagged with the current iteration as its
            // creation round.
            activeLadderStore.InsertBulk(specs.Select(s => new TradeBotLadderLevel
            {
                BotId = tradeBot.Id,
                Side = s.Side,
                LevelPrice = s.LevelPrice,
                Quantity = s.Quantity,
                State = TradeBotLadderLevel.STATE_PENDING,
                CreatedRound = iteration,
            }).ToList(), dbSessionConnectionString);
        }

        /// <summary>
        /// Maps engine specs to pending level rows for the current iteration. A null specs value
        /// yields an empty list.
        /// </summary>
        private List<TradeBotLadderLevel> ToPendingLevels(TradeBot bot, IEnumerable<LadderLevelSpec> specs)
        {
            return (specs ?? Enumerable.Empty<LadderLevelSpec>())
                .Select(spec => new TradeBotLadderLevel
                {
                    BotId = bot.Id,
                    Side = spec.Side,
                    LevelPrice = spec.LevelPrice,
                    Quantity = spec.Quantity,
                    State = TradeBotLadderLevel.STATE_PENDING,
                    CreatedRound = iteration,
                })
                .ToList();
        }

        /// <summary>
        /// Pending sell levels are always cancelled first. New ones are laid only when selling is
        /// enabled and a position with a positive average price exists, so a sold-out bot ends with
        /// no sell levels. The new levels are priced from StakedPrice and sized to the whole staked
        /// quantity.
        /// </summary>
        protected void RefreshLadderSellLevels(TradeBot tradeBot)
        {
            activeLadderStore.CancelPendingForBotSide(tradeBot.Id, TradeBotLadderLevel.SIDE_SELL, dbSessionConnectionString);

            if (tradeBot.LadderSellEnabled <= 0
                || tradeBot.GetStakedPurchaseQty() <= 0m
                || tradeBot.StakedPrice <= 0m)
            {
                return;
            }

            var specs = LadderEngine.LaySellLevels(
                tradeBot.StakedPrice,
                tradeBot.LadderSellSteps,
                tradeBot.LadderSellStepBps,
                tradeBot.GetStakedPurchaseQty());
            if (specs.Count == 0)
            {
                return;
            }

            activeLadderStore.InsertBulk(specs.Select(s => new TradeBotLadderLevel
            {
                BotId = tradeBot.Id,
                Side = s.Side,
                LevelPrice = s.LevelPrice,
                Quantity = s.Quantity,
                State = TradeBotLadderLevel.STATE_PENDING,
                CreatedRound = iteration,
            }).ToList(), dbSessionConnectionString);
        }

        /// <summary>
        /// Resolves ladder fills for one round across all bots.
        /// </summary>
        private async Task ResolveLadderLevelFills(
            List<TradeBot> tradeBots,
            List<SymbolHistory> symHistory,
            MarketConnection mrkt,
            ITradeBotHistory historySvc,
            ITradeBot botSvc,
            ExclusiveAssetResolution exclusiveEntryResolution,
            IReadOnlyCollection<RoundBuyIntent> predictionLadderIntents,
            bool allowsEntries)
        {
            // Only live or simulate-only bots qualify. Grid and Rebalance bots are excluded, and a
            // bot also needs either ladder side enabled and a staked symbol.
            var ladderBots = tradeBots
                .Where(t =>
                (t.CurrentState == (long)TradeBot.eBotState.Live ||
                        t.CurrentState == (long)TradeBot.eBotState.SimulateOnly) &&
                t.StrategyMode != (long)TradeBot.eStrategyMode.Grid &&
                t.StrategyMode != (long)TradeBot.eStrategyMode.Rebalance &&
                (t.LadderBuyEnabled > 0 || t.LadderSellEnabled > 0) &&
                !string.IsNullOrEmpty(t.StakedSymbol))
                .ToList();
            if (ladderBots.Count == 0 || stopRequested)
            {
                return;
            }

            // Bots are resolved concurrently, and ordering by Id only fixes the order in which
            // their tasks start. The per-bot method rethrows its errors, so one bot's failure
            // faults this await.
            await Task.WhenAll(ladderBots
                .OrderBy(bot => bot.Id)
                .Select(bot =>
                {
                    // Only one intent per bot is considered: the lowest IntentOrder, with ties
                    // broken by ordinal IntentKey. The exclusive-entry block is looked up for that
                    // intent alone.
                    var scheduledIntent = predictionLadderIntents
                        .Where(candidate => candidate.BotId == bot.Id)
                        .OrderBy(candidate => candidate.IntentOrder)
                        .ThenBy(candidate => candidate.IntentKey, StringComparer.Ordinal)
                        .FirstOrDefault();
                    var exclusiveEntryBlock = scheduledIntent == null
                        ? null
                        : exclusiveEntryResolution.FindBlock(scheduledIntent.BotId, scheduledIntent.IntentKey);
                    return ResolveLadderFillsForBotAsync(
                        bot,
                        symHistory,
                        mrkt,
                        historySvc,
                        botSvc,
                        exclusiveEntryBlock,
                        allowsEntries);
                }));
        }

        /// <summary>
        /// Resolves one bot's pending ladder levels against the latest candle for its staked
        /// symbol, then tidies its levels and saves the bot. The exclusive block and allowsEntries
        /// apply only to buy levels.
        /// </summary>
        protected async Task ResolveLadderFillsForBotAsync(
            TradeBot tradeBot,
            List<SymbolHistory> symHistory,
            MarketConnection mrkt,
            ITradeBotHistory historySvc,
            ITradeBot botSvc,
            ExclusiveAssetEntryBlock exclusiveEntryBlock = null,
            bool allowsEntries = true)
        {
            try
            {
                var ladderSymbol = tradeBot.StakedSymbol;
                // When there is no candle for the symbol, nothing is checked and the bot is not
                // saved.
                var candle = ResolveLatestCandle(symHistory, ladderSymbol);
                if (candle == null)
                {
                    return;
                }

                List<TradeBotLadderLevel> pending;
                // Store access is serialised with liveOrderDbLock because bots run concurrently.
                lock (liveOrderDbLock)
                {
                    pending = activeLadderStore.GetPendingForBot(tradeBot.Id, dbSessionConnectionString);
                }

                if (pending.Count == 0)
                {
                    return;
                }

                // LadderEngine decides which pending levels this candle reached.
                var fills = LadderEngine.CheckFills(candle, pending);
                if (fills.Count == 0)
                {
                    return;
                }

                // Buys are blocked when the round disallows entries or when the regime filter
                // rejects new entries for this bot.
                var ladderEntryBlocked = !allowsEntries || RegimeBlocksNewEntries(tradeBot);
                var buyFilled = false;
                var exclusiveBlockRecorded = false;
                // Sells run first, in ascending level price, and buys follow in descending level
                // price. For example, fills at sell 110, buy 90, sell 105 and buy 95 are applied
                // as 105, 110, 95, 90. Any sell therefore updates the bot before a buy in the same
                // candle.
                var orderedFills = fills
                    .Where(fill => fill.Level.Side == TradeBotLadderLevel.SIDE_SELL)
                    .OrderBy(fill => fill.Level.LevelPrice)
                    .Concat(fills
                        .Where(fill => fill.Level.Side == TradeBotLadderLevel.SIDE_BUY)
                        .OrderByDescending(fill => fill.Level.LevelPrice));

                foreach (var fill in orderedFills)
                {
                    if (fill.Level.Side == TradeBotLadderLevel.SIDE_BUY)
                    {
                        // A blocked buy is skipped, not cancelled, and stays pending unless the
                        // cleanup after the loop cancels it.
                        if (ladderEntryBlocked)
                        {
                            predictionWorkCounters.RecordBlockedLadderBuy();
                            logger.LogDebug(
                                tradeBot.Name +
                                " regime filter: holding ladder buy level " + fill.Level.LevelPrice.ToString("F8") +
                                " pending in " + currentRoundRegime + " regime.");
                            continue;
                        }

                        // Only one Watching history row is written per call, even when several buy
                        // levels hit. Later blocked buys are skipped without a record.
                        if (exclusiveEntryBlock != null)
                        {
                            if (!exclusiveBlockRecorded)
                            {
                                var blockMessage =
                                    "ExclusiveAssetEntryBlocked: botId=" + tradeBot.Id +
                                    " symbol=" + exclusiveEntryBlock.Intent.Symbol +
                                    " source=" + exclusiveEntryBlock.ReservationSource +
                                    " ownerBotId=" + exclusiveEntryBlock.OwnerBotId +
                                    " reservationKey=" + exclusiveEntryBlock.ReservationKey + ".";
                                var blockedHistory = CreateLadderHistory(
                                    tradeBot,
                                    TradeBotHistory.eAction.Watching,
                                    candle,
                                    fill.Level.LevelPrice);
                                blockedHistory.Note = blockMessage;
                                lock (liveOrderDbLock)
                                {
                                    historySvc.Save(blockedHistory, dbSessionConnectionString);
                                }
                                logger.LogInformation(blockMessage);
                                exclusiveBlockRecorded = true;
                            }
                            continue;
                        }
                    }

                    // The state is captured before the fill is applied.
                    var isLiveFill = tradeBot.CurrentState == (long)TradeBot.eBotState.Live;
                    TradeBotHistory history = null;
                    if (fill.Level.Side == TradeBotLadderLevel.SIDE_BUY)
                    {
                        if (tradeBot.CurrentState == (long)TradeBot.eBotState.Live)
                        {
                            history = await ApplyLiveLadderBuyFill(
                                mrkt,
                                tradeBot,
                                ladderSymbol,
                                candle,
                                fill);
                        }
                        else
                        {
                            history = ApplySimulatedLadderBuyLevel(tradeBot, ladderSymbol, candle, fill);
                        }

                        // A null history means no fill was applied, so buyFilled stays unchanged.
                        // Only simulated fills are passed to SaveFilledLevel here.
                        if (history != null)
                        {
                            if (!isLiveFill) SaveFilledLevel(historySvc, history, fill);
                            buyFilled = true;
                        }
                    }
                    else if (fill.Level.Side == TradeBotLadderLevel.SIDE_SELL)
                    {
                        if (tradeBot.CurrentState == (long)TradeBot.eBotState.Live)
                        {
                            history = await ApplyLiveLadderSellFill(
                                mrkt,
                                tradeBot,
                                candle,
                                fill);
                        }
                        else
                        {
                            history = ApplySimulatedLadderSellLevel(tradeBot, candle, fill);
                        }

                        if (history != null)
                        {
                            if (!isLiveFill) SaveFilledLevel(historySvc, history, fill);
                            predictionWorkCounters.RecordExecutedLadderSell();
                        }
                    }
                }

                // For non-live bots, all pending levels are cancelled when no buy filled and
                // nothing is staked. After a simulated buy that leaves a stake, the sell ladder is
                // re-laid around the new average cost. The bot is saved in either case.
                lock (liveOrderDbLock)
                {
                    if (!buyFilled && tradeBot.CurrentState != (long)TradeBot.eBotState.Live && tradeBot.GetStakedPurchaseQty() <= 0m)
                    {
                        activeLadderStore.CancelPendingForBot(tradeBot.Id, dbSessionConnectionString);
                    }

                    if (buyFilled && tradeBot.CurrentState != (long)TradeBot.eBotState.Live && tradeBot.GetStakedPurchaseQty() > 0m)
                    {
                        RefreshLadderSellLevels(tradeBot);
                    }

                    botSvc.Save(tradeBot, dbConnectionString);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, tradeBot.Name + " ladder fill resolution failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Runs grid bots concurrently and returns at once when there are none or a stop was
        /// requested.
        /// </summary>
        private async Task GridRoundStep(
            List<TradeBot> gridBots,
            List<TradeBot> allBots,
            List<SymbolHistory> symHistory,
            MarketConnection mrkt,
            ITradeBotHistory historySvc,
            ITradeBot botSvc,
            List<WatchedSymbol> symbols,
            bool firstRound,
            ExclusiveAssetResolution exclusiveEntryResolution,
            IReadOnlyCollection<RoundBuyIntent> gridScheduleIntents,
            bool allowsEntries)
        {
            if (gridBots.Count == 0 || stopRequested)
            {
                return;
            }

            await Task.WhenAll(gridBots
                .OrderBy(bot => bot.Id)
                .Select(bot =>
                {
                    // Each bot uses its first GridScheduledBuy intent, and the exclusive-entry
                    // block is looked up only for that intent.
                    var gridIntent = gridScheduleIntents
                        .FirstOrDefault(intent =>
                        intent.BotId == bot.Id &&
                        intent.Source == ExclusiveAssetReservationSource.GridScheduledBuy);
                    var gridEntryBlock = gridIntent == null
                        ? null
                        : exclusiveEntryResolution.FindBlock(gridIntent.BotId, gridIntent.IntentKey);
                    return GridRoundStepForBotAsync(
                        bot,
                        symHistory,
                        mrkt,
                        historySvc,
                        botSvc,
                        symbols,
                        firstRound,
                        gridEntryBlock,
                        allowsEntries);
                }));
        }
    }
}
