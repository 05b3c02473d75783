/*
 * Decides whether a bot configuration counts as low-risk. The bot must be present and have between
 * one and MaxIndicatorCount indicators. Every indicator's IndicatorId must be in the fixed allow
 * list.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelriVel.Data
{
    public static class LowRiskBotProfile
    {
        /// <summary>
        /// Pairs a bot with its indicators so eligibility can be judged in one call.
        /// </summary>
        public sealed class BotConfiguration
        {
            public TradeBot Bot { get; init; }
            public IReadOnlyCollection<TradeBotIndicator> Indicators { get; init; }
        }

        public const int MaxIndicatorCount = 3;

        public static IReadOnlyCollection<long> AllowedIndicatorIds { get; } = new List<long>
        {
            9L,
            10L,
            11L,
            12L
        }.AsReadOnly();

        /// <summary>
        /// A set built from the read-only list, so IsIndicatorAllowed is a hash lookup.
        /// </summary>
        private static readonly HashSet<long> _allowedIndicatorIdSet = new(AllowedIndicatorIds);

        public static bool IsIndicatorAllowed(long indicatorId)
            => _allowedIndicatorIdSet.Contains(indicatorId);

        /// <summary>
        /// A null config, null bot, or null or empty indicator list gives false. For example, 2
        /// indicators both allowed gives true, while 4 indicators gives false even if all are
        /// allowed.
        /// </summary>
        public static bool IsBotEligible(BotConfiguration botConfig)
            => botConfig?.Bot != null
               && botConfig.Indicators != null
               && botConfig.Indicators.Count > 0
               && botConfig.Indicators.Count <= MaxIndicatorCount
               && botConfig.Indicators.All(indicator => IsIndicatorAllowed(indicator.IndicatorId));
    }
}
