/*
 * Holds one trading bot's settings, its running position and stake, and its live and simulated
 * counters, along with the static calls that store and load it in the TradeBots table through
 * MelriVelage. Settings come in from a MelriVelBotViewModel through Assign, which divides the
 * factors by ten and clamps the ladder and risk values. Save then inserts a new row when Id is 0
 * and the Name is not taken, or updates an existing row. Init requests each column added later
 * with a default that matches the constructor's value. ComputeConfigHash fingerprints only the
 * strategy settings, so position, stake and counters never change it, while CopyLedgerStateFrom
 * and ResetToInitial copy or clear exactly that runtime part.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using MelriVel.Services;
using MelriVel.ViewModels;

namespace MelriVel.Data
{
    /// <summary>
    /// Flags are stored as long 0/1 rather than bool. Assign only ever writes 0 or 1 into them, and
    /// the config hash prints their numbers, so any other stored value gives a different hash.
    /// </summary>
    public class TradeBot
    {
        /// <summary>
        /// SimulateOnly takes the implicit value 1 and Live is pinned to 90. CurrentState holds the
        /// raw number as a long, so a stored value outside these three has no name here.
        /// </summary>
        public enum eBotState { Paused = 0, SimulateOnly, Live = 90 }
        protected const string TABLE_NAME = "TradeBots";
        /// <summary>
        /// Exposes the same constant inside the assembly, so other code can name the table that
        /// Init prepares.
        /// </summary>
        internal static string TableName { get { return TABLE_NAME; } }
        // strategy discriminator: Prediction (default) / Grid / Rebalance.
        // Mapped to the StrategyMode column; never mutate the
        // numeric value of an existing mode — it is persisted in the DB.
        public enum eStrategyMode { Prediction = 0, Grid = 1, Rebalance = 2 }
        /// <summary>
        /// Zero marks a bot that has not been stored. Save inserts it and writes the new key back,
        /// Delete resets it to zero, and Duplicate starts every copy at zero.
        /// </summary>
        public long Id { get; set; }
        public long CurrentState { get; set; }
        public long TradeFrequencyMinutes { get; set; }

        public string Name { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// Assign stores the view value divided by ten, so a view setting of 15 becomes 1.5. The
        /// constructor starts both buy and sell at 1.0.
        /// </summary>
        public decimal BuyFactor { get; set; }
        public decimal SellFactor { get; set; }
        public decimal InitialQty { get; set; }
        public string InitialSymbol { get; set; }
        public decimal PreserveGainsFactor { get; set; }
        public long PreserveGainsEnabled { get; set; }
        /// <summary>
        /// The constructor default is 50. Assign also divides by ten here, so a view value of 500
        /// gives the same 50.
        /// </summary>
        public decimal AccuracyFactor { get; set; }
        public long AccuracyEnabled { get; set; }
        public long MinHoldingRounds { get; set; }
        public long MinDecisionRounds { get; set; }
        /// <summary>
        /// A 0/1 flag that Assign and Duplicate carry, but it is left out of ComputeConfigHash, so
        /// toggling it does not change the hash.
        /// </summary>
        public long IsExclusive { get; set; }
        public long DropPercentage { get; set; }
        public long DropPercentageEnabled { get; set; }
        // Volume confirmation gate — skip sell/buy if 24h volume is too low.
        // 1 = enabled (default on), 0 = disabled
        public long VolumeConfirmationEnabled { get; set; }
        // Cooldown — lock a symbol briefly after a trade.
        // 1 = enabled (default on), 0 = disabled
        public long CooldownEnabled { get; set; }
        public long FrequencyRounds { get; set; }
        // Ladder entries: an ordered sequence of limit orders spaced by
        // the step in basis points. 1 = enabled, 0 = disabled (legacy behavior).
        public long LadderBuyEnabled { get; set; }
        /// <summary>
        /// After Assign, step counts lie in 2..5 and step sizes are positive. In basis points, the
        /// default 250 is 2.5%.
        /// </summary>
        public long LadderBuySteps { get; set; }
        public long LadderBuyStepBps { get; set; }
        public long LadderSellEnabled { get; set; }
        public long LadderSellSteps { get; set; }
        public long LadderSellStepBps { get; set; }

        // Grid bot fields (added non-breaking via additive columns)
        public long StrategyMode { get; set; }
        /// <summary>
        /// The grid defaults are 4 lines, a 0..0 price range and an empty symbol. Init passes the
        /// same defaults for the columns.
        /// </summary>
        public long GridLines { get; set; }
        public decimal GridRangeLowPrice { get; set; }
        public decimal GridRangeHighPrice { get; set; }
        public string GridSymbol { get; set; }
        public long GridStopOutsideBps { get; set; }

        public long ParentBotId { get; set; }
        public string PinnedSymbol { get; set; }
        /// <summary>
        /// In basis points, the default 100 is 1%. Assign copies this and the other two rebalance
        /// values without any clamping.
        /// </summary>
        public long RebalanceThresholdBps { get; set; }
        public long RebalanceMinRounds { get; set; }
        public long RebalanceCashReservePercent { get; set; }

        // Additive analysis gates. OFF / full-mask defaults keep behavior unchanged.
        public long RegimeFilterEnabled { get; set; }
        /// <summary>
        /// The default 0xF (15) sets the low four bits. Assign replaces zero or negative input with
        /// 15, which matches the column default in Init.
        /// </summary>
        public long AllowedRegimesMask { get; set; }
        public long RiskSizingEnabled { get; set; }
        /// <summary>
        /// After Assign this lies in 10..1000 bps, that is 0.1% to 10%, and the default 100 is 1%.
        /// </summary>
        public long RiskPercentBps { get; set; }
        /// <summary>
        /// CurrentQty, CurrentSymbol and WatchingSymbols form the runtime ledger that
        /// CopyLedgerStateFrom copies and ResetToInitial clears. Assign never writes them.
        /// </summary>
        public decimal CurrentQty { get; set; }
        public string CurrentSymbol { get; set; }
        public string WatchingSymbols { get; set; }

        /// <summary>
        /// The open stake: symbol, quantity, cost and price. ResetToInitial zeroes all four, and
        /// the Get/Set pairs below read and write three of them by other names.
        /// </summary>
        public string StakedSymbol { get; set; }
        public decimal StakedQty { get; set; }
        public decimal StakedCost { get; set; }
        public decimal StakedPrice { get; set; }

        /// <summary>
        /// The simulated counters and the live ones below are kept apart. ResetToInitial leaves
        /// both sets alone, while Duplicate and CopyLedgerStateFrom copy both.
        /// </summary>
        public long TotalSimulatedRounds { get; set; }
        public long TotalSimulatedWins { get; set; }
        public long TotalSimulatedWinningTrades { get; set; }
        public long TotalSimulatedTrades { get; set; }
        public decimal TotalSimulatedFundsGained { get; set; }

        public long TotalRounds { get; set; }
        public long TotalWins { get; set; }
        public long TotalWinningTrades { get; set; }
        public long TotalTrades { get; set; }
        public decimal TotalFundsGained { get; set; }

        /// <summary>
        /// These defaults are mirrored by the column defaults in Init and by the fallbacks in the
        /// normalizers (3 steps, 250 bps, 100 risk bps, mask 15). Change them together, or new bots
        /// and older rows will start from different values.
        /// </summary>
        public TradeBot()
        {
            Id = 0;
            Name = String.Empty;
            Icon = String.Empty;

            CurrentState = 0;
            TradeFrequencyMinutes = 0;
            BuyFactor = 1.0m;
            SellFactor = 1.0m;
            AccuracyFactor = (decimal)50;
            AccuracyEnabled = 0;
            InitialQty = decimal.Zero;
            InitialSymbol = "TUSD";

            CurrentQty = decimal.Zero;
            // This must follow the InitialSymbol assignment, so a new bot starts holding its
            // initial symbol. ResetToInitial later sets CurrentSymbol to empty instead.
            CurrentSymbol = InitialSymbol;

            MinHoldingRounds = 1;   // hold at least one round before selling
            MinDecisionRounds = 4;  // each decision, use previous 4 rounds as facts
            FrequencyRounds = 12;
            DropPercentage = 2000;
            DropPercentageEnabled = 0;
            VolumeConfirmationEnabled = 1;
            CooldownEnabled = 1;
            LadderBuyEnabled = 0;
            LadderBuySteps = 3;
            LadderBuyStepBps = 250;
            LadderSellEnabled = 0;
            LadderSellSteps = 3;
            LadderSellStepBps = 250;

            StrategyMode = (long)eStrategyMode.Prediction;
            GridLines = 4;
            GridRangeLowPrice = decimal.Zero;
            GridRangeHighPrice = decimal.Zero;
            GridSymbol = String.Empty;
            GridStopOutsideBps = 0;
            ParentBotId = 0;
            PinnedSymbol = String.Empty;
            RebalanceThresholdBps = 100;
            RebalanceMinRounds = 3;
            RebalanceCashReservePercent = 0;

            RegimeFilterEnabled = 0;
            AllowedRegimesMask = 0xF;
            RiskSizingEnabled = 0;
            RiskPercentBps = 100;

            // 1 * 100 gives 100. Because Assign divides the view value by ten, a view value of
            // 1000 is needed to arrive back at 100.
            PreserveGainsFactor = 1 * 100;
            PreserveGainsEnabled = 0;

            TotalSimulatedWins = 0;
            TotalSimulatedRounds = 0;
            TotalWins = 0;
            TotalRounds = 0;

            // The chained assignments set each pair of counters to 0 in a single statement.
            TotalSimulatedTrades = TotalSimulatedWinningTrades = 0;
            TotalTrades = TotalWinningTrades = 0;

            WatchingSymbols = String.Empty;

            StakedSymbol = String.Empty;
            StakedCost = decimal.Zero;
            StakedQty = decimal.Zero;
            StakedPrice = decimal.Zero;
            TotalFundsGained = decimal.Zero;
            TotalSimulatedFundsGained = decimal.Zero;
        }


        /// <summary>
        /// Copies every property except Id, which starts at 0 so that Save treats the copy as new.
        /// Name is copied too, so Save's name check will reject the copy while a stored bot still
        /// has that name, until it is renamed. A property added to the class must also be listed
        /// here, or copies get the constructor default. A null bot throws NullReferenceException.
        /// </summary>
        public static TradeBot Duplicate(TradeBot bot)
        {
            return new TradeBot
            {
                Id = 0,
                BuyFactor = bot.BuyFactor,
                CurrentQty = bot.CurrentQty,
                CurrentState = bot.CurrentState,
                CurrentSymbol = bot.CurrentSymbol,
                MinHoldingRounds = bot.MinHoldingRounds,
                MinDecisionRounds = bot.MinDecisionRounds,
                FrequencyRounds = bot.FrequencyRounds,
                DropPercentage = bot.DropPercentage,
                DropPercentageEnabled = bot.DropPercentageEnabled,
                VolumeConfirmationEnabled = bot.VolumeConfirmationEnabled,
                CooldownEnabled = bot.CooldownEnabled,
                LadderBuyEnabled = bot.LadderBuyEnabled,
                LadderBuySteps = bot.LadderBuySteps,
                LadderBuyStepBps = bot.LadderBuyStepBps,
                LadderSellEnabled = bot.LadderSellEnabled,
                LadderSellSteps = bot.LadderSellSteps,
                LadderSellStepBps = bot.LadderSellStepBps,
                StrategyMode = bot.StrategyMode,
                GridLines = bot.GridLines,
                GridRangeLowPrice = bot.GridRangeLowPrice,
                GridRangeHighPrice = bot.GridRangeHighPrice,
                GridSymbol = bot.GridSymbol,
                GridStopOutsideBps = bot.GridStopOutsideBps,
                ParentBotId = bot.ParentBotId,
                PinnedSymbol = bot.PinnedSymbol,
                RebalanceThresholdBps = bot.RebalanceThresholdBps,
                RebalanceMinRounds = bot.RebalanceMinRounds,
                RebalanceCashReservePercent = bot.RebalanceCashReservePercent,
                RegimeFilterEnabled = bot.RegimeFilterEnabled,
                AllowedRegimesMask = bot.AllowedRegimesMask,
                RiskSizingEnabled = bot.RiskSizingEnabled,
                RiskPercentBps = bot.RiskPercentBps,
                Icon = bot.Icon,
                InitialQty = bot.InitialQty,
                InitialSymbol = bot.InitialSymbol,
                Name = bot.Name,
                SellFactor = bot.SellFactor,
                AccuracyFactor = bot.AccuracyFactor,
                AccuracyEnabled = bot.AccuracyEnabled,
                PreserveGainsFactor = bot.PreserveGainsFactor,
                PreserveGainsEnabled = bot.PreserveGainsEnabled,
                IsExclusive = bot.IsExclusive,
                StakedCost = bot.StakedCost,
                StakedQty = bot.StakedQty,
                StakedSymbol = bot.StakedSymbol,
                StakedPrice = bot.StakedPrice,
                TotalRounds = bot.TotalRounds,
                TotalWins = bot.TotalWins,
                TradeFrequencyMinutes = bot.TradeFrequencyMinutes,
                TotalSimulatedWins = bot.TotalSimulatedWins,
                TotalSimulatedRounds = bot.TotalSimulatedRounds,
                TotalSimulatedTrades = bot.TotalSimulatedTrades,
                TotalSimulatedWinningTrades = bot.TotalSimulatedWinningTrades,
                TotalTrades = bot.TotalTrades,
                TotalWinningTrades = bot.TotalWinningTrades,
                WatchingSymbols = bot.WatchingSymbols,
                TotalFundsGained = bot.TotalFundsGained,
                TotalSimulatedFundsGained = bot.TotalSimulatedFundsGained
            };
        }
        /// <summary>
        /// Each Set method returns its argument unchanged, so a caller can store a value and use it
        /// in one expression. The Staked pairs read and write StakedCost, StakedQty and
        /// StakedPrice.
        /// </summary>
        public decimal GetCurrentQty() => CurrentQty;
        public decimal SetCurrentQty(decimal quantity)
        {
            CurrentQty = quantity;
            return quantity;
        }
        public decimal GetStakedPurchaseCost() => StakedCost;
        public decimal SetStakedPurchaseCost(decimal cost)
        {
            StakedCost = cost;
            return cost;
        }
        public decimal GetStakedPurchaseQty() => StakedQty;
        public decimal SetStakedPurchaseQty(decimal qty)
        {
            StakedQty = qty;
            return qty;
        }
        public decimal GetStakedPurchasePrice() => StakedPrice;
        public decimal SetStakedPurchasePrice(decimal qty)
        {
            StakedPrice = qty;
            return qty;
        }
        /// <summary>
        /// Writes ledger fields (qty, symbol, watching, staked, and totals) from <paramref name="src"/>.
        /// </summary>
        public void CopyLedgerStateFrom(TradeBot src)
        {
            // A null source returns quietly and changes nothing.
            if (src == null) return;
            // Only the ledger, stake and counters are copied. Id, Name and every setting stay as
            // they were, so ComputeConfigHash on this bot gives the same result before and after.
            CurrentQty = src.CurrentQty;
            CurrentSymbol = src.CurrentSymbol;
            WatchingSymbols = src.WatchingSymbols;
            StakedSymbol = src.StakedSymbol;
            StakedQty = src.StakedQty;
            StakedCost = src.StakedCost;
            StakedPrice = src.StakedPrice;
            TotalTrades = src.TotalTrades;
            TotalWinningTrades = src.TotalWinningTrades;
            TotalWins = src.TotalWins;
            TotalRounds = src.TotalRounds;
            TotalFundsGained = src.TotalFundsGained;
            TotalSimulatedTrades = src.TotalSimulatedTrades;
            TotalSimulatedWinningTrades = src.TotalSimulatedWinningTrades;
            TotalSimulatedWins = src.TotalSimulatedWins;
            TotalSimulatedRounds = src.TotalSimulatedRounds;
            TotalSimulatedFundsGained = src.TotalSimulatedFundsGained;
        }
        /// <summary>
        /// Prepares the table for the given connection. It may run again on a table that already
        /// exists, because the index uses IF NOT EXISTS.
        /// </summary>
        public static void Init(string connectionName)
        {
            // The callback runs col.Init first, then adds the later columns and the index. It ends
            // by returning a blank TradeBot as its result value.
            MelriVelage.EnityStoreCallBackResult<TradeBot>(TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                col.Init();
                // Each call names a column, its SQL type and a default literal, and text columns
                // get a quoted SQL literal. Each default matches the constructor, for example 15
                // for AllowedRegimesMask, which is the constructor's 0xF.
                MelriVelage.EnsureColumnExists(TABLE_NAME, "LadderBuyEnabled", "INTEGER", "0", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "LadderBuySteps", "INTEGER", "3", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "LadderBuyStepBps", "INTEGER", "250", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "LadderSellEnabled", "INTEGER", "0", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "LadderSellSteps", "INTEGER", "3", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "LadderSellStepBps", "INTEGER", "250", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "StrategyMode", "INTEGER", "0", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "GridLines", "INTEGER", "4", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "GridRangeLowPrice", "DECIMAL", "0", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "GridRangeHighPrice", "DECIMAL", "0", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "GridSymbol", "VARCHAR", "''", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "GridStopOutsideBps", "INTEGER", "0", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "ParentBotId", "INTEGER", "0", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "PinnedSymbol", "VARCHAR", "''", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "RebalanceThresholdBps", "INTEGER", "100", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "RebalanceMinRounds", "INTEGER", "3", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "RebalanceCashReservePercent", "INTEGER", "0", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "RegimeFilterEnabled", "INTEGER", "0", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "AllowedRegimesMask", "INTEGER", "15", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "RiskSizingEnabled", "INTEGER", "0", connectionName);
                MelriVelage.EnsureColumnExists(TABLE_NAME, "RiskPercentBps", "INTEGER", "100", connectionName);
                // The index covers Id and Name. IF NOT EXISTS lets repeated Init calls succeed.
                col.EnsureIndex($"CREATE INDEX IF NOT EXISTS idx_TradeBots_Name ON TradeBots( Id, Name )");
                return new TradeBot { Id = 0 };
            });
        }
        public static bool Save(TradeBot bot, string connectionName)
        {
            // A null or empty Name throws before the store is touched. A null bot throws
            // NullReferenceException on this line.
            if (String.IsNullOrEmpty(bot.Name))
                throw new Exception("Invalid Bot, it needs a name.");
            if (bot.Id == 0)
            {
                // Uniqueness by name is checked only on insert. An update that renames an existing
                // bot to a name already in use is not checked here.
                var check = TradeBot.GetByName(bot.Name, connectionName);
                if(check != null && !String.IsNullOrEmpty(check.Name))
                    throw new Exception($"Invalid Name, a bot by that name ({check.Name}) already exists");
                // The key returned by the insert is written back to bot.Id, so the next Save on
                // the same object takes the update branch.
                bot.Id = MelriVelage.EnityInsert<TradeBot>(bot, TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), true);
                return true;
            }
            else
                return MelriVelage.EnitySave<TradeBot>(bot, TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy());
        }
        public static bool Delete(TradeBot bot, string connectionName)
        {
            // Any Id below 1 is rejected, and that includes an unsaved bot with Id 0.
            if (bot.Id < 1)
                throw new Exception("Invalid Bot, it cannot be deleted.");
            MelriVelage.EnityStoreCallBackResult<TradeBot>(TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                col.DeleteById(bot.Id);
                // Resetting Id to 0 means a later Save of this same object inserts a new row
                // rather than updating the deleted one.
                bot.Id = 0;
                return bot;
            });
            // Returns true whenever the store call comes back without throwing. The callback's
            // result is not checked.
            return true;
        }
        public static List<TradeBot> GetAll(string connectionName)
        {
            return MelriVelage.EnityStoreCallBackListResult<TradeBot>(TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), (col) =>
            {
            
                // Results are sorted by Name with OrderBy, which compares strings using the
                // current culture.
                return col.FindAll().OrderBy(b => b.Name).ToList();
            });

        }
        public static bool InsertBulk(List<TradeBot> records, string connectionName)
        {
            // The two bulk calls differ only in the last argument passed to EnityInsertBulk: false
            // here, true in InsertBulkPreservingId.
            return MelriVelage.EnityInsertBulk<TradeBot>(records, TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), false);
        }

        public static bool InsertBulkPreservingId(List<TradeBot> records, string connectionName)
        {
            return MelriVelage.EnityInsertBulk<TradeBot>(records, TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), true);
        }

        public static TradeBot GetById(long id, string connectionName)
        {
            return MelriVelage.EnityStoreCallBackResult<TradeBot>(TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                return col.FindById(id);
            });

        }
        public static TradeBot GetByName(String sName, string connectionName)
        {
            return MelriVelage.EnityStoreCallBackResult<TradeBot>(TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), (col) =>
            {
                // The parameter keeps the name out of the SQL text. IN with a single value acts as
                // equality, and only the first matching row is returned.
                return col.Query("WHERE Name in (@Name)", new Dictionary<string, object> {
                    { "Name",sName }
                }).FirstOrDefault();
            });

        }
        /// <summary>
        /// Copies the editable settings from the view model. It never touches Id,
        /// TradeFrequencyMinutes, InitialSymbol, the ledger, the stake or the counters.
        /// </summary>
        public void Assign(MelriVelBotViewModel bot)
        {
            // Whole view values are scaled down by ten. For example, buyFactor 12 is stored as
            // 1.2, and the same applies to SellFactor, AccuracyFactor and PreserveGainsFactor.
            BuyFactor = (decimal)bot.buyFactor / 10.0m;
            CurrentState = bot.botCurrentState;
            Icon = bot.icon;
            // Null or empty input gives 0. decimal.Parse uses the current culture and throws
            // FormatException on text that is not a number.
            InitialQty = String.IsNullOrEmpty(bot.initialQty) ? decimal.Zero : decimal.Parse(bot.initialQty);
            Name = bot.name;
            SellFactor = (decimal)bot.sellFactor / 10.0m;
            AccuracyFactor = (decimal)bot.accuracyFactor / 10.0m;
            AccuracyEnabled = bot.accuracyEnabled != false ? 1 : 0;  // we need the ?: because the flag may be null, but its NOT NULL in storage.
            MinHoldingRounds = bot.minHoldingRounds;
            MinDecisionRounds = bot.minDecisionRounds;
            FrequencyRounds = bot.frequencyRounds;
            DropPercentage = bot.dropPercentage;
            DropPercentageEnabled = bot.dropPercentageEnabled != false ? 1 : 0;
            VolumeConfirmationEnabled = bot.volumeConfirmationEnabled != false ? 1 : 0;
            CooldownEnabled = bot.cooldownEnabled != false ? 1 : 0;
            LadderBuyEnabled = bot.ladderBuyEnabled != false ? 1 : 0;
            // The normalizer maps 0 or 1 to 3 rather than to 2, maps 7 to 5, and keeps 4 as 4.
            LadderBuySteps = NormalizeLadderSteps(bot.ladderBuySteps);
            LadderBuyStepBps = NormalizeLadderStepBps(bot.ladderBuyStepBps);
            LadderSellEnabled = bot.ladderSellEnabled != false ? 1 : 0;
            LadderSellSteps = NormalizeLadderSteps(bot.ladderSellSteps);
            LadderSellStepBps = NormalizeLadderStepBps(bot.ladderSellStepBps);
            IsExclusive = bot.isExclusive != false ? 1 : 0;
            PreserveGainsFactor = (decimal)bot.preserveGainsFactor / 10.0m;
            PreserveGainsEnabled = bot.preserveGainsEnabled != false ? 1 : 0;

            // StrategyMode is stored as given, so a number outside eStrategyMode is kept as it is.
            // GridLines and the price range are not checked either.
            StrategyMode = bot.strategyMode;
            GridLines = bot.gridLines;
            GridRangeLowPrice = bot.gridRangeLowPrice;
            GridRangeHighPrice = bot.gridRangeHighPrice;
            // A null string becomes empty here, so neither the stored row nor the config hash ever
            // sees a null symbol.
            GridSymbol = bot.gridSymbol ?? string.Empty;
            GridStopOutsideBps = bot.gridStopOutsideBps;
            ParentBotId = bot.parentBotId;
            PinnedSymbol = bot.pinnedSymbol ?? string.Empty;
            RebalanceThresholdBps = bot.rebalanceThresholdBps;
            RebalanceMinRounds = bot.rebalanceMinRounds;
            RebalanceCashReservePercent = bot.rebalanceCashReservePercent;
            RegimeFilterEnabled = bot.regimeFilterEnabled != false ? 1 : 0;
            AllowedRegimesMask = bot.allowedRegimesMask > 0 ? bot.allowedRegimesMask : 0xFL;
            RiskSizingEnabled = bot.riskSizingEnabled != false ? 1 : 0;
            RiskPercentBps = NormalizeRiskPercentBps(bot.riskPercentBps);
        }

        private static long NormalizeRiskPercentBps(long riskPercentBps)
        {
            // Zero or negative input falls back to 100, while 1..9 is raised to 10. For example,
            // -5 gives 100, 5 gives 10, 1500 gives 1000 and 250 stays 250.
            if (riskPercentBps < 10) return riskPercentBps <= 0 ? 100 : 10;
            if (riskPercentBps > 1000) return 1000;
            return riskPercentBps;
        }

        private static long NormalizeLadderSteps(long steps)
        {
            if (steps < 2) return 3;
            if (steps > 5) return 5;
            return steps;
        }
        /// <summary>
        /// Zero or negative input gives 250. There is no upper bound, so 5000 bps (50%) is kept as
        /// it is.
        /// </summary>
        private static long NormalizeLadderStepBps(long stepBps) => stepBps > 0 ? stepBps : 250;
        /// <summary>
        /// Clears the stake and position in memory only. CurrentSymbol becomes empty rather than
        /// InitialSymbol, counters and settings are kept, and nothing is stored until Save is
        /// called.
        /// </summary>
        public void ResetToInitial()
        {
            StakedCost = decimal.Zero;
            StakedQty = decimal.Zero;
            StakedSymbol = String.Empty;
            StakedPrice = decimal.Zero;
            CurrentQty = decimal.Zero;
            CurrentSymbol = String.Empty;
            WatchingSymbols = String.Empty;
        }
        /// <summary>
        /// Fingerprints the strategy settings only. Name, Icon, InitialQty, InitialSymbol,
        /// IsExclusive, CurrentState, TradeFrequencyMinutes, the ledger and the counters are all
        /// excluded, and the field order is part of the result.
        /// </summary>
        public static string ComputeConfigHash(TradeBot bot, ConfigHashSourceContext sourceContext)
        {
            const string delim = "|";
            // The invariant culture keeps output such as "1.5" the same on every machine. Decimals
            // print their scale, so 1.0m and 1m are equal but print as "1.0" and "1", which gives
            // different hashes.
            var ss = String.Join(delim,
                bot.BuyFactor.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.SellFactor.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.AccuracyFactor.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.AccuracyEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.MinHoldingRounds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.MinDecisionRounds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.FrequencyRounds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.DropPercentage.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.DropPercentageEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.VolumeConfirmationEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.CooldownEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.PreserveGainsFactor.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.PreserveGainsEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.LadderBuyEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.LadderBuySteps.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.LadderBuyStepBps.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.LadderSellEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.LadderSellSteps.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.LadderSellStepBps.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.StrategyMode.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.GridLines.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.GridRangeLowPrice.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.GridRangeHighPrice.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.GridSymbol ?? string.Empty,
                bot.GridStopOutsideBps.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.ParentBotId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.PinnedSymbol ?? string.Empty,
                bot.RebalanceThresholdBps.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.RebalanceMinRounds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.RebalanceCashReservePercent.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.RegimeFilterEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.AllowedRegimesMask.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.RiskSizingEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bot.RiskPercentBps.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // The hash is SHA-256 over the UTF-8 bytes of the joined string. Convert.ToHexString
            // returns uppercase, so the result is lowered to 64 lowercase hex characters.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ss))).ToLowerInvariant();
        }
    }
}
