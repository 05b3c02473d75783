/*
 * Turns a bot and one of its recorded sessions into a shareable payload: a portable bot
 * definition, a configuration hash and a summary of the run. Build uses the bot stored in the
 * session archive when one matches, and reads it from the live database only when none does. A bot
 * whose parentBotId is set is treated as one sleeve of a rebalance parent, so the definition is
 * rewritten to describe the parent, with weights derived from every sibling sleeve. Run totals are
 * summed or maximised across the chosen session rows, preferring stored totals and counting trade
 * history only when those are zero. The parsing helpers accept both invariant and current-culture
 * number formats, in differing orders.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using MelriVel.Data;
using MelriVel.ViewModels;

namespace MelriVel.Services;

/// <summary>
/// Holds the bot definition, its configuration hash and the run summary, all built together by
/// Build.
/// </summary>
public sealed class SharedBotPayload
{
    public SharedBotDefinition bot { get; set; } = new SharedBotDefinition();

    public string botConfigHash { get; set; } = string.Empty;

    public SharedBotRunContext run { get; set; } = new SharedBotRunContext();

    /// <summary>
    /// Reaches the database only when no archived bot matches info.BotId; the internal overload
    /// repeats the archive lookup itself.
    /// </summary>
    public static SharedBotPayload Build(SessionDataViewModel data, SessionInformation info, MelriVelSettings settings)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(settings);

        var selectedArchivedBot = data.bots?.FirstOrDefault(candidate => candidate.id == info.BotId);
        var legacyLiveBot = selectedArchivedBot == null ? LoadLegacyLiveBot(info.BotId) : null;
        return Build(data, info, settings, legacyLiveBot);
    }

    /// <summary>
    /// Takes the live bot as an argument so callers can supply it directly; an archived match still
    /// wins over it, and having neither throws.
    /// </summary>
    internal static SharedBotPayload Build(
        SessionDataViewModel data,
        SessionInformation info,
        MelriVelSettings settings,
        MelriVelBotViewModel? legacyLiveBot)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(settings);

        var selectedArchivedBot = data.bots?.FirstOrDefault(candidate => candidate.id == info.BotId);
        var archivedConfig = selectedArchivedBot != null;
        var sourceBot = selectedArchivedBot
            ?? legacyLiveBot
            ?? throw new InvalidOperationException("Bot not found.");

        // Archived indicators come from the session's indicator rows, while a live bot contributes
        // its own DNA items.
        var indicators = archivedConfig
            ? ResolveArchivedIndicators(data, sourceBot)
            : sourceBot.botDnaItems.Select(SharedBotIndicator.From).ToList();

        // Archived weights are filtered from the session's weight rows by bot id; a live bot
        // carries its weights loaded in LoadLegacyLiveBot.
        var weights = archivedConfig
            ? data.weights.Where(weight => weight.BotId == sourceBot.id).Select(SharedBotWeight.From).ToList()
            : sourceBot.rebalanceWeights.Select(SharedBotWeight.From).ToList();

        var definition = SharedBotDefinition.From(sourceBot, indicators, weights);
        // A positive parentBotId marks a sleeve; from here on the definition describes the parent
        // and the statistics cover all sibling sleeves.
        var isReconstructedParent = sourceBot.parentBotId > 0;
        List<MelriVelBotViewModel> rebalanceSleeves = [];
        if (isReconstructedParent)
        {
            rebalanceSleeves = ResolveSleeves(data.bots!, sourceBot);
            ReconstructRebalanceParent(definition, sourceBot, rebalanceSleeves);
        }
        // A plain bot reports only the selected session row; a reconstructed parent reports one
        // row per sleeve that has one.
        var selectedRows = !isReconstructedParent
            ? [info]
            : ResolveSleeveSessionRows(data, rebalanceSleeves, info);

        var scopedBotIds = selectedRows.Select(row => row.BotId).ToHashSet();
        // Only history for the scoped bots is kept, and rows with a negative round are dropped
        // before any counting.
        var historyRows = data.tradeBotHistory?
            .Where(row => scopedBotIds.Contains(row.TradeBotId) && row.Round >= 0)
            .ToList() ?? [];
        var historyByBot = historyRows.ToLookup(row => row.TradeBotId);
        // Rounds take the maximum over rows while trade counts are summed, so sleeves over the
        // same rounds are not counted twice.
        var totalRounds = selectedRows.Max(row => ResolveTotalRounds(row, HistoryFor(historyByBot, row.BotId)));
        var totalTrades = ToNonNegativeInt(selectedRows.Sum(row => ResolveTotalTrades(row, HistoryFor(historyByBot, row.BotId))), 0);
        var totalPositiveTrades = ToNonNegativeInt(selectedRows.Sum(row => ResolveTotalPositiveTrades(row, HistoryFor(historyByBot, row.BotId))), 0);
        // Raising the total keeps winning trades from ever exceeding total trades when the two
        // come from different sources.
        if (totalPositiveTrades > totalTrades)
        {
            totalTrades = totalPositiveTrades;
        }
        var (startingFunds, endingFunds, fundsGained) = ResolveFunds(selectedRows, data);
        // A reconstructed parent always gets a fresh hash, because its stored hash belongs to the
        // sleeve rather than the rebuilt definition.
        var configHash = isReconstructedParent || string.IsNullOrWhiteSpace(sourceBot.botConfigHash)
            ? ComputeDefinitionHash(definition)
            : sourceBot.botConfigHash;

        // For a parent, the universe is the weight symbols followed by each sleeve's universe,
        // deduplicated in first-seen order.
        var runContext = new SharedBotRunContext
        {
            market = FirstNonBlank(info.Market, settings.Market),
            universe = isReconstructedParent
                ? DistinctSymbols(definition.rebalanceWeights.Select(weight => weight.symbol)
                    .Concat(selectedRows.SelectMany(row => ResolveUniverse(row, HistoryFor(historyByBot, row.BotId), sourceBot.watchingSymbols))))
                : ResolveUniverse(info, historyRows, sourceBot.watchingSymbols),
            intervalMinutes = ResolveIntervalMinutes(info, settings, sourceBot),
            sessionLengthMinutes = ResolveSessionLengthMinutes(info, totalRounds, ResolveIntervalMinutes(info, settings, sourceBot)),
            totalRounds = totalRounds,
            totalTrades = totalTrades,
            totalPositiveTrades = totalPositiveTrades,
            startingFunds = startingFunds,
            endingFunds = endingFunds,
            fundsGained = fundsGained,
            isBacktest = info.IsBacktest == 1,
            sourceRangeStartUtc = info.SourceRangeStartUtc ?? string.Empty,
            sourceRangeEndUtc = info.SourceRangeEndUtc ?? string.Empty,
            configSource = archivedConfig ? "archive" : "live",
            isReconstructedParent = isReconstructedParent
        };

        return new SharedBotPayload
        {
            bot = definition,
            botConfigHash = configHash,
            run = runContext
        };
    }

    /// <summary>
    /// Returns every archived bot sharing the sleeve's parent, the selected sleeve included, in id
    /// order so the weight reconstruction is repeatable.
    /// </summary>
    private static List<MelriVelBotViewModel> ResolveSleeves(
        List<MelriVelBotViewModel> archivedBots,
        MelriVelBotViewModel selectedSleeve)
    {
        // A null list counts as empty and so ends in the exception below.
        var sleeves = (archivedBots ?? [])
            .Where(candidate => candidate.parentBotId == selectedSleeve.parentBotId)
            .OrderBy(candidate => candidate.id)
            .ToList();
        if (sleeves.Count == 0)
        {
            throw new InvalidOperationException("This rebalance session cannot be shared: its sleeve snapshot is missing from the archive.");
        }

        return sleeves;
    }

    /// <summary>
    /// Falls back to the selected session alone when no session row belongs to any sleeve, so Build
    /// never sees an empty row list.
    /// </summary>
    private static List<SessionInformation> ResolveSleeveSessionRows(
        SessionDataViewModel data,
        List<MelriVelBotViewModel> sleeves,
        SessionInformation selected)
    {
        var sleeveIds = sleeves.Select(sleeve => sleeve.id).ToHashSet();
        var rows = (data.sessionInfo ?? [])
            .Where(row => sleeveIds.Contains(row.BotId))
            .ToList();
        return rows.Count > 0 ? rows : [selected];
    }

    /// <summary>
    /// A lookup yields an empty sequence for a missing key, so a bot without history gets an empty
    /// list.
    /// </summary>
    private static List<TradeBotHistory> HistoryFor(ILookup<long, TradeBotHistory> historyByBot, long botId) =>
        historyByBot[botId].ToList();

    /// <summary>
    /// Example: InitialFunds 0 with bot initialQty "500", FinalFunds 0 and FundsGainedOrLost 20
    /// gives starting 500, ending 520 and gained 20.
    /// </summary>
    private static (decimal starting, decimal ending, decimal gained) ResolveFunds(
        List<SessionInformation> rows,
        SessionDataViewModel data)
    {
        decimal starting = 0;
        decimal ending = 0;
        decimal gained = 0;
        foreach (var row in rows)
        {
            var initial = row.InitialFunds > 0 ? row.InitialFunds : ResolveBotInitialQty(data, row.BotId);
            starting += initial;
            ending += row.FinalFunds > 0 ? row.FinalFunds : initial + row.FundsGainedOrLost;
            gained += row.FundsGainedOrLost;
        }

        return (starting, ending, gained);
    }

    private static decimal ResolveBotInitialQty(SessionDataViewModel data, long botId)
    {
        var bot = data.bots?.FirstOrDefault(candidate => candidate.id == botId);
        // A bot missing from the archive contributes 0 starting funds.
        return bot == null ? 0 : ParseViewModelDecimal(bot.initialQty);
    }

    /// <summary>
    /// Returns null when the program instance is absent or the bot id has no row, which lets the
    /// public Build throw its "Bot not found." error.
    /// </summary>
    private static MelriVelBotViewModel? LoadLegacyLiveBot(long botId)
    {
        if (Program.melriVel == null)
        {
            return null;
        }

        var connection = Program.melriVel.DbConnection;
        var bot = TradeBot.GetById(botId, connection);
        if (bot == null)
        {
            return null;
        }

        var liveDna = TradeBotIndicator.GetAllForBot(botId, connection);
        var viewModel = MelriVelBotViewModel.From(bot, liveDna);
        // The stored weights are copied into view models so the live bot has the same shape as an
        // archived one.
        viewModel.rebalanceWeights = TradeBotWeight.GetAllForBot(botId, connection)
            .Select(weight => new MelriVelWeightViewModel
            {
                id = weight.Id,
                botId = weight.BotId,
                symbol = weight.Symbol,
                weightBps = weight.WeightBps
            })
            .ToList();
        return viewModel;
    }

    /// <summary>
    /// An archive without indicator rows for this bot falls back to the bot's own DNA items rather
    /// than yielding an empty list.
    /// </summary>
    private static List<SharedBotIndicator> ResolveArchivedIndicators(
        SessionDataViewModel data,
        MelriVelBotViewModel sourceBot)
    {
        var indicators = data.indicators
            .Where(indicator => indicator.BotId == sourceBot.id)
            .Select(indicator => new SharedBotIndicator
            {
                indicatorId = indicator.IndicatorId,
                factor = ParseIndicatorFactor(indicator.IndicatorFactor)
            })
            .ToList();
        return indicators.Count > 0
            ? indicators
            : sourceBot.botDnaItems.Select(SharedBotIndicator.From).ToList();
    }

    /// <summary>
    /// Invariant format is tried first, then the current culture; a value that fails both throws
    /// and aborts the whole Build.
    /// </summary>
    private static int ParseIndicatorFactor(string value)
    {
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var invariantFactor))
        {
            return invariantFactor;
        }

        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out var currentCultureFactor))
        {
            return currentCultureFactor;
        }

        throw new InvalidOperationException($"Indicator factor '{value}' is not a valid integer.");
    }

    /// <summary>
    /// Rewrites a sleeve's definition into its rebalance parent: the name loses the sleeve suffix,
    /// parent link and pinned symbol are cleared, and funds and weights come from the siblings.
    /// </summary>
    private static void ReconstructRebalanceParent(
        SharedBotDefinition definition,
        MelriVelBotViewModel selectedSleeve,
        List<MelriVelBotViewModel> siblings)
    {
        definition.name = StripSleeveSuffix(selectedSleeve.name, selectedSleeve.pinnedSymbol);
        definition.parentBotId = 0;
        definition.pinnedSymbol = string.Empty;

        // Siblings without a pinned symbol are skipped; symbols are trimmed and uppercased so
        // weights use one spelling.
        var allocations = siblings
            .Where(sibling => !string.IsNullOrWhiteSpace(sibling.pinnedSymbol))
            .Select(sibling => (
                symbol: sibling.pinnedSymbol.Trim().ToUpperInvariant(),
                amount: ParseViewModelDecimal(sibling.initialQty)))
            .ToList();
        var investableTotal = allocations.Sum(allocation => allocation.amount);
        var cashReserve = (decimal)definition.rebalanceCashReservePercent / 100m;
        // The sleeves hold only the invested share, so the cash reserve is added back: siblings of
        // 300 and 100 with a 20% reserve give 400 / 0.8 = 500. A reserve of 100% or more would
        // divide by zero, so the invested total is used.
        var userQty = cashReserve >= 1m ? investableTotal : investableTotal / (1m - cashReserve);
        definition.initialQty = userQty.ToString(CultureInfo.InvariantCulture);
        definition.rebalanceWeights = ReconstructWeights(allocations, investableTotal);
    }

    /// <summary>
    /// Each weight is its share of the invested total in basis points, rounded half away from zero;
    /// a zero total splits TOTAL_BPS evenly by integer division.
    /// </summary>
    private static List<SharedBotWeight> ReconstructWeights(
        List<(string symbol, decimal amount)> allocations,
        decimal investableTotal)
    {
        if (allocations.Count == 0)
        {
            return [];
        }

        var weights = allocations
            .Select(allocation => new SharedBotWeight
            {
                symbol = allocation.symbol,
                weightBps = investableTotal > 0
                    ? (long)Math.Round(allocation.amount / investableTotal * TradeBotWeight.TOTAL_BPS, MidpointRounding.AwayFromZero)
                    : TradeBotWeight.TOTAL_BPS / allocations.Count
            })
            .ToList();
        // The remainder, positive or negative, makes the weights sum exactly to TOTAL_BPS; for
        // example three equal sleeves each round down and lose the leftover point.
        var remainder = TradeBotWeight.TOTAL_BPS - weights.Sum(weight => weight.weightBps);
        // The largest weight absorbs the remainder, ties going to the earliest sleeve; the
        // increment updates the object held in weights.
        weights
            .Select((weight, index) => (weight, index))
            .OrderByDescending(item => item.weight.weightBps)
            .ThenBy(item => item.index)
            .First().weight.weightBps += remainder;
        return weights;
    }

    /// <summary>
    /// "Alpha · AAA" with pinned symbol "aaa" becomes "Alpha", matching case-insensitively;
    /// otherwise the text after the last separator is cut, unless the separator starts the name.
    /// </summary>
    private static string StripSleeveSuffix(string name, string pinnedSymbol)
    {
        var trimmedName = name?.Trim() ?? string.Empty;
        var suffix = $" · {pinnedSymbol?.Trim()}";
        if (!string.IsNullOrWhiteSpace(pinnedSymbol) &&
            trimmedName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return trimmedName[..^suffix.Length].TrimEnd();
        }

        var separatorIndex = trimmedName.LastIndexOf(" · ", StringComparison.Ordinal);
        return separatorIndex > 0 ? trimmedName[..separatorIndex].TrimEnd() : trimmedName;
    }

    /// <summary>
    /// Symbols come from the session's effective watched list, else from symbols seen in history
    /// (both Symbol and SymbolAlt), else from the bot's watching list.
    /// </summary>
    private static string[] ResolveUniverse(SessionInformation info, List<TradeBotHistory> history, string watchingSymbols)
    {
        var sessionUniverse = SplitCsv(info.EffectiveWatchedSymbols);
        if (sessionUniverse.Length > 0)
        {
            return sessionUniverse;
        }

        var observedSymbols = DistinctSymbols(history.SelectMany(row => new[] { row.Symbol, row.SymbolAlt }));
        return observedSymbols.Length > 0 ? observedSymbols : SplitCsv(watchingSymbols);
    }

    /// <summary>
    /// A null value yields an empty array; entries are trimmed and blanks dropped.
    /// </summary>
    private static string[] SplitCsv(string value) =>
        DistinctSymbols((value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// Deduplicates case-insensitively while keeping the first spelling and the input order; null
    /// and blank entries are skipped.
    /// </summary>
    private static string[] DistinctSymbols(IEnumerable<string> symbols)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var symbol in symbols)
        {
            var normalized = symbol?.Trim() ?? string.Empty;
            if (normalized.Length == 0 || !seen.Add(normalized))
            {
                continue;
            }

            result.Add(normalized);
        }

        return result.ToArray();
    }

    /// <summary>
    /// The session's interval wins, then the current settings, then the bot's trade frequency, and
    /// 1 is the floor when all are zero or negative.
    /// </summary>
    private static int ResolveIntervalMinutes(SessionInformation info, MelriVelSettings settings, MelriVelBotViewModel bot)
    {
        if (info.SessionIntervalMinutes > 0)
        {
            return ToNonNegativeInt(info.SessionIntervalMinutes, 1);
        }

        if (settings.CurrentTradingInterval > 0)
        {
            return ToNonNegativeInt(settings.CurrentTradingInterval, 1);
        }

        if (bot.tradeFrequencyMinutes > 0)
        {
            return ToNonNegativeInt(bot.tradeFrequencyMinutes, 1);
        }

        return 1;
    }

    /// <summary>
    /// Stored totals come first; otherwise the count of distinct round numbers in history, so
    /// history with rounds 0, 0, 1 gives 2.
    /// </summary>
    private static int ResolveTotalRounds(SessionInformation info, List<TradeBotHistory> history)
    {
        if (info.TotalRounds > 0)
        {
            return ToNonNegativeInt(info.TotalRounds, 0);
        }

        if (info.TotalSimulatedRounds > 0)
        {
            return ToNonNegativeInt(info.TotalSimulatedRounds, 0);
        }

        return history.Select(row => row.Round).Distinct().Count();
    }

    /// <summary>
    /// Timestamps are parsed with the current culture; 09:00 to 10:30:20 spans 90.33 minutes and
    /// rounds up to 91.
    /// </summary>
    private static int ResolveSessionLengthMinutes(SessionInformation info, int totalRounds, int intervalMinutes)
    {
        if (DateTimeOffset.TryParse(info.StartedAt, out var startedAt) &&
            DateTimeOffset.TryParse(info.FinishedAt, out var finishedAt) &&
            finishedAt > startedAt)
        {
            return ToNonNegativeInt(Math.Ceiling((finishedAt - startedAt).TotalMinutes), 1);
        }

        // Without usable timestamps the length is rounds times interval, e.g. 12 rounds at 5
        // minutes gives 60; zero rounds gives 0.
        if (totalRounds <= 0)
        {
            return 0;
        }

        // Multiplying as long avoids int overflow before the value is clamped to int.MaxValue.
        return ToNonNegativeInt((long)totalRounds * Math.Max(intervalMinutes, 1), 0);
    }

    private static int ResolveTotalTrades(SessionInformation info, List<TradeBotHistory> history)
    {
        if (info.TotalTrades > 0)
        {
            return ToNonNegativeInt(info.TotalTrades, 0);
        }

        // Only history rows with Action 3 or 4 count as trades.
        return history.Count(row => row.Action == 3 || row.Action == 4);
    }

    private static int ResolveTotalPositiveTrades(SessionInformation info, List<TradeBotHistory> history)
    {
        if (info.TotalWinningTrades > 0)
        {
            return ToNonNegativeInt(info.TotalWinningTrades, 0);
        }

        // A winning trade is an Action 3 or 4 row with a strictly positive Profit; zero profit
        // does not count.
        return history.Count(row => (row.Action == 3 || row.Action == 4) && row.Profit > 0);
    }

    /// <summary>
    /// Negative input returns the fallback and values above int.MaxValue are clamped to it.
    /// </summary>
    private static int ToNonNegativeInt(long value, int fallback = 0)
    {
        if (value < 0)
        {
            return fallback;
        }

        return value <= int.MaxValue ? (int)value : int.MaxValue;
    }

    /// <summary>
    /// NaN, infinities and negatives return the fallback; other values are truncated toward zero by
    /// the cast.
    /// </summary>
    private static int ToNonNegativeInt(double value, int fallback = 0)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
        {
            return fallback;
        }

        return value <= int.MaxValue ? (int)value : int.MaxValue;
    }

    /// <summary>
    /// Whitespace-only counts as blank, and whichever value is chosen is trimmed; a null fallback
    /// becomes an empty string.
    /// </summary>
    private static string FirstNonBlank(string preferred, string fallback) =>
        string.IsNullOrWhiteSpace(preferred) ? fallback?.Trim() ?? string.Empty : preferred.Trim();

    /// <summary>
    /// Converts the definition back to a view model on a fresh TradeBot and hashes it in the
    /// LiveBot context, as if it were a live bot.
    /// </summary>
    private static string ComputeDefinitionHash(SharedBotDefinition definition)
    {
        var bot = new TradeBot();
        bot.Assign(definition.ToViewModel());
        return TradeBot.ComputeConfigHash(bot, ConfigHashSourceContext.LiveBot);
    }

    /// <summary>
    /// Current culture comes first here: under a culture with a comma decimal separator, "1,5"
    /// yields 1.5, whereas the invariant culture would read it as 15 because NumberStyles.Number
    /// allows thousands separators. Unparseable text yields 0.
    /// </summary>
    internal static decimal ParseViewModelDecimal(string value)
    {
        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var result))
        {
            return result;
        }

        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result))
        {
            return result;
        }

        return 0m;
    }

    /// <summary>
    /// The reverse order of ParseViewModelDecimal: invariant first, so "1.5" stays 1.5 even where
    /// the current culture uses '.' for thousands.
    /// </summary>
    internal static bool TryParsePortableDecimal(string value, out decimal result)
    {
        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result))
        {
            return true;
        }

        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out result);
    }

    /// <summary>
    /// Unparseable text yields 0 rather than throwing.
    /// </summary>
    internal static decimal ParsePortableDecimal(string value) =>
        TryParsePortableDecimal(value, out var result) ? result : 0m;
}
