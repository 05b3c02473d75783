/*
 * Defines serializable snapshots of a bot's configuration, its indicator entries, its rebalance
 * weights and the context of a simulation run, all with lowercase property names.
 * SharedBotDefinition.From builds a snapshot from a bot view model. The caller supplies indicator
 * and weight lists already converted with SharedBotIndicator.From and SharedBotWeight.From.
 * ToViewModel turns a snapshot back into a new view model. Along the way, null strings become
 * empty and initialQty travels as invariant-culture text, so a snapshot written under one locale
 * reads back under another. SharedBotRunContext only holds data and has no conversion code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelriVel.Data;
using MelriVel.ViewModels;

namespace MelriVel.Services
{
    /// <summary>
    /// Flat copy of the bot settings that From and ToViewModel map one to one. A new setting needs
    /// a property here and a line in both methods, or it drops out of the round trip without any
    /// error.
    /// </summary>
    public sealed class SharedBotDefinition
    {
        public string name { get; set; } = string.Empty;
        public string icon { get; set; } = string.Empty;
        /// <summary>
        /// Kept as text rather than as a decimal. From writes it with the invariant culture, and
        /// "0" is what a snapshot carries if nothing sets it.
        /// </summary>
        public string initialQty { get; set; } = "0";
        public bool isExclusive { get; set; }
        public long buyFactor { get; set; }
        public long sellFactor { get; set; }
        public long accuracyFactor { get; set; }
        public bool accuracyEnabled { get; set; }
        public long preserveGainsFactor { get; set; }
        public bool preserveGainsEnabled { get; set; }
        public long minHoldingRounds { get; set; }
        public long minDecisionRounds { get; set; }
        public long frequencyRounds { get; set; }
        public long tradeFrequencyMinutes { get; set; }
        public long dropPercentage { get; set; }
        public bool dropPercentageEnabled { get; set; }
        public bool volumeConfirmationEnabled { get; set; }
        public bool cooldownEnabled { get; set; }
        public bool ladderBuyEnabled { get; set; }
        public long ladderBuySteps { get; set; }
        public long ladderBuyStepBps { get; set; }
        public bool ladderSellEnabled { get; set; }
        public long ladderSellSteps { get; set; }
        public long ladderSellStepBps { get; set; }
        public long strategyMode { get; set; }
        public long gridLines { get; set; }
        /// <summary>
        /// Unlike initialQty, the grid prices are decimals and are copied as they are in both
        /// directions, with no culture handling.
        /// </summary>
        public decimal gridRangeLowPrice { get; set; }
        public decimal gridRangeHighPrice { get; set; }
        public string gridSymbol { get; set; } = string.Empty;
        public long gridStopOutsideBps { get; set; }
        public long parentBotId { get; set; }
        public string pinnedSymbol { get; set; } = string.Empty;
        public long rebalanceThresholdBps { get; set; }
        public long rebalanceMinRounds { get; set; }
        public long rebalanceCashReservePercent { get; set; }
        public bool regimeFilterEnabled { get; set; }
        public long allowedRegimesMask { get; set; }
        public bool riskSizingEnabled { get; set; }
        public long riskPercentBps { get; set; }
        /// <summary>
        /// Both lists start empty, but From stores the caller's lists directly without copying
        /// them. ToViewModel runs Select over both, so neither may be null when converting back.
        /// </summary>
        public List<SharedBotIndicator> botDnaItems { get; set; } = new List<SharedBotIndicator>();
        public List<SharedBotWeight> rebalanceWeights { get; set; } = new List<SharedBotWeight>();

        /// <summary>
        /// Builds a snapshot from a view model. A null name, icon, gridSymbol or pinnedSymbol
        /// becomes an empty string. initialQty is read from the view model's text by
        /// ParseViewModelDecimal and rewritten with the invariant culture, so a decimal 1.5 is
        /// stored as "1.5" whatever the current locale.
        /// </summary>
        internal static SharedBotDefinition From(MelriVelBotViewModel source, List<SharedBotIndicator> indicators, List<SharedBotWeight> weights)
        {
            return new SharedBotDefinition
            {
                name = source.name ?? string.Empty,
                icon = source.icon ?? string.Empty,
                initialQty = SharedBotPayload.ParseViewModelDecimal(source.initialQty).ToString(CultureInfo.InvariantCulture),
                isExclusive = source.isExclusive,
                buyFactor = source.buyFactor,
                sellFactor = source.sellFactor,
                accuracyFactor = source.accuracyFactor,
                accuracyEnabled = source.accuracyEnabled,
                preserveGainsFactor = source.preserveGainsFactor,
                preserveGainsEnabled = source.preserveGainsEnabled,
                minHoldingRounds = source.minHoldingRounds,
                minDecisionRounds = source.minDecisionRounds,
                frequencyRounds = source.frequencyRounds,
                tradeFrequencyMinutes = source.tradeFrequencyMinutes,
                dropPercentage = source.dropPercentage,
                dropPercentageEnabled = source.dropPercentageEnabled,
                volumeConfirmationEnabled = source.volumeConfirmationEnabled,
                cooldownEnabled = source.cooldownEnabled,
                ladderBuyEnabled = source.ladderBuyEnabled,
                ladderBuySteps = source.ladderBuySteps,
                ladderBuyStepBps = source.ladderBuyStepBps,
                ladderSellEnabled = source.ladderSellEnabled,
                ladderSellSteps = source.ladderSellSteps,
                ladderSellStepBps = source.ladderSellStepBps,
                strategyMode = source.strategyMode,
                gridLines = source.gridLines,
                gridRangeLowPrice = source.gridRangeLowPrice,
                gridRangeHighPrice = source.gridRangeHighPrice,
                gridSymbol = source.gridSymbol ?? string.Empty,
                gridStopOutsideBps = source.gridStopOutsideBps,
                parentBotId = source.parentBotId,
                pinnedSymbol = source.pinnedSymbol ?? string.Empty,
                rebalanceThresholdBps = source.rebalanceThresholdBps,
                rebalanceMinRounds = source.rebalanceMinRounds,
                rebalanceCashReservePercent = source.rebalanceCashReservePercent,
                regimeFilterEnabled = source.regimeFilterEnabled,
                allowedRegimesMask = source.allowedRegimesMask,
                riskSizingEnabled = source.riskSizingEnabled,
                riskPercentBps = source.riskPercentBps,
                botDnaItems = indicators,
                rebalanceWeights = weights
            };
        }

        /// <summary>
        /// Builds a fresh view model from the snapshot. initialQty goes back through
        /// ParsePortableDecimal and is formatted with the current culture, so a value of 1.5
        /// appears as "1,5" under a locale whose decimal separator is a comma. Strings are not
        /// normalized again here, so a null set on the snapshot stays null. The indicator and
        /// weight lists are projected into new view model objects, so editing the returned view
        /// model leaves this snapshot's lists untouched.
        /// </summary>
        internal MelriVelBotViewModel ToViewModel()
        {
            return new MelriVelBotViewModel
            {
                name = name,
                icon = icon,
                initialQty = SharedBotPayload.ParsePortableDecimal(initialQty).ToString(CultureInfo.CurrentCulture),
                isExclusive = isExclusive,
                buyFactor = buyFactor,
                sellFactor = sellFactor,
                accuracyFactor = accuracyFactor,
                accuracyEnabled = accuracyEnabled,
                preserveGainsFactor = preserveGainsFactor,
                preserveGainsEnabled = preserveGainsEnabled,
                minHoldingRounds = minHoldingRounds,
                minDecisionRounds = minDecisionRounds,
                frequencyRounds = frequencyRounds,
                tradeFrequencyMinutes = tradeFrequencyMinutes,
                dropPercentage = dropPercentage,
                dropPercentageEnabled = dropPercentageEnabled,
                volumeConfirmationEnabled = volumeConfirmationEnabled,
                cooldownEnabled = cooldownEnabled,
                ladderBuyEnabled = ladderBuyEnabled,
                ladderBuySteps = ladderBuySteps,
                ladderBuyStepBps = ladderBuyStepBps,
                ladderSellEnabled = ladderSellEnabled,
                ladderSellSteps = ladderSellSteps,
                ladderSellStepBps = ladderSellStepBps,
                strategyMode = strategyMode,
                gridLines = gridLines,
                gridRangeLowPrice = gridRangeLowPrice,
                gridRangeHighPrice = gridRangeHighPrice,
                gridSymbol = gridSymbol,
                gridStopOutsideBps = gridStopOutsideBps,
                parentBotId = parentBotId,
                pinnedSymbol = pinnedSymbol,
                rebalanceThresholdBps = rebalanceThresholdBps,
                rebalanceMinRounds = rebalanceMinRounds,
                rebalanceCashReservePercent = rebalanceCashReservePercent,
                regimeFilterEnabled = regimeFilterEnabled,
                allowedRegimesMask = allowedRegimesMask,
                riskSizingEnabled = riskSizingEnabled,
                riskPercentBps = riskPercentBps,
                botDnaItems = botDnaItems.Select(item => new BotDNAViewModel
                {
                    indicatorId = item.indicatorId,
                    factor = item.factor
                }).ToList(),
                rebalanceWeights = rebalanceWeights.Select(weight => new MelriVelWeightViewModel
                {
                    symbol = weight.symbol,
                    weightBps = weight.weightBps
                }).ToList()
            };
        }
    }

    /// <summary>
    /// One indicator entry of a bot: the indicator's id and its integer factor, copied unchanged to
    /// and from BotDNAViewModel.
    /// </summary>
    public sealed class SharedBotIndicator
    {
        public long indicatorId { get; set; }
        public int factor { get; set; }

        internal static SharedBotIndicator From(BotDNAViewModel source)
        {
            return new SharedBotIndicator
            {
                indicatorId = source.indicatorId,
                factor = source.factor
            };
        }
    }

    /// <summary>
    /// One rebalance weight entry: a symbol with its weightBps value, copied without validation or
    /// scaling.
    /// </summary>
    public sealed class SharedBotWeight
    {
        public string symbol { get; set; } = string.Empty;
        public long weightBps { get; set; }

        /// <summary>
        /// Overload for the TradeBotWeight form, which reads the PascalCase Symbol and WeightBps
        /// properties. Neither overload turns a null symbol into an empty string.
        /// </summary>
        internal static SharedBotWeight From(TradeBotWeight source)
        {
            return new SharedBotWeight
            {
                symbol = source.Symbol,
                weightBps = source.WeightBps
            };
        }

        internal static SharedBotWeight From(MelriVelWeightViewModel source)
        {
            return new SharedBotWeight
            {
                symbol = source.symbol,
                weightBps = source.weightBps
            };
        }
    }

    /// <summary>
    /// Describes the run a shared bot came from: market, symbol universe, timing, trade counts and
    /// fund totals. The source range bounds are kept as strings and are not parsed here, and
    /// configSource is "archive" unless something sets it.
    /// </summary>
    public sealed class SharedBotRunContext
    {
        public string market { get; set; } = string.Empty;
        public string[] universe { get; set; } = Array.Empty<string>();
        public int intervalMinutes { get; set; }
        public int sessionLengthMinutes { get; set; }
        public int totalRounds { get; set; }
        public int totalTrades { get; set; }
        public int totalPositiveTrades { get; set; }
        public string sourceRangeStartUtc { get; set; } = string.Empty;
        public string sourceRangeEndUtc { get; set; } = string.Empty;
        public string configSource { get; set; } = "archive";
        public decimal startingFunds { get; set; }
        public decimal endingFunds { get; set; }
        public decimal fundsGained { get; set; }
        public bool isBacktest { get; set; }
        public bool isReconstructedParent { get; set; }
    }
}
