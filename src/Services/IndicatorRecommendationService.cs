/*
 * Ranks indicator types that a bot does not yet use. For each one it re-runs the analyzer over the
 * session's archived candle window and scores how often that indicator's predicted direction
 * matched the next candle's price move. GetRecommendationsAsync runs a chain of guards, and each
 * failing guard returns an empty result carrying its own message. It then reloads the session
 * records, the bot and the candle window, and calls EvaluateCandidateAsync for every unused type
 * in name order. BuildRecommendationResult then keeps at most three positive scores. Any exception
 * inside that method is logged and turned into an empty result, so callers get a view model
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelriVel.Controllers;
using MelriVel.Data;
using MelriVel.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelriVel.Services
{
    public sealed class IndicatorRecommendationService
    {
        /// <summary>
        /// Upper bound on how many ranked candidates BuildRecommendationResult returns.
        /// </summary>
        internal const int MAX_RECOMMENDED_INDICATORS = 3;

        private readonly Analyzer _analyzer;
        private readonly string _dbConnection;
        private readonly string _dbSessionConnection;
        private readonly ILogger _logger;

        /// <summary>
        /// Null connection strings become empty, so the later IsNullOrWhiteSpace checks report them
        /// as unavailable rather than failing. A missing logger becomes a no-op logger. The
        /// analyzer is not checked here; GetRecommendationsAsync checks it later.
        /// </summary>
        public IndicatorRecommendationService(
            Analyzer analyzer,
            string dbConnection,
            string dbSessionConnection,
            ILogger? logger = null)
        {
            _analyzer = analyzer;
            _dbConnection = dbConnection ?? string.Empty;
            _dbSessionConnection = dbSessionConnection ?? string.Empty;
            _logger = logger ?? NullLogger.Instance;
        }

        /// <summary>
        /// The guards run in a fixed order and the first one that fails decides the message. For
        /// example, a session with no stored records reports a reload failure even when botId is
        /// also zero. durationCandles is the candle count used to cut the scenario history down to
        /// the session window.
        /// </summary>
        public async Task<IndicatorRecommendationResultViewModel> GetRecommendationsAsync(
            string sessionId,
            long botId,
            int durationCandles)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    return CreateEmptyResult(
                        "Recommended Next Step is unavailable because this session window could not be resolved.");
                }

                if (string.IsNullOrWhiteSpace(_dbSessionConnection))
                {
                    return CreateEmptyResult(
                        "Recommended Next Step is temporarily unavailable while session data finishes loading.");
                }

                var sessionRecords = SimulatedTradesLog.GetAllForSession(sessionId, _dbSessionConnection);
                if (sessionRecords.Count == 0)
                {
                    return CreateEmptyResult(
                        "Recommended Next Step is unavailable because MelriVel could not reload the archived session window.");
                }

                if (botId <= 0)
                {
                    return CreateEmptyResult(
                        "Recommended Next Step is empty for botless sessions. Open a bot draft first if you want MelriVel to queue indicator ideas for re-simulation.");
                }

                // Only Buy and Sell log actions count as executed trades; records with any other
                // action value do not pass this check.
                if (!sessionRecords.Any(record => record.Action == (long)SimulatedTradesLog.eAction.Buy || record.Action == (long)SimulatedTradesLog.eAction.Sell))
                {
                    return CreateEmptyResult(
                        "Recommended Next Step is empty because this session recorded zero executed trades in the tested window.");
                }

                if (_analyzer == null || string.IsNullOrWhiteSpace(_dbConnection))
                {
                    return CreateEmptyResult(
                        "Recommended Next Step is temporarily unavailable. The simulation summary remains active.");
                }

                if (durationCandles <= 0)
                {
                    return CreateEmptyResult(
                        "Recommended Next Step is unavailable because the historical candle window was not supplied.");
                }

                var sourceBot = TradeBot.GetById(botId, _dbConnection);
                if (sourceBot == null)
                {
                    return CreateEmptyResult(
                        "Recommended Next Step is unavailable because the linked bot could not be reloaded.");
                }

                // The first record with a non-blank symbol supplies the symbol for the whole pass.
                var symbol = sessionRecords
                    .Select(record => record.Symbol)
                    .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

                if (string.IsNullOrWhiteSpace(symbol))
                {
                    return CreateEmptyResult(
                        "Recommended Next Step is unavailable because the session symbol could not be resolved.");
                }

                var storedIndicators = TradeBotIndicator.GetAllForBot(botId, _dbConnection);
                // Ids of indicators already on the bot. They are cast to int so they can be
                // compared with catalog type ids.
                var selectedIds = storedIndicators.Select(indicator => (int)indicator.IndicatorId).ToHashSet();
                // Catalog types minus those already on the bot, sorted case-insensitively by name.
                // This sort fixes the order in which candidates are simulated.
                var candidateTypes = TradeBotIndicatorType.GetTypes()
                    .Where(type => !selectedIds.Contains(type.IndicatorId))
                    .OrderBy(type => type.IndicatorName, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (candidateTypes.Count == 0)
                {
                    return CreateEmptyResult(
                        "Recommended Next Step is empty because this bot already includes every eligible indicator in MelriVel's current catalog.");
                }

                var scenario = await _analyzer.GetScenario(SimulationController.SymbolToScenario(symbol));
                var sessionWindow = SimulationController.SelectScenarioHistory(scenario, symbol, durationCandles);

                // CalculateHistoricalFit needs at least two candles and more candles than signals,
                // so windows under three candles are rejected before any simulation runs.
                if (sessionWindow.Count < 3)
                {
                    return CreateEmptyResult(
                        "Recommended Next Step is unavailable because the archived candle window is too small to score unused indicators.");
                }

                var candidateFits = new List<CandidateHistoricalFitResult>();

                // Candidates are simulated one at a time, each awaited in turn, and each gets its
                // own signal list and candle list.
                foreach (var candidateType in candidateTypes)
                {
                    var fit = await EvaluateCandidateAsync(sourceBot, candidateType, symbol, sessionWindow);
                    candidateFits.Add(fit);
                }

                // selectedIds is passed again as the exclusion set, so BuildRecommendationResult
                // filters the bot's own indicators even when called directly.
                return BuildRecommendationResult(candidateFits, selectedIds, symbol, durationCandles);
            }
            catch (Exception ex)
            {
                // The exception is logged with the session id and not rethrown.
                _logger.LogWarning(
                    ex,
                    "Indicator recommendation pass failed for session {SessionId}.",
                    sessionId);

                return CreateEmptyResult(
                    "Recommended Next Step is temporarily unavailable. Re-run the simulation if you want to refresh candidate analysis.");
            }
        }

        /// <summary>
        /// Runs the analyzer with the candidate as the bot's only indicator, using weight "1000",
        /// and one watched symbol with factor "1.00". The bot is the reset copy from
        /// CreateCandidateBotSeed. Candles pass through SymbolHistory.Duplicate into a new list.
        /// The run's per-step signals are collected in signalCapture and then scored against the
        /// sessionWindow the caller passed in.
        /// </summary>
        private async Task<CandidateHistoricalFitResult> EvaluateCandidateAsync(
            TradeBot sourceBot,
            TradeBotIndicatorType candidateType,
            string symbol,
            IReadOnlyList<SymbolHistory> sessionWindow)
        {
            var signalCapture = new List<StepSignalViewModel>();
            var botSeed = CreateCandidateBotSeed(sourceBot);
            var watchedSymbols = new List<WatchedSymbol>
            {
                new()
                {
                    Id = 1,
                    Symbol = symbol,
                    Factor = "1.00"
                }
            };
            var tradeBotIndicators = new List<TradeBotIndicator>
            {
                new()
                {
                    // BotId matches the seed's id, which CreateCandidateBotSeed forces to be
                    // positive.
                    BotId = botSeed.Id,
                    IndicatorId = candidateType.IndicatorId,
                    IndicatorFactor = "1000"
                }
            };
            // A blank initial symbol falls back to "USDT", the same fallback the seed uses for
            // CurrentSymbol.
            var startSymbol = string.IsNullOrWhiteSpace(sourceBot.InitialSymbol) ? "USDT" : sourceBot.InitialSymbol;

            await _analyzer.RunAnalysis(
                botSeed,
                tradeBotIndicators,
                watchedSymbols,
                sessionWindow.Select(SymbolHistory.Duplicate).ToList(),
                startSymbol,
                new BotTickerPredictionServiceMemoryOnly(null),
                new TradeBotServiceMemoryOnly(),
                new TradeBotHistoryServiceMemoryOnly(null),
                signalCapture,
                null);

            return CalculateHistoricalFit(candidateType, signalCapture, sessionWindow);
        }

        /// <summary>
        /// Score = alignment × (0.6 + 0.4 × confidence) × coverage. Example: 4 comparable steps, 2
        /// active with magnitudes 0.02 and 0.01, and only the 0.02 step aligned. Alignment is
        /// 0.02/0.03 = 0.6667, confidence is the average of 1 and 0.5 = 0.75, and coverage is 2/4 =
        /// 0.5. Score = 0.6667 × 0.9 × 0.5 = 0.3000.
        /// </summary>
        internal static CandidateHistoricalFitResult CalculateHistoricalFit(
            TradeBotIndicatorType indicatorType,
            IReadOnlyList<StepSignalViewModel> signalCapture,
            IReadOnlyList<SymbolHistory> sessionWindow)
        {
            // Fewer than two signals or candles yields an all-zero result that carries only the
            // indicator type.
            if (signalCapture == null || sessionWindow == null || signalCapture.Count < 2 || sessionWindow.Count < 2)
            {
                return new CandidateHistoricalFitResult
                {
                    IndicatorType = indicatorType
                };
            }

            // Signals are aligned to the tail of the window: with 10 candles and 7 signals, signal
            // 0 pairs with candle 3 and is scored on the move from candle 3 to candle 4. A capture
            // as long as or longer than the window cannot be aligned, so it scores zero.
            var comparableStartIndex = sessionWindow.Count - signalCapture.Count;
            if (comparableStartIndex < 1)
            {
                return new CandidateHistoricalFitResult
                {
                    IndicatorType = indicatorType
                };
            }

            // Comparable means a step that has a following candle. Active means a comparable step
            // with a non-neutral signal, a positive magnitude and a positive price. Aligned means
            // an active step whose direction matched the move.
            var comparableSignals = 0;
            var activeSignals = 0;
            var alignedSignals = 0;
            decimal totalPredictedMagnitude = 0;
            decimal alignedMagnitude = 0;
            var predictedMagnitudes = new List<decimal>();

            // The last signal is never scored, because it pairs with the window's final candle and
            // there is no later candle to measure a return against.
            for (var index = 0; index < signalCapture.Count - 1; index++)
            {
                var priceIndex = comparableStartIndex + index;
                if (priceIndex <= 0 || priceIndex >= sessionWindow.Count)
                {
                    break;
                }

                comparableSignals++;

                var signal = ResolveSignal(signalCapture[index]);
                var predictedMagnitude = ResolvePredictedMagnitude(signalCapture[index]);
                // Neutral or zero-magnitude steps still count as comparable but not active, so
                // they lower the coverage score.
                if (signal == (long)BotTickerPredictionSignal.Neutral || predictedMagnitude <= 0)
                {
                    continue;
                }

                // A zero or negative signal-candle price would make the return division invalid, so
                // such steps are skipped without counting as active.
                var currentPrice = sessionWindow[priceIndex].lastPrice;
                if (currentPrice <= 0)
                {
                    continue;
                }

                activeSignals++;
                totalPredictedMagnitude += predictedMagnitude;
                predictedMagnitudes.Add(predictedMagnitude);

                // For example, a price going from 100 to 102 gives 0.02, and a Buy signal on that
                // step is aligned.
                var actualReturn = (sessionWindow[priceIndex + 1].lastPrice - currentPrice) / currentPrice;

                // A zero return aligns with neither direction. Any non-neutral signal value other
                // than Buy or Sell counts as active but can never align.
                var isAligned =
                    (signal == (long)BotTickerPredictionSignal.Buy && actualReturn > 0) ||
                    (signal == (long)BotTickerPredictionSignal.Sell && actualReturn < 0);

                if (isAligned)
                {
                    alignedSignals++;
                    alignedMagnitude += predictedMagnitude;
                }
            }

            // When nothing was active, the counts are returned with every score left at zero, so
            // BuildRecommendationResult drops this candidate.
            if (comparableSignals == 0 || activeSignals == 0 || totalPredictedMagnitude <= 0 || predictedMagnitudes.Count == 0)
            {
                return new CandidateHistoricalFitResult
                {
                    IndicatorType = indicatorType,
                    ComparableSignalCount = comparableSignals,
                    ActiveSignalCount = activeSignals,
                    AlignedSignalCount = alignedSignals
                };
            }

            var maxMagnitude = predictedMagnitudes.Max();
            // Each magnitude is divided by the largest and the ratios are averaged. For example,
            // magnitudes 0.02 and 0.01 give ratios 1 and 0.5, so confidence is 0.75.
            var normalizedConfidence = maxMagnitude <= 0
                ? 0
                : predictedMagnitudes.Average(magnitude => Math.Min(magnitude / maxMagnitude, 1m));

            // Magnitude-weighted share of the active steps that were aligned, so confident correct
            // calls count for more than weak ones.
            var alignmentScore = alignedMagnitude <= 0
                ? 0
                : alignedMagnitude / totalPredictedMagnitude;

            // Share of comparable steps that were active, so an indicator that rarely commits is
            // scored down.
            var coverageScore = comparableSignals <= 0
                ? 0
                : decimal.Divide(activeSignals, comparableSignals);

            // Confidence only scales alignment between 60% and 100%, so low conviction lowers a
            // score but never zeroes it. The result is rounded to four decimals, and any score
            // that rounds to 0 is excluded later.
            var historicalFitScore = Math.Round(
                alignmentScore * (0.6m + 0.4m * normalizedConfidence) * coverageScore,
                4);

            return new CandidateHistoricalFitResult
            {
                IndicatorType = indicatorType,
                HistoricalFitScore = historicalFitScore,
                AlignmentScore = Math.Round(alignmentScore, 4),
                NormalizedConfidence = Math.Round(normalizedConfidence, 4),
                CoverageScore = Math.Round(coverageScore, 4),
                ComparableSignalCount = comparableSignals,
                ActiveSignalCount = activeSignals,
                AlignedSignalCount = alignedSignals
            };
        }

        /// <summary>
        /// Keeps candidates that have a type, are not excluded and have a positive score. It sorts
        /// them by score, then alignment, confidence and active count (all descending), then by
        /// name ignoring case, and takes the first MAX_RECOMMENDED_INDICATORS. If none remain, it
        /// returns the empty "no positive fit" message.
        /// </summary>
        internal static IndicatorRecommendationResultViewModel BuildRecommendationResult(
            IEnumerable<CandidateHistoricalFitResult> candidateFits,
            IEnumerable<int> excludedIndicatorIds,
            string symbol,
            int durationCandles)
        {
            var excludedIds = excludedIndicatorIds != null
                ? excludedIndicatorIds.ToHashSet()
                : new HashSet<int>();

            var recommendedIndicators = (candidateFits ?? Enumerable.Empty<CandidateHistoricalFitResult>())
                .Where(candidate =>
                    candidate.IndicatorType != null &&
                    !excludedIds.Contains(candidate.IndicatorType.IndicatorId) &&
                    candidate.HistoricalFitScore > 0)
                .OrderByDescending(candidate => candidate.HistoricalFitScore)
                .ThenByDescending(candidate => candidate.AlignmentScore)
                .ThenByDescending(candidate => candidate.NormalizedConfidence)
                .ThenByDescending(candidate => candidate.ActiveSignalCount)
                .ThenBy(candidate => candidate.IndicatorType.IndicatorName, StringComparer.OrdinalIgnoreCase)
                .Take(MAX_RECOMMENDED_INDICATORS)
                .Select(candidate => new RecommendedIndicatorViewModel
                {
                    IndicatorId = candidate.IndicatorType.IndicatorId,
                    IndicatorName = candidate.IndicatorType.IndicatorName,
                    HistoricalFitScore = candidate.HistoricalFitScore,
                    Rationale = BuildRationale(candidate, symbol, durationCandles),
                    Family = GetIndicatorFamily(candidate.IndicatorType)
                })
                .ToList();

            if (recommendedIndicators.Count == 0)
            {
                return CreateEmptyResult(
                    BuildNoPositiveScoreMessage(symbol, durationCandles));
            }

            return new IndicatorRecommendationResultViewModel
            {
                RecommendedIndicators = recommendedIndicators,
                RecommendationMessage = BuildPositiveRecommendationMessage(symbol, durationCandles)
            };
        }

        /// <summary>
        /// The candidate run configures a single indicator, so the first per-indicator entry is
        /// read when present; otherwise the step's combined signal is used.
        /// </summary>
        private static long ResolveSignal(StepSignalViewModel signal)
        {
            if (signal.indicators != null && signal.indicators.Count > 0)
            {
                return signal.indicators[0].signal;
            }

            return signal.combinedSignal;
        }

        /// <summary>
        /// Only the size of the predicted change is returned, because direction comes from
        /// ResolveSignal. A NaN or infinite change becomes 0, which makes that step inactive.
        /// </summary>
        private static decimal ResolvePredictedMagnitude(StepSignalViewModel signal)
        {
            var rawChange = signal.indicators != null && signal.indicators.Count > 0
                ? signal.indicators[0].change
                : signal.combinedChange;

            if (float.IsNaN(rawChange) || float.IsInfinity(rawChange))
            {
                return 0;
            }

            return Math.Abs((decimal)rawChange);
        }

        /// <summary>
        /// The copy starts out of position: state Sell, zero quantity, holding the initial symbol
        /// (or "USDT"), with staking and simulated counters cleared. A non-positive Id becomes 1,
        /// and a non-positive InitialQty becomes 1000.
        /// </summary>
        private static TradeBot CreateCandidateBotSeed(TradeBot sourceBot)
        {
            var botCopy = TradeBot.Duplicate(sourceBot);
            botCopy.Id = sourceBot.Id > 0 ? sourceBot.Id : 1;
            botCopy.CurrentState = (long)SimulatedTradesLog.eAction.Sell;
            botCopy.CurrentQty = 0;
            botCopy.CurrentSymbol = string.IsNullOrWhiteSpace(botCopy.InitialSymbol) ? "USDT" : botCopy.InitialSymbol;
            botCopy.WatchingSymbols = string.Empty;
            botCopy.StakedSymbol = string.Empty;
            botCopy.StakedQty = 0;
            botCopy.StakedCost = 0;
            botCopy.StakedPrice = 0;
            botCopy.TotalSimulatedRounds = 0;
            botCopy.TotalSimulatedWins = 0;
            botCopy.TotalSimulatedTrades = 0;
            botCopy.TotalSimulatedWinningTrades = 0;
            botCopy.TotalSimulatedFundsGained = 0;

            if (botCopy.InitialQty <= 0)
            {
                botCopy.InitialQty = 1000;
            }

            return botCopy;
        }

        private static IndicatorRecommendationResultViewModel CreateEmptyResult(string message)
        {
            return new IndicatorRecommendationResultViewModel
            {
                RecommendedIndicators = new List<RecommendedIndicatorViewModel>(),
                RecommendationMessage = message
            };
        }

        private static string BuildPositiveRecommendationMessage(string symbol, int durationCandles)
        {
            return $"These unused indicators showed the strongest positive historical fit inside the same {BuildWindowLabel(symbol, durationCandles)}. Add them to the bot draft and re-simulate before making any live decision.";
        }

        private static string BuildNoPositiveScoreMessage(string symbol, int durationCandles)
        {
            return $"Recommended Next Step is empty because no unused indicator achieved a positive historical fit inside the same {BuildWindowLabel(symbol, durationCandles)}.";
        }

        /// <summary>
        /// The label depends on which inputs are present. For example, 200 and "ABC" give
        /// "200-candle ABC window", 200 with a blank symbol gives "200-candle window", and neither
        /// gives "session window".
        /// </summary>
        private static string BuildWindowLabel(string symbol, int durationCandles)
        {
            if (durationCandles > 0 && !string.IsNullOrWhiteSpace(symbol))
            {
                return $"{durationCandles}-candle {symbol} window";
            }

            if (durationCandles > 0)
            {
                return $"{durationCandles}-candle window";
            }

            if (!string.IsNullOrWhiteSpace(symbol))
            {
                return $"{symbol} session window";
            }

            return "session window";
        }

        /// <summary>
        /// An alignment of 0.70 or more is described as strong, 0.55 or more as moderate, and
        /// anything lower as narrow. Conviction is printed with three decimals.
        /// </summary>
        private static string BuildRationale(CandidateHistoricalFitResult candidate, string symbol, int durationCandles)
        {
            var alignmentLabel = candidate.AlignmentScore >= 0.70m
                ? "kept strong directional alignment"
                : candidate.AlignmentScore >= 0.55m
                    ? "kept moderate directional alignment"
                    : "only cleared a narrow positive fit";

            return $"{candidate.IndicatorType.IndicatorName} {alignmentLabel} on {candidate.AlignedSignalCount} of {candidate.ActiveSignalCount} active checks inside this {BuildWindowLabel(symbol, durationCandles)}, with normalized conviction {candidate.NormalizedConfidence:0.000}. Treat it as a re-simulation hypothesis only.";
        }

        /// <summary>
        /// Maps catalog indicator ids to family labels. Any id not listed here falls into "Trend".
        /// </summary>
        private static string GetIndicatorFamily(TradeBotIndicatorType indicatorType)
        {
            return indicatorType.IndicatorId switch
            {
                16 or 17 or 18 or 19 or 20 or 21 or 29 or 30 or 31 or 32 or 33 or 34 or 35 or 36 or 37 or 38 or 39 =>
                    "Machine Learning",
                2 or 4 or 8 or 10 or 12 or 14 or 23 or 27 or 28 =>
                    "Volume",
                7 or 26 =>
                    "Momentum",
                25 =>
                    "Volatility",
                22 =>
                    "Forecast",
                _ =>
                    "Trend"
            };
        }

        /// <summary>
        /// Scores for one candidate. Results from early exits keep every score and count at zero,
        /// and IndicatorType defaults to an empty type with id 0 rather than null.
        /// </summary>
        internal sealed class CandidateHistoricalFitResult
        {
            public TradeBotIndicatorType IndicatorType { get; init; } = new(0, 0, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, 0, string.Empty);
            public decimal HistoricalFitScore { get; init; }
            public decimal AlignmentScore { get; init; }
            public decimal NormalizedConfidence { get; init; }
            public decimal CoverageScore { get; init; }
            public int ComparableSignalCount { get; init; }
            public int ActiveSignalCount { get; init; }
            public int AlignedSignalCount { get; init; }
        }
    }
}
