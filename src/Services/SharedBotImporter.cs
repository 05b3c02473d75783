/*
 * Turns a JSON shared-bot payload into a new, paused trade bot in the database, with its DNA
 * indicators and, for rebalance bots, its target weights. Import deserializes the payload and
 * checks it, and ValidateRanges throws on the first field out of bounds. It then builds a TradeBot
 * through the view model, picks a free name and saves the bot before its indicators, which need
 * the bot's new Id. Weights are saved last, and only if TradeBotWeight.Validate accepts them;
 * otherwise they are dropped and a warning is added. The result gives the new Id, the name
 * actually used and whether the recomputed config hash matches the hash in the payload.
 */
using System.Data;
using System.Text.Json;
using MelriVel.Data;
using MelriVel.ViewModels;

namespace MelriVel.Services;

/// <summary>
/// Import builds this only on success; every failure path in Import throws
/// InvalidOperationException instead, so a returned result always has success set to true.
/// </summary>
public sealed class SharedBotImportResult
{
	public bool success { get; set; }
	public string name { get; set; } = string.Empty;
	public long botId { get; set; }
	public string botConfigHash { get; set; } = string.Empty;
	/// <summary>
	/// False whenever the payload carried no hash, even if the imported configuration is identical.
	/// </summary>
	public bool configHashMatches { get; set; }
	/// <summary>
	/// Holds non-fatal problems; in Import the only source is a rejected set of rebalance weights.
	/// </summary>
	public List<string> warnings { get; set; } = [];
}

/// <summary>
/// Persists a shared-bot detail payload as a normal, independent trade bot. This
/// validates indicator ids and never copies the source runtime identity; a rebalance
/// sleeve's private parent is intentionally rejected.
/// </summary>
public static class SharedBotImporter
{
	/// <summary>
	/// Keys match regardless of casing. Nesting deeper than 32 fails as a JsonException, which
	/// Import rewraps with its own message.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNameCaseInsensitive = true,
		MaxDepth = 32
	};
	private const int MAX_NAME_LENGTH = 128;
	private const int MAX_SHORT_TEXT_LENGTH = 256;
	private const int MAX_SYMBOL_LENGTH = 32;
	private const long MAX_FACTOR = 100000;
	private const long MAX_ROUNDS = 100000;
	private const long MAX_MINUTES = 525600;
	private const long MAX_BPS = 1000000;
	private const long MIN_GRID_LINES = 2;
	private const long MAX_GRID_LINES = 64;
	/// <summary>
	/// Allows any combination of the low four bits; a mask of 16 or more is rejected.
	/// </summary>
	private const long MAX_REGIME_MASK = 0x0F;
	private const long MAX_INDICATOR_FACTOR = 100000;
	private const int MAX_REBALANCE_WEIGHTS = 8;

	/// <summary>
	/// When watchedSymbols is null, the symbol list used to check rebalance weights is loaded from
	/// the database, and only if the bot is a rebalance bot.
	/// </summary>
	public static SharedBotImportResult Import(
		string botDetailsJson,
		string connectionString,
		List<WatchedSymbol>? watchedSymbols = null)
	{
		if (string.IsNullOrWhiteSpace(botDetailsJson))
		{
			throw new InvalidOperationException("Bot details are required.");
		}
		if (string.IsNullOrWhiteSpace(connectionString))
		{
			throw new InvalidOperationException("A database connection is required.");
		}

		// A JSON literal null deserializes to null and gets "Bot details are invalid." Malformed
		// JSON is wrapped with the JsonException as inner exception.
		SharedBotPayload payload;
		try
		{
			payload = JsonSerializer.Deserialize<SharedBotPayload>(botDetailsJson, JsonOptions)
				?? throw new InvalidOperationException("Bot details are invalid.");
		}
		catch (JsonException exception)
		{
			throw new InvalidOperationException("Bot details contain invalid JSON.", exception);
		}

		var definition = payload.bot
			?? throw new InvalidOperationException("Bot details must include a bot.");
		// Trimming comes before the empty check, so a whitespace-only name is rejected. The
		// trimmed name is also the one that is length-checked and passed to ResolveAvailableName.
		definition.name = definition.name?.Trim() ?? string.Empty;
		if (definition.name.Length == 0)
		{
			throw new InvalidOperationException("Imported bot name is required.");
		}
		if (definition.botDnaItems is null || definition.botDnaItems.Count == 0)
		{
			throw new InvalidOperationException("Imported bot must include at least one DNA indicator.");
		}
		// Any positive parentBotId marks a sleeve; such a payload is refused before indicator
		// validation.
		if (definition.parentBotId > 0)
		{
			throw new InvalidOperationException("A shared rebalance sleeve cannot be imported directly.");
		}

		// Validate the whole sleeve up front so unsupported indicator ids are reported
		// before anything is persisted.
		var knownIndicatorIds = TradeBotIndicatorType.GetTypes()
			.Select(type => (long)type.IndicatorId)
			.ToHashSet();
		// If a payload lists ids 99, 7, 99 and none of them is known, the message reads "Unknown
		// DNA indicator id(s): 7, 99."
		var unknownIndicatorIds = definition.botDnaItems
			.Select(item => item.indicatorId)
			.Where(indicatorId => !knownIndicatorIds.Contains(indicatorId))
			.Distinct()
			.OrderBy(indicatorId => indicatorId)
			.ToArray();
		if (unknownIndicatorIds.Length > 0)
		{
			throw new InvalidOperationException(
				"Unknown DNA indicator id(s): " + string.Join(", ", unknownIndicatorIds) + ".");
		}

		// An unparseable or negative initialQty throws here; zero is allowed.
		if (!SharedBotPayload.TryParsePortableDecimal(definition.initialQty, out var initialQty)
			|| initialQty < 0)
		{
			throw new InvalidOperationException("Imported bot initialQty must be a non-negative number.");
		}

		// All range checks finish before the first write, so a validation failure leaves the
		// database untouched.
		ValidateRanges(definition);

		var viewModel = definition.ToViewModel();
		// Culture-agnostic imports always get a usable local INITIAL QTY even when JSON
		// carried a visual format such as 1,000.5 or 1.000,5.
		viewModel.initialQty = initialQty.ToString(System.Globalization.CultureInfo.CurrentCulture);
		// The state is set again on tradeBot after ResetToInitial, so the saved bot is paused
		// whatever Assign or ResetToInitial leave behind.
		viewModel.botCurrentState = (long)TradeBot.eBotState.Paused;

		var tradeBot = new TradeBot();
		tradeBot.Assign(viewModel);
		// Copied straight from the definition after Assign; ValidateRanges has already limited it
		// to 0 to 525600.
		tradeBot.TradeFrequencyMinutes = definition.tradeFrequencyMinutes;
		// CurrentQty is deliberately not exported/imported, but initial allocation still
		// needs the same startup semantics as a newly created user bot.
		tradeBot.ResetToInitial();
		tradeBot.CurrentState = (long)TradeBot.eBotState.Paused;
		// Forced to zero so the new row never points at a parent, even though a positive
		// parentBotId was already rejected.
		tradeBot.ParentBotId = 0;
		ResetCounters(tradeBot);
		tradeBot.Name = ResolveAvailableName(definition.name, connectionString);
		// The indicator list below reads tradeBot.Id, so it relies on this save having given the
		// bot its key.
		TradeBot.Save(tradeBot, connectionString);

		var indicators = definition.botDnaItems
			.Select(item => new TradeBotIndicator
			{
				// Attach the imported indicators to the newly saved bot.
				BotId = tradeBot.Id,
				IndicatorId = item.indicatorId,
				IndicatorFactor = item.factor.ToString(System.Globalization.CultureInfo.InvariantCulture)
			})
			.ToList();
		TradeBotIndicator.SaveAllForBot(tradeBot.Id, indicators, connectionString);

		var warnings = new List<string>();
		// Weights are used only for rebalance bots; for other modes they are still validated by
		// ValidateRanges but are never saved.
		if (tradeBot.StrategyMode == (long)TradeBot.eStrategyMode.Rebalance)
		{
			var weights = (definition.rebalanceWeights ?? [])
				.Select(weight => new TradeBotWeight
				{
					BotId = tradeBot.Id,
					Symbol = weight.symbol?.Trim().ToUpperInvariant() ?? string.Empty,
					WeightBps = weight.weightBps
				})
				.ToList();
			var watched = watchedSymbols ?? WatchedSymbol.GetAll(connectionString) ?? [];
			var weightError = TradeBotWeight.Validate(weights, watched);
			if (weightError is not null)
			{
				// Invalid target weights are reported as a warning and are not saved.
				warnings.Add(weightError);
			}
			else
			{
				// Each weight is saved on its own. Because the bot and its indicators already
				// exist, a weight warning still leaves a successful import.
				foreach (var weight in weights)
				{
					TradeBotWeight.Save(weight, connectionString);
				}
			}
		}

		// Computed from the saved bot and compared ordinally with the payload hash, so any
		// difference in casing counts as a mismatch.
		var actualHash = TradeBot.ComputeConfigHash(tradeBot, ConfigHashSourceContext.LiveBot);
		return new SharedBotImportResult
		{
			success = true,
			botId = tradeBot.Id,
			name = tradeBot.Name,
			botConfigHash = actualHash,
			configHashMatches = !string.IsNullOrWhiteSpace(payload.botConfigHash)
				&& string.Equals(actualHash, payload.botConfigHash, StringComparison.Ordinal),
			warnings = warnings
		};
	}

	/// <summary>
	/// Throws on the first failing check, so the order of the checks decides which message the
	/// caller sees.
	/// </summary>
	private static void ValidateRanges(SharedBotDefinition definition)
	{
		RequireLength(definition.name, MAX_NAME_LENGTH, nameof(definition.name));
		RequireLength(definition.icon, MAX_SHORT_TEXT_LENGTH, nameof(definition.icon));
		RequireLength(definition.gridSymbol, MAX_SYMBOL_LENGTH, nameof(definition.gridSymbol));
		RequireLength(definition.pinnedSymbol, MAX_SYMBOL_LENGTH, nameof(definition.pinnedSymbol));
		// Reject unknown enum values before persisting.
		if (definition.strategyMode < 0
			|| definition.strategyMode > int.MaxValue
			|| !Enum.IsDefined(typeof(TradeBot.eStrategyMode), (int)definition.strategyMode))
		{
			// Also reached for values above int.MaxValue. The bounds are tested before the cast so
			// that a long cannot wrap into a defined value; 4294967296, for example, would cast to
			// 0.
			throw new InvalidOperationException($"Unknown strategyMode '{definition.strategyMode}'.");
		}

		RequireRange(definition.buyFactor, 0, MAX_FACTOR, nameof(definition.buyFactor));
		RequireRange(definition.sellFactor, 0, MAX_FACTOR, nameof(definition.sellFactor));
		RequireRange(definition.accuracyFactor, 0, MAX_FACTOR, nameof(definition.accuracyFactor));
		// A preserveGainsFactor of zero is accepted here.
		RequireRange(definition.preserveGainsFactor, 0, MAX_FACTOR, nameof(definition.preserveGainsFactor));
		RequireRange(definition.minHoldingRounds, 0, MAX_ROUNDS, nameof(definition.minHoldingRounds));
		RequireRange(definition.minDecisionRounds, 0, MAX_ROUNDS, nameof(definition.minDecisionRounds));
		RequireRange(definition.frequencyRounds, 0, MAX_ROUNDS, nameof(definition.frequencyRounds));
		RequireRange(definition.tradeFrequencyMinutes, 0, MAX_MINUTES, nameof(definition.tradeFrequencyMinutes));
		RequireRange(definition.dropPercentage, 0, MAX_BPS, nameof(definition.dropPercentage));

		RequireRange(definition.ladderBuySteps, 0, MAX_FACTOR, nameof(definition.ladderBuySteps));
		RequireRange(definition.ladderBuyStepBps, 0, MAX_BPS, nameof(definition.ladderBuyStepBps));
		RequireRange(definition.ladderSellSteps, 0, MAX_FACTOR, nameof(definition.ladderSellSteps));
		RequireRange(definition.ladderSellStepBps, 0, MAX_BPS, nameof(definition.ladderSellStepBps));
		// A minimum of 2 applies to every strategy, so a payload with gridLines 0 is rejected even
		// for a non-grid bot.
		RequireRange(definition.gridLines, MIN_GRID_LINES, MAX_GRID_LINES, nameof(definition.gridLines));
		RequireRange(definition.gridStopOutsideBps, 0, MAX_BPS, nameof(definition.gridStopOutsideBps));
		// 10000 bps is the upper bound for the threshold and for riskPercentBps below.
		RequireRange(definition.rebalanceThresholdBps, 0, 10000, nameof(definition.rebalanceThresholdBps));
		RequireRange(definition.rebalanceMinRounds, 0, MAX_ROUNDS, nameof(definition.rebalanceMinRounds));
		RequireRange(definition.rebalanceCashReservePercent, 0, 100, nameof(definition.rebalanceCashReservePercent));
		RequireRange(definition.allowedRegimesMask, 0, MAX_REGIME_MASK, nameof(definition.allowedRegimesMask));
		RequireRange(definition.riskPercentBps, 0, 10000, nameof(definition.riskPercentBps));
		// A high bound of zero intentionally means "derive from the current price".
		if (definition.gridRangeLowPrice < 0 || definition.gridRangeHighPrice < 0)
		{
			throw new InvalidOperationException("Grid range prices cannot be negative.");
		}
		// The prices are compared only when both are positive; a low of 50 with a high of 0
		// passes.
		if (definition.gridRangeLowPrice > 0 && definition.gridRangeHighPrice > 0
			&& definition.gridRangeLowPrice >= definition.gridRangeHighPrice)
		{
			throw new InvalidOperationException("gridRangeLowPrice must be below gridRangeHighPrice.");
		}

		foreach (var indicator in definition.botDnaItems)
		{
			RequireRange(indicator.factor, 0, MAX_INDICATOR_FACTOR, "DNA indicator factor");
		}
		// The ids [3, 3] give one distinct value against a count of two, so a repeated indicator
		// is rejected.
		if (definition.botDnaItems.Select(item => item.indicatorId).Distinct().Count() != definition.botDnaItems.Count)
		{
			throw new InvalidOperationException("Imported bot lists the same DNA indicator more than once.");
		}

		// A null list counts as empty. The limit of 8 applies whatever the strategy mode.
		var weights = definition.rebalanceWeights ?? [];
		if (weights.Count > MAX_REBALANCE_WEIGHTS)
		{
			throw new InvalidOperationException(
				$"A rebalance bot supports at most {MAX_REBALANCE_WEIGHTS} weights.");
		}
		foreach (var weight in weights)
		{
			RequireLength(weight.symbol, MAX_SYMBOL_LENGTH, "rebalance weight symbol");
			// RequireLength treats null as length 0, so this check is what rejects a null or blank
			// symbol.
			if (string.IsNullOrWhiteSpace(weight.symbol))
			{
				throw new InvalidOperationException("A rebalance weight requires a symbol.");
			}
			RequireRange(weight.weightBps, 0, TradeBotWeight.TOTAL_BPS, "rebalance weightBps");
		}
		// The loop above guarantees non-null symbols. This uses the same Trim and ToUpperInvariant
		// as Import, so "btc" and " BTC " count as duplicates.
		if (weights.Select(weight => weight.symbol.Trim().ToUpperInvariant()).Distinct().Count() != weights.Count)
		{
			throw new InvalidOperationException("A rebalance bot cannot weight the same symbol twice.");
		}
	}

	/// <summary>
	/// Both bounds are inclusive.
	/// </summary>
	private static void RequireRange(long value, long min, long max, string field)
	{
		if (value < min || value > max)
		{
			throw new InvalidOperationException(
				$"Imported bot {field} must be between {min} and {max}.");
		}
	}

	/// <summary>
	/// A null value counts as length 0 and always passes.
	/// </summary>
	private static void RequireLength(string? value, int maxLength, string field)
	{
		if ((value?.Length ?? 0) > maxLength)
		{
			throw new InvalidOperationException(
				$"Imported bot {field} exceeds {maxLength} characters.");
		}
	}

	/// <summary>
	/// If "Alpha" and "Alpha (imported)" both exist, the result is "Alpha (imported 2)". At most 51
	/// lookups are made before giving up.
	/// </summary>
	private static string ResolveAvailableName(string requestedName, string connectionString)
	{
		// Check the database directly so an import never reuses the name of an existing bot.
		if (TradeBot.GetByName(requestedName, connectionString) is null)
		{
			return requestedName;
		}

		for (var suffix = 1; suffix <= 50; suffix++)
		{
			var candidate = suffix == 1
				? $"{requestedName} (imported)"
				: $"{requestedName} (imported {suffix})";
			if (TradeBot.GetByName(candidate, connectionString) is null)
			{
				return candidate;
			}
		}

		throw new InvalidOperationException(
			$"Could not import '{requestedName}': all 50 imported-name variants already exist.");
	}

	/// <summary>
	/// Zeroes both the live and the simulated totals, so the bot is saved without any counts the
	/// view model may have carried.
	/// </summary>
	private static void ResetCounters(TradeBot tradeBot)
	{
		tradeBot.TotalRounds = 0;
		tradeBot.TotalWins = 0;
		tradeBot.TotalTrades = 0;
		tradeBot.TotalWinningTrades = 0;
		tradeBot.TotalFundsGained = 0;
		tradeBot.TotalSimulatedRounds = 0;
		tradeBot.TotalSimulatedWins = 0;
		tradeBot.TotalSimulatedTrades = 0;
		tradeBot.TotalSimulatedWinningTrades = 0;
		tradeBot.TotalSimulatedFundsGained = 0;
	}
}
