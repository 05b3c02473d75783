using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MelriVel.Data;
using MelriVel.Data.Interfaces;
using MelriVel.Services;
using MelriVel.ViewModels;
using Microsoft.ML;
using Microsoft.ML.Data;
using Newtonsoft.Json;


using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using MelriVel.Bots;
using Microsoft.ML.TimeSeries;
using System.Runtime;
using MelriVel.Services.Backtest;

namespace MelriVel
{
    public partial class Analyzer
    {
        public virtual async System.Threading.Tasks.Task<bool> StopSession(bool stopAndKill, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The stored trading mode wins over the in-memory settings, and a missing value in
            // both counts as Stopped. A stale in-memory mode cannot hide a stop that was already
            // committed to the database.
            var currentMode = MelriVel.Data.MelriVelSettings.Get(dbConnectionString)?.CurrentTradingMode
                              ?? settings?.CurrentTradingMode
                              ?? MelriVelSettings.TradingMode.Stopped.ToString();
            // A Stopped mode alone does not short-circuit while a backtest context is still set. A
            // backtest chip is torn down through this path even though the stored mode already
            // reads Stopped.
            if (IsTradingMode(currentMode, MelriVelSettings.TradingMode.Stopped) && backtestRunContext == null)
            {
                logger.LogInformation("StopSession: already stopped; nothing to do.");
                return true;
            }

            // A 12-character hex id for this stop request. Every early return or rethrow below
            // passes it to ClearStopRequest, so a failed or cancelled stop never leaves the
            // request raised.
            var stopCommandId = Guid.NewGuid().ToString("N").Substring(0, 12);
            RequestStop(stopCommandId);

            // StopSession's one remaining unconditional duty is
            // waiting for the in-flight analyzeBot chip to clear AnalyizingConditions, so the
            // trading-mode write below cannot race a mid-flight chip's exit write (the chip's
            // own cancellation checks still abort it cleanly on a real Stop — the wait only
            // guards the rare stopAndKill=false teardown). Bounded by
            // stopSessionWindDownTimeout so a wedged/attention-gone chip
            // cannot make us hang forever; the deadline lapses → log an error and proceed.
            var windDownDeadline = DateTime.UtcNow + stopSessionWindDownTimeout;
            // Polls every 250 ms until the round leaves AnalyizingConditions or windDownDeadline
            // passes. Timing out only logs an error; the stop continues either way.
            while (currentStatus == StatusType.AnalyizingConditions)
            {
                if (DateTime.UtcNow >= windDownDeadline)
                {
                    logger.LogError($"StopSession: round did not wind down within {stopSessionWindDownTimeout.TotalSeconds:F0}s (status {currentStatus}); proceeding with stop.");
                    break;
                }
                logger.LogDebug("Waiting to wind down Analysis...");
                try
                {
                    // Cancelling the caller's token during the wait clears this stop request and
                    // rethrows. In that case nothing below has run yet.
                    await System.Threading.Tasks.Task.Delay(250, cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    ClearStopRequest(stopCommandId);
                    throw;
                }
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Cancellation is honoured only up to this point. After the commit phase is
                // entered, the token is not checked again and the stop runs to completion or to a
                // false return.
                EnterLifecycleCommitPhase();
            }
            catch (OperationCanceledException)
            {
                ClearStopRequest(stopCommandId);
                throw;
            }
            // Capture the run context once so every seam (AppendHistory, PnL,
            // prediction capture, SaveAction, activityTsKeeper reset) hits the same
            // store reference for this Stop's lifetime.
            var stoppingBacktest = backtestRunContext;
            // Live mode only: if pending fill effects cannot be drained, the stop is abandoned and
            // returns false, leaving the session active so the stop can be retried.
            if (stoppingBacktest == null && !DrainLiveFillEffects())
            {
                logger.LogError("StopSession: live-fill session effects are still pending; preserving the active session for retry.");
                ClearStopRequest(stopCommandId);
                return false;
            }
            // Live uses the shared SQLite ladder store; a backtest uses the ladder store owned by
            // its run context.
            this.activeLadderStore = stoppingBacktest == null
                ? SqliteLadderLevelStore.Instance
                : stoppingBacktest.LadderStore;

            // Flush the deferred TradeBotHistory rows BEFORE the archive step below:
            // ArchiveSession moves rows from the session DB to the shared DB and deletes
            // them from the session, so any row still queued by the coalescing writer at
            // that point would be silently dropped. After this
            // flush the session store is empty, and every later Save still queued on the
            // writer (e.g. the CurrentState=0 bot save) writes directly — INSERT OR REPLACE
            // / UPDATE keyed on Id — so nothing is lost and nothing is written twice.
            if (stoppingBacktest != null)
            {
                stoppingBacktest.SessionStore.Flush(dbSessionConnectionString, this.dbConnectionString);
            }

            // Every history read and write during the stop goes through this wrapper, so
            // persistence faults are reported to RecordPersistenceFault.
            ITradeBotHistory stopHistorySvc = new FaultTrackingTradeBotHistoryService(
                stoppingBacktest == null
                    ? new MelriVel.Services.TradeBotHistoryService()
                    : stoppingBacktest.SessionStore.HistoryService,
                RecordPersistenceFault);
            // Only bots in state 1 or 90 are closed out and archived. Bots in any other state are
            // left untouched by this stop.
            var tradeBots = stoppingBacktest != null
                ? stoppingBacktest.SessionStore.GetBots().Where(t => t.CurrentState == 1 || t.CurrentState == 90)
                : TradeBot.GetAll(this.dbConnectionString)
                    .Where(t => t.CurrentState == 1 || t.CurrentState == 90);
            if (tradeBots != null && tradeBots.Count() > 0)
            {
                List<TradeBot> tradeBotsStakedInMarket = new List<TradeBot>();
                // Copied into a list because this is a lazy query filtered on CurrentState. Once
                // the loop below sets CurrentState to 0, re-enumerating the query would drop those
                // bots, and the archive and roll-up steps would miss them.
                tradeBotsStakedInMarket.AddRange(tradeBots);

                foreach (var tradeBot in tradeBotsStakedInMarket)
                {
                    // Positions are sold only when stopAndKill is set. Otherwise bots are still
                    // reset and archived, but no sell is attempted.
                    if (stopAndKill && !string.IsNullOrEmpty(tradeBot.StakedSymbol))
                    {
                        var mrkt = GetMarketConnection();
                        var boughtFor = tradeBot.GetStakedPurchaseCost();
                        var purchasePrice = tradeBot.StakedPrice;
                        var stakedSymbol = tradeBot.StakedSymbol;
                        var pastHistory = await symbolCache.LookupSymbolHistoryAsync(stakedSymbol, this.dbConnectionString);
                        // With no cached history the close price is recorded as 0.
                        var currentPrice = pastHistory != null && pastHistory.Count > 0
                            ? pastHistory.Last().lastPrice
                            : 0M;

                        // The matching action row's round -- the bot's last Buy/SellPartial in
                        // this session, the move the hold count is measured from.
                        // 0 when no such row exists (a bot with no
                        // position carries no labelled move; the per-bot view bails on the
                        // stake first).
                        var stopBotHistory = stopHistorySvc.GetAllForBot(tradeBot.Id, this.dbSessionConnectionString);
                        // The highest Round among Action 1 or 4 rows, or 0 if there are none. For
                        // example, with iteration 57 and the last such row at round 50, HoldRounds
                        // becomes 7.
                        var lastBuyRound = stopBotHistory != null
                            ? stopBotHistory
                                .Where(h => h.Action == 1L
                                    || h.Action == 4L)
                                .Select(h => h.Round)
                                .DefaultIfEmpty(0L)
                                .Max()
                            : 0L;
                        var sellExecuted = false;

                        BacktestSellFill stopSellFill = null;
                        try
                        {
                            // State-90 bots are sold through ExecuteSell with the close-out
                            // reason. All other bots get a simulated sell, whose fill supplies the
                            // fee and price columns below.
                            if (tradeBot.CurrentState == 90L)
                            {
                                await ExecuteSell(mrkt, pastHistory, tradeBot, stopHistorySvc, "stop-close-out");
                            }
                            else
                            {
                                stopSellFill = ExecuteSimulatedSell(mrkt, pastHistory, tradeBot);
                            }
                            // A FULL simulated sell (GAP-3) clears the stake, so the
                            // presence of the row is the whole-position indicator.
                            // A PARTIAL one keeps a fraction staked: that's not a
                            // round trip, so no end-of-session row (the rest of the
                            // position closes by its own discipline).
                            sellExecuted = string.IsNullOrEmpty(tradeBot.StakedSymbol);
                        }
                        catch (System.Exception ex)
                        {
                            logger.LogError(ex, $"{tradeBot.Name} could not make a market sell order of {stakedSymbol} -> {ex.Message}");
                        }

                        // Only non-90 bots get the end-of-session Sell row here; the state-90 path
                        // goes through ExecuteSell instead.
                        if (sellExecuted && tradeBot.CurrentState != 90L)
                        {
                            // One Sell row per round trip. In backtest the session ORIGIN
                            // needs no special casing — it is always a "sell at the current
                            // price" and fee-free, so FeePaid/FillPrice read 0 with no sell
                            // context. In LIVE this path completes orders the engine did not
                            // place, so it keeps the zeroed fee/price columns (runs-API's
                            // "live completion" case). A reconciliation close-out (dead
                            // position) keeps the fee fields but persists no row.
                            decimal cashAfterSell = tradeBot.GetCurrentQty();
                            var historyVM = new TradeBotHistory()
                            {
                                TradeBotId = tradeBot.Id,
                                Action = 3L,
                                AssetValue = cashAfterSell,
                                Round = (int)iteration,
                                Symbol = stakedSymbol,
                                Profit = cashAfterSell - boughtFor,
                                PurchasePrice = purchasePrice,
                                FeePaid = stopSellFill?.FeePaid ?? 0M,
                                FillPrice = stopSellFill?.FillPrice ?? 0M,
                                // Move measurements through the session end:
                                // the sell reports its own
                                // value and round; the hold count is the round distance
                                // from the bot's last Buy/SellPartial. No exit row →
                                // every measurement stays 0 (the viewmodel's bail).
                                HoldRounds = Math.Max(0L, iteration - lastBuyRound),
                                SellReason = 7L,
                                ActualValue = currentPrice,
                                OpenTime = ResolveMoveOpenTime(pastHistory),
                                MarketRegime = MelriVel.Data.MarketRegimeExtensions.ToAuditLabel(this.currentRoundRegime),
                            };
                            stopHistorySvc.Save(historyVM, this.dbSessionConnectionString);
                        }

                        // Reset so one bot's fill values cannot carry over to the next bot.
                        stopSellFill = null;
                    }
                }

                // A chip can race the sell loop above, so wait again for AnalyizingConditions
                // to clear, bounded by the same deadline as the wait at the top of StopSession.
                while (currentStatus == StatusType.AnalyizingConditions)
                {
                    if (DateTime.UtcNow >= windDownDeadline)
                    {
                        logger.LogError($"StopSession: round still winding down at archive time (status {currentStatus}); proceeding.");
                        break;
                    }
                    logger.LogDebug("Waiting to wind down Analysis...");
                    // This delay takes no token, so once the commit phase has started the wait
                    // cannot be cancelled; it ends only when the status clears or the deadline
                    // passes.
                    await System.Threading.Tasks.Task.Delay(250);
                }

                // Re-flush: the sell loop above Saves the END-exit TradeBotHistory row
                // after the flush at the top of this branch — drain it before the archive.
                stoppingBacktest?.SessionStore.Flush(dbSessionConnectionString, this.dbConnectionString);

                // Live fill effects produced by the close-out sells must be drained before the
                // archive. If they are not, the method returns false before the mode is set to
                // Stopped.
                if (stoppingBacktest == null && !DrainLiveFillEffects())
                {
                    logger.LogError("StopSession: close-out session effects are still pending; archive and stopped-mode commit were deferred.");
                    ClearStopRequest(stopCommandId);
                    return false;
                }

                // Persist the final mutated state (incl. CurrentState=0).
                foreach (var tb in tradeBotsStakedInMarket)
                {
                    // The bot is set to 0 after the sell loop and before the archive, so the
                    // archived state and the shared DB both show it stopped.
                    tb.CurrentState = 0;  // significantly important to set!
                    if (stoppingBacktest != null)
                    {
                        stoppingBacktest.SessionStore.BotService.Save(tb, this.dbConnectionString);
                    }
                    else
                    {
                        TradeBot.Save(tb, this.dbConnectionString);
                    }
                }

                // Final re-flush so the CurrentState=0 bot save queued above reaches the
                // session DB before the archive sweep (the trades are already persisted in
                // the shared DB by their own Saves, so their archived copes hold).
                stoppingBacktest?.SessionStore.Flush(dbSessionConnectionString, this.dbConnectionString);

                // Shared with the rebalance clone phase (GetAll before batch archive)
                await ArchiveSession(tradeBotsStakedInMarket);

                // Parent/child roll-ups run only after the batch's own trade
                // archive and child mode settings have committed together.
                // RollupRebalanceClones maintains its own counters / P&L.
                RollupRebalanceClones(tradeBotsStakedInMarket);
            }

            // Log the backtest completeness counters (non-zero in live too
            // -- close-out predictions during a session still count).
            logger.LogInformation(predictionWorkCounters.Snapshot().ToSummaryLine());

            // Both branches reset the same session state. When no settings row exists, only the
            // persisted mode write is skipped, and the stop still reports success.
            var storedSettings = MelriVelSettings.Get(this.dbConnectionString);
            if (storedSettings == null)
            {
                sessionRunWindow = null;
                sessionSeedCandles = 0;
                currentWarmupPlan = null;
                historyWindowFallbackLogged.Clear();
                this.startupReporter.Clear();
                this.predictionWarmupStore.Clear();
                // A fresh case-insensitive set is created rather than clearing the old one, so the
                // next session starts with no missing-symbol marks.
                missingHistorySymbols = new ConcurrentDictionary<string, byte>(
                    System.StringComparer.OrdinalIgnoreCase);
                ReleaseAcceleratorRuntimeAfterStopIfQuiescent();
                regimeUniverse = RegimeSymbolUniverse.Empty;
                backtestRunContext = null;
                // Clearing both checkpoints means the next start begins a new run instead of
                // resuming this one.
                MelriVel.Data.BacktestRunCheckpoint.Clear(this.dbSessionConnectionString);
                MelriVel.Data.AnalyzerRunCheckpoint.Clear(this.dbSessionConnectionString);
                ClearStopRequest(stopCommandId);
                return true;
            }
            else
            {
                storedSettings.CurrentTradingMode = MelriVelSettings.TradingMode.Stopped.ToString();
                MelriVelSettings.Save(storedSettings, this.dbConnectionString);
                // The in-memory settings are replaced with the saved copy, so later reads of
                // settings see Stopped.
                this.settings = storedSettings;
                sessionRunWindow = null;
                sessionSeedCandles = 0;
                currentWarmupPlan = null;
                historyWindowFallbackLogged.Clear();
                this.startupReporter.Clear();
                this.predictionWarmupStore.Clear();
                missingHistorySymbols = new ConcurrentDictionary<string, byte>(
                    System.StringComparer.OrdinalIgnoreCase);
                ReleaseAcceleratorRuntimeAfterStopIfQuiescent();
                regimeUniverse = RegimeSymbolUniverse.Empty;
                backtestRunContext = null;
                MelriVel.Data.BacktestRunCheckpoint.Clear(this.dbSessionConnectionString);
                MelriVel.Data.AnalyzerRunCheckpoint.Clear(this.dbSessionConnectionString);
                ClearStopRequest(stopCommandId);
                return true;
            }
        }

        protected virtual void SignalAnalyzerWake()
        {
            // Does nothing when Program.melriVel is not set.
            Program.melriVel?.SignalAnalyzerWake();
        }

        public void ShutdownAcceleratorResources() => ReleaseAcceleratorRuntime();
    }
}
