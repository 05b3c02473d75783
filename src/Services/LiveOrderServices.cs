/*
 * Books live order fills into bots once. LiveFillCommit loads the bot and receipt in one main-DB
 * transaction and checks a reconciliation snapshot. It then applies the caller's delta, advances
 * the receipt's applied watermarks and stores effect drafts. LiveFillEffectService later replays
 * pending effects into the session DB, where a marker per effect key keeps history rows from being
 * inserted twice. LiveOrderIntentRepository keeps one active claim per bot, normalized symbol and
 * side family, and frees it when the receipt's reconciliation completes.
 */
using System.Text.Json;
using MelriVel.Data;
using Microsoft.Extensions.Logging;

namespace MelriVel.Services
{
    /// <summary>A live order as the venue left it: the stored receipt and what was booked from it.</summary>
    public sealed record LiveOrderExecutionResult(OrderReceipt Receipt, decimal ExecutedQty, decimal ExecutedQuote, bool Booked, string Failure)
    {
        /// <summary>
        /// Quote paid per unit executed. For example, 0.5 filled for 30 quote gives 60. It is zero
        /// when nothing executed, so there is no division by zero.
        /// </summary>
        public decimal AveragePrice => ExecutedQty > 0m ? ExecutedQuote / ExecutedQty : 0m;
    }

    public sealed class PredictionSellOutcome
    {
        public LiveOrderExecutionResult? Live { get; set; }
        public Exception? Exception { get; init; }
    }

    public sealed class LiveFillEffectPayload
    {
        public List<TradeBotHistory> HistoryRows { get; set; } = new();
    }

    /// <summary>A session-DB effect of a booked fill, written with the fill and applied afterwards.</summary>
    public sealed record LiveFillEffectDraft(string EffectType, string PayloadJson);

    public sealed class LiveFillCommitResult
    {
        public bool Applied { get; init; }
        public string Fault { get; init; } = string.Empty;
        public bool HasFault => Fault.Length > 0;
        public TradeBot? Bot { get; init; }
        public OrderReceipt? Receipt { get; init; }
        public decimal NewlyExecutedQty { get; init; }
        public decimal NewlyExecutedQuote { get; init; }
    }

    /// <summary>
    /// Books the part of a receipt's fill not yet applied to its bot: the bot ledger, the receipt's
    /// applied watermarks and the fill's effects are written in one main-DB transaction.
    /// </summary>
    public static class LiveFillCommit
    {
        /// <summary>
        /// applyDelta changes the loaded bot from the snapshot. effectBuilder, when given, returns
        /// drafts that are stored as LiveFillEffect rows for this booking. Failures are logged and
        /// reported in Fault instead of being thrown.
        /// </summary>
        public static LiveFillCommitResult Apply(
            string connectionString, long botId, long receiptId,
            Action<TradeBot, OrderReceipt, LiveOrderReconciliationSnapshot> applyDelta, object dbLock, ILogger logger,
            Func<TradeBot, OrderReceipt, LiveOrderReconciliationSnapshot, IReadOnlyList<LiveFillEffectDraft>>? effectBuilder = null)
        {
            // This stays NOT_FOUND only when the bot or receipt row is missing, because that early
            // return leaves result as it is.
            LiveFillCommitResult result = new() { Fault = "NOT_FOUND" };
            try
            {
                // Bookings given the same lock object run one at a time, so two of them cannot
                // read the same watermarks and book the same delta twice.
                lock (dbLock)
                    MelriVelage.RunInTransaction(connectionString, tx =>
                    {
                        var bot = tx.GetById<TradeBot>(botId, TradeBot.TableName);
                        var receipt = tx.GetById<OrderReceipt>(receiptId, OrderReceipt.TableName);
                        if (bot == null || receipt == null) return;
                        var snap = LiveOrderReconciliation.BuildSnapshot(receipt, logger);
                        var fault = LiveOrderReconciliation.ValidatePreApply(receipt, bot, snap);
                        // A pre-apply fault, or a snapshot with neither new quantity nor new
                        // quote, returns the loaded rows unsaved. Fault is empty in the no-delta
                        // case, so Applied false without HasFault means there was nothing to book.
                        if (fault != null || !snap.HasEconomicDelta)
                        {
                            result = new() { Fault = fault ?? string.Empty, Bot = bot, Receipt = receipt };
                            return;
                        }
                        applyDelta(bot, receipt, snap);
                        fault = LiveOrderReconciliation.ValidatePostApply(bot);
                        // If the delta leaves the bot invalid, this throws before any upsert. The
                        // catch below turns the message into Fault and returns no Bot or Receipt.
                        if (fault != null) throw new InvalidOperationException(fault);
                        // The cumulative totals, as formatted text, become the receipt's applied
                        // watermarks, so what is booked now is not booked again.
                        receipt.AppliedExecutedQty = LiveOrderReconciliation.Format(snap.CumulativeExecutedQty);
                        receipt.AppliedCumulativeQuoteQty = LiveOrderReconciliation.Format(snap.CumulativeQuote);
                        receipt.AppliedToBot = true;
                        // This flag decides whether the claim release two steps below frees the
                        // bot's slot for this symbol and side.
                        receipt.ReconciliationComplete = LiveOrderReconciliation.ShouldCompleteAfterApply(snap);
                        tx.Upsert(bot, TradeBot.TableName);
                        tx.Upsert(receipt, OrderReceipt.TableName);
                        LiveOrderIntentRepository.ReleaseClaimIfComplete(tx, receipt);
                        var drafts = effectBuilder?.Invoke(bot, receipt, snap) ?? Array.Empty<LiveFillEffectDraft>();
                        // Each key joins the receipt Id, the new applied-quantity text and the
                        // draft index. For receipt 12 with watermark text W and two drafts, the
                        // keys are 12:W:0 and 12:W:1, so each booking's effects get distinct keys.
                        // A failed insert throws and the whole booking ends in the catch.
                        for (int i = 0; i < drafts.Count; i++)
                            tx.TryInsert(new LiveFillEffect
                            {
                                EffectKey = $"{receipt.Id}:{receipt.AppliedExecutedQty}:{i}",
                                ReceiptId = receipt.Id,
                                BotId = bot.Id,
                                EffectType = drafts[i].EffectType,
                                PayloadJson = drafts[i].PayloadJson,
                                CreatedUtcTicks = DateTime.UtcNow.Ticks,
                                UpdatedUtcTicks = DateTime.UtcNow.Ticks
                            }, LiveFillEffect.TableName, out _, throwOnError: true);
                        result = new()
                        {
                            Applied = true, Bot = bot, Receipt = receipt,
                            NewlyExecutedQty = snap.NewlyExecutedQty, NewlyExecutedQuote = snap.NewlyExecutedQuote
                        };
                    });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Live fill for receipt {ReceiptId} was not booked: {Message}", receiptId, ex.Message);
                // Every failure ends here, including a post-apply fault or a failed effect insert.
                // The result then carries only the message.
                result = new() { Fault = ex.Message };
            }
            return result;
        }
    }

    public static class LiveFillEconomics
    {
        /// <summary>Adds a sell's realized profit to the bot and counts the trade (and its win) once per receipt.</summary>
        public static void BookSellRealization(TradeBot bot, OrderReceipt receipt, LiveOrderReconciliationSnapshot snap, decimal realized)
        {
            // A trade is counted on the first booking for the receipt, seen as no realized profit
            // yet and no win counted. For example, a first fill realizing -4 counts the trade but
            // no win. A second fill of +6 brings the running total to 2, so the win is counted
            // then, and only once.
            if (receipt.AppliedRealizedPnl == 0m && !receipt.CountedAsWin) bot.TotalTrades += 1;
            receipt.AppliedRealizedPnl += realized;
            bot.TotalFundsGained += realized;
            // CountedAsWin stops the win from being counted again while later fills move the
            // running total.
            if (!receipt.CountedAsWin && receipt.AppliedRealizedPnl > 0m)
            {
                bot.TotalWinningTrades += 1;
                receipt.CountedAsWin = true;
            }
        }
    }

    /// <summary>Applies pending live-fill effects (history rows) to the session DB exactly once.</summary>
    public sealed class LiveFillEffectService(string connectionString, string sessionConnectionString, ILogger logger, object dbLock)
    {
        public static LiveFillEffectDraft Create(string effectType, LiveFillEffectPayload payload) =>
            new(effectType, JsonSerializer.Serialize(payload));

        /// <summary>
        /// A null receipt id drains every pending effect; a value limits the drain to that
        /// receipt's effects.
        /// </summary>
        public void DrainPending(long? receiptId)
        {
            foreach (var effect in LiveFillEffect.GetPending(connectionString).Where(e => !receiptId.HasValue || e.ReceiptId == receiptId.Value))
            {
                try
                {
                    // Using the lock object that LiveFillCommit uses keeps draining from
                    // interleaving with bookings.
                    lock (dbLock)
                    {
                        LiveFillEffectApplication.Init(sessionConnectionString);
                        MelriVelage.RunInTransaction(sessionConnectionString, tx =>
                        {
                            // An existing marker means the rows are already in the session DB, for
                            // example after a drain whose main-DB state save failed. The effect is
                            // then marked completed without inserting again.
                            if (tx.Query<LiveFillEffectApplication>(LiveFillEffectApplication.TableName, "WHERE EffectKey = @Key",
                                    new Dictionary<string, object> { { "Key", effect.EffectKey } }).Count > 0) return;
                            foreach (var row in JsonSerializer.Deserialize<LiveFillEffectPayload>(effect.PayloadJson)?.HistoryRows ?? new())
                            {
                                // Ids carried in the payload are cleared before each history row
                                // is inserted.
                                row.Id = 0;
                                tx.TryInsert(row, TradeBotHistory.TableName, out _, throwOnError: true);
                            }
                            // The marker is written in the same session-DB transaction as the
                            // rows, so the key check above finds it on any later drain.
                            tx.TryInsert(new LiveFillEffectApplication { EffectKey = effect.EffectKey, AppliedUtcTicks = DateTime.UtcNow.Ticks },
                                LiveFillEffectApplication.TableName, out _, throwOnError: true);
                        });
                        effect.State = LiveFillEffect.STATE_COMPLETED;
                    }
                }
                catch (Exception ex)
                {
                    // A failed effect stays pending with its last error, so the next drain retries
                    // it.
                    effect.State = LiveFillEffect.STATE_PENDING;
                    effect.LastError = ex.Message;
                    logger.LogWarning("Live-fill effect {Key} not applied: {Message}", effect.EffectKey, ex.Message);
                }
                // The attempt count and update time are saved to the main DB after every try,
                // outside the lock, whether the try succeeded or not.
                effect.AttemptCount += 1;
                effect.UpdatedUtcTicks = DateTime.UtcNow.Ticks;
                MelriVelage.EnitySave(effect, LiveFillEffect.TableName, connectionString, MelriVelage.GetDefaultPolicy());
            }
        }
    }

    /// <summary>Receipts of live orders and the claims that keep one open order per bot, symbol and side.</summary>
    public static class LiveOrderIntentRepository
    {
        /// <summary>
        /// Keeps only letters and digits and uppercases them, so btc-usdt and BTC/USDT both become
        /// BTCUSDT. Null gives an empty string.
        /// </summary>
        public static string NormalizeSymbol(string? symbol) =>
            new string((symbol ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        public static string NormalizeFamily(string? family)
        {
            var f = (family ?? string.Empty).Trim().ToLowerInvariant();
            // Only the buy and sell family values survive trimming and lowercasing. Anything else,
            // null included, becomes empty.
            return f == LiveOrderIntents.BuyFamily || f == LiveOrderIntents.SellFamily ? f : string.Empty;
        }

        /// <summary>Stores a new intent's receipt (assigning its Id) and its claim; false when the bot
        /// already has an open order of that side on the symbol.</summary>
        public static bool ReserveIntent(string connectionString, OrderReceipt receipt)
        {
            // This stays false when an active claim already exists, because that path returns
            // before any insert.
            var ok = false;
            MelriVelage.RunInTransaction(connectionString, tx =>
            {
                var symbol = NormalizeSymbol(receipt.Symbol);
                var family = NormalizeFamily(LiveOrderIntents.FamilyOf(receipt.IntentKind));
                // The claim check and both inserts run in one transaction. The claim key is the
                // bot, the normalized symbol and the normalized family.
                if (tx.Query<LiveOrderIntentClaim>(LiveOrderIntentClaim.TableName,
                        "WHERE BotId = @BotId AND NormalizedSymbol = @Symbol AND Family = @Family AND Active = 1",
                        new Dictionary<string, object> { { "BotId", receipt.BotId }, { "Symbol", symbol }, { "Family", family } }).Count > 0)
                    return;
                // The receipt takes its Id from this insert before the claim is written, because
                // the claim refers to it by ReceiptId.
                receipt.Id = tx.TryInsert(receipt, OrderReceipt.TableName, out _, throwOnError: true);
                tx.TryInsert(new LiveOrderIntentClaim
                {
                    IntentId = receipt.IntentId, ReceiptId = receipt.Id, BotId = receipt.BotId, NormalizedSymbol = symbol,
                    Family = family, Active = true, CreatedUtcTicks = DateTime.UtcNow.Ticks
                }, LiveOrderIntentClaim.TableName, out _, throwOnError: true);
                ok = true;
            });
            return ok;
        }

        /// <summary>Saves the receipt; a complete one releases its claim.</summary>
        public static void SaveReceiptAndUpdateClaim(string connectionString, OrderReceipt receipt)
        {
            MelriVelage.RunInTransaction(connectionString, tx =>
            {
                tx.Upsert(receipt, OrderReceipt.TableName);
                ReleaseClaimIfComplete(tx, receipt);
            });
        }

        /// <summary>A complete receipt releases its claim (Active cleared), so the slot takes the next order.</summary>
        public static void ReleaseClaimIfComplete(MelriVelage.MelriVelageTransaction tx, OrderReceipt receipt)
        {
            // An incomplete receipt keeps its claim, so the bot cannot reserve another order of
            // that side on the symbol.
            if (!receipt.ReconciliationComplete) return;
            foreach (var claim in tx.Query<LiveOrderIntentClaim>(LiveOrderIntentClaim.TableName, "WHERE ReceiptId = @Id AND Active = 1",
                         new Dictionary<string, object> { { "Id", receipt.Id } }))
            {
                claim.Active = false;
                claim.ReleasedUtcTicks = DateTime.UtcNow.Ticks;
                tx.Upsert(claim, LiveOrderIntentClaim.TableName);
            }
        }
    }
}
