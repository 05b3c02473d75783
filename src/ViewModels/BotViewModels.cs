/*
 * Turns a stored TradeBot and its indicator rows into the editable bot form. From scales each
 * stored decimal factor by ten and truncates it to a long, and reads every 0/1 flag column as true
 * for any non-zero value. It writes InitialQty as text in the current culture, computes the config
 * hash with the live-bot context on each call, and parses each indicator factor from integer text.
 * Rebalance weights are not filled.
 */
using System.Globalization;
using MelriVel.Data;
using MelriVel.Services;

namespace MelriVel.ViewModels;

/// <summary>
/// Editable form of a bot. Factors are the stored values times ten (TradeBot.Assign divides them
/// back), flags are the stored 0/1 columns as bool, and initialQty is text in the current culture.
/// </summary>
public class MelriVelBotViewModel
{
    public long id { get; set; }
    public string name { get; set; } = string.Empty;
    public string icon { get; set; } = string.Empty;
    /// <summary>
    /// Written with the current culture, so 1.5 becomes "1,5" where the comma is the decimal
    /// separator; reading it back in another culture can give a different number.
    /// </summary>
    public string initialQty { get; set; } = string.Empty;
    /// <summary>
    /// Computed from the bot by TradeBot.ComputeConfigHash with the LiveBot context each time From
    /// runs, not copied from a column.
    /// </summary>
    public string botConfigHash { get; set; } = string.Empty;
    public string watchingSymbols { get; set; } = string.Empty;
    public long botCurrentState { get; set; }
    /// <summary>
    /// Any non-zero stored value reads as true, so 2 gives true just as 1 does.
    /// </summary>
    public bool isExclusive { get; set; }
    /// <summary>
    /// The stored factor times ten, truncated toward zero: 1.25 gives 12.5 and then 12, so dividing
    /// back yields 1.2 and the second decimal is lost, while 1.2 round-trips as 12.
    /// </summary>
    public long buyFactor { get; set; }
    public long sellFactor { get; set; }
    /// <summary>
    /// Scaled by ten and truncated like buyFactor, with its own enabled flag beside it.
    /// </summary>
    public long accuracyFactor { get; set; }
    public bool accuracyEnabled { get; set; }
    /// <summary>
    /// Also stored times ten and truncated, like the other factors.
    /// </summary>
    public long preserveGainsFactor { get; set; }
    public bool preserveGainsEnabled { get; set; }
    public long minHoldingRounds { get; set; }
    public long minDecisionRounds { get; set; }
    public long frequencyRounds { get; set; }
    public long tradeFrequencyMinutes { get; set; }
    /// <summary>
    /// Copied as stored; unlike the factors, it is not scaled by ten.
    /// </summary>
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
    /// Grid prices keep their decimal values with no scaling.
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
    /// One entry per indicator row, in the order the rows were given to From.
    /// </summary>
    public List<BotDNAViewModel> botDnaItems { get; set; } = new();
    /// <summary>Left empty by From; callers that need the weights fill it.</summary>
    public List<MelriVelWeightViewModel> rebalanceWeights { get; set; } = new();

    /// <summary>
    /// indicators must not be null, because Select throws on a null source.
    /// </summary>
    public static MelriVelBotViewModel From(TradeBot bot, List<TradeBotIndicator> indicators)
    {
        return new MelriVelBotViewModel
        {
            id = bot.Id,
            name = bot.Name,
            icon = bot.Icon,
            initialQty = bot.InitialQty.ToString(CultureInfo.CurrentCulture),
            botConfigHash = TradeBot.ComputeConfigHash(bot, ConfigHashSourceContext.LiveBot),
            watchingSymbols = bot.WatchingSymbols,
            botCurrentState = bot.CurrentState,
            isExclusive = bot.IsExclusive != 0,
            buyFactor = (long)(bot.BuyFactor * 10m),
            sellFactor = (long)(bot.SellFactor * 10m),
            accuracyFactor = (long)(bot.AccuracyFactor * 10m),
            accuracyEnabled = bot.AccuracyEnabled != 0,
            preserveGainsFactor = (long)(bot.PreserveGainsFactor * 10m),
            preserveGainsEnabled = bot.PreserveGainsEnabled != 0,
            minHoldingRounds = bot.MinHoldingRounds,
            minDecisionRounds = bot.MinDecisionRounds,
            frequencyRounds = bot.FrequencyRounds,
            tradeFrequencyMinutes = bot.TradeFrequencyMinutes,
            dropPercentage = bot.DropPercentage,
            dropPercentageEnabled = bot.DropPercentageEnabled != 0,
            volumeConfirmationEnabled = bot.VolumeConfirmationEnabled != 0,
            cooldownEnabled = bot.CooldownEnabled != 0,
            ladderBuyEnabled = bot.LadderBuyEnabled != 0,
            ladderBuySteps = bot.LadderBuySteps,
            ladderBuyStepBps = bot.LadderBuyStepBps,
            ladderSellEnabled = bot.LadderSellEnabled != 0,
            ladderSellSteps = bot.LadderSellSteps,
            ladderSellStepBps = bot.LadderSellStepBps,
            strategyMode = bot.StrategyMode,
            gridLines = bot.GridLines,
            gridRangeLowPrice = bot.GridRangeLowPrice,
            gridRangeHighPrice = bot.GridRangeHighPrice,
            gridSymbol = bot.GridSymbol,
            gridStopOutsideBps = bot.GridStopOutsideBps,
            parentBotId = bot.ParentBotId,
            pinnedSymbol = bot.PinnedSymbol,
            rebalanceThresholdBps = bot.RebalanceThresholdBps,
            rebalanceMinRounds = bot.RebalanceMinRounds,
            rebalanceCashReservePercent = bot.RebalanceCashReservePercent,
            regimeFilterEnabled = bot.RegimeFilterEnabled != 0,
            allowedRegimesMask = bot.AllowedRegimesMask,
            riskSizingEnabled = bot.RiskSizingEnabled != 0,
            riskPercentBps = bot.RiskPercentBps,
            // The factor is stored as integer text; text that is not an integer gives 0.
            botDnaItems = indicators.Select(i => new BotDNAViewModel
            {
                indicatorId = i.IndicatorId,
                factor = int.TryParse(i.IndicatorFactor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var f) ? f : 0
            }).ToList()
        };
    }
}

public class BotDNAViewModel
{
    /// <summary>
    /// The indicator's id as stored on the TradeBotIndicator row.
    /// </summary>
    public long indicatorId { get; set; }
    /// <summary>
    /// Parsed as an invariant integer from IndicatorFactor: "7" gives 7, while "7.5", null text or
    /// a value beyond int range gives 0.
    /// </summary>
    public int factor { get; set; }
}

public class MelriVelWeightViewModel
{
    public long id { get; set; }
    public long botId { get; set; }
    public string symbol { get; set; } = string.Empty;
    public long weightBps { get; set; }
}
