/*
 * Declares the nested data carriers that Analyzer passes between its steps: history-fetch results
 * with a cache flag, a summary of one monitor round, and rebalance types that pair each planned
 * trade with the task that produces its outcome.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;


using MelriVel.Bots;
using MelriVel.Data;
using MelriVel.Services;
using MelriVel.Services.Backtest;
using MelriVel.ViewModels;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;


namespace MelriVel
{
    public partial class Analyzer
    {
        internal sealed record SessionWarmupFetchResult(
            List<SymbolHistory> History,
            int NativeCandlesReturned,
            bool ServedFromCache);

        /// <summary>
        /// A readonly record struct, so each copy holds its own immutable values, with no shared
        /// reference.
        /// </summary>
        private readonly record struct MonitorRoundExecution(
            MonitorRoundResult Result,
            int BotCount,
            int SymbolCount,
            int SellCount,
            string Reason);

        /// <summary>
        /// Init-only setters fix a plan once it is built, and null! means callers must set Clone
        /// and Candle in the initializer.
        /// </summary>
        private sealed class RebalanceTradePlan
        {
            public TradeBot Clone { get; init; } = null!;
            public SymbolHistory Candle { get; init; } = null!;
            public decimal CurrentPrice { get; init; }
            public decimal Quantity { get; init; }
            public decimal StakedQtyBefore { get; init; }
            public string Symbol { get; init; } = string.Empty;
            public string Side { get; init; } = string.Empty;
            public bool IsLive { get; init; }
            public int BotOrderIndex { get; init; }
            public int FeeBps { get; init; }
            public int SlippageBps { get; init; }
        }

        /// <summary>
        /// Every member is nullable, and this type does not enforce which of them is set.
        /// </summary>
        private sealed class RebalanceOrderOutcome
        {
            public LiveOrderExecutionResult? Live { get; init; }
            public BacktestBuyFill? BuyFill { get; init; }
            public BacktestSellFill? SellFill { get; init; }
            public Exception? Exception { get; init; }
        }

        /// <summary>
        /// Holding the plan beside its task lets each outcome be matched to its plan after
        /// awaiting.
        /// </summary>
        private sealed class RebalanceOrderExecution
        {
            public RebalanceTradePlan Plan { get; init; } = null!;
            public Task<RebalanceOrderOutcome> Task { get; init; } = null!;
        }
/// <summary>
/// Record equality compares the History list by reference, not by its items.
/// </summary>
private sealed record BacktestHistoryFetchResult(
            List<SymbolHistory> History,
            bool ServedFromCache);
    }
}
