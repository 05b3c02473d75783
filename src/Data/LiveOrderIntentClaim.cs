/*
 * Keeps a claim that ties an order intent to a receipt and reserves one bot/symbol/order-family
 * slot. Three unique indexes back it: one claim per IntentId, one per ReceiptId, and at most one
 * active claim per slot. Init creates the table and indexes, then audits incomplete receipts
 * inside a single transaction. For each slot the audit backfills a missing claim, reactivates a
 * released one, or stamps a fixed failure reason on every receipt involved in a clash. The read
 * helpers query the same table outside any transaction and return null or an empty list when
 * nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriVel.Services;

namespace MelriVel.Data
{
    public class LiveOrderIntentClaim
    {
        private const string TABLE_NAME = "LiveOrderIntentClaim";
        /// <summary>
        /// Exposed internally so the transaction-based queries in the audit can name the table
        /// without the private constant.
        /// </summary>
        internal static string TableName => TABLE_NAME;

        public long Id { get; set; }
        public string IntentId { get; set; } = string.Empty;
        public long ReceiptId { get; set; }
        public long BotId { get; set; }
        public string NormalizedSymbol { get; set; } = string.Empty;
        public string Family { get; set; } = string.Empty;
        /// <summary>
        /// Only rows with Active = 1 count against the slot index, so released claims stay in the
        /// table without blocking the slot.
        /// </summary>
        public bool Active { get; set; }
        public long CreatedUtcTicks { get; set; }
        /// <summary>
        /// The audit sets this to 0 when it reactivates a claim, so 0 goes with an active claim.
        /// </summary>
        public long ReleasedUtcTicks { get; set; }

        public static void Init(string connectionString)
        {
            MelriVelage.EnityStoreCallBackResult(
                TABLE_NAME,
                connectionString,
                MelriVelage.GetDefaultPolicy(),
                (SqliteCollection<LiveOrderIntentClaim> col) =>
                {
                    col.Init();
                    col.EnsureIndex(
                        "CREATE UNIQUE INDEX IF NOT EXISTS idx_LiveOrderIntentClaim_IntentId ON LiveOrderIntentClaim(IntentId)");
                    col.EnsureIndex(
                        "CREATE UNIQUE INDEX IF NOT EXISTS idx_LiveOrderIntentClaim_ReceiptId ON LiveOrderIntentClaim(ReceiptId)");
                    // A partial index, so any number of released rows may share a slot but a
                    // second active row for the same BotId, NormalizedSymbol and Family is
                    // rejected.
                    col.EnsureIndex(
                        "CREATE UNIQUE INDEX IF NOT EXISTS idx_LiveOrderIntentClaim_ActiveFamily ON LiveOrderIntentClaim(BotId, NormalizedSymbol, Family) WHERE Active = 1");
                    return new LiveOrderIntentClaim();
                });

            // Runs after the indexes exist, so the backfill insert below is checked against all
            // three unique constraints.
            AuditLegacyReceipts(connectionString);
        }

        private static void AuditLegacyReceipts(string connectionString)
        {
            // Both counters are written inside the transaction callback and read only after it
            // returns, for the summary line.
            int backfilled = 0;
            int conflicts = 0;

            MelriVelage.RunInTransaction(connectionString, tx =>
            {
                // Candidates are incomplete receipts with a non-empty IntentId, ordered by Id;
                // rows with BotId <= 0, or an empty normalized symbol or family, are dropped
                // before grouping.
                var candidates = tx.Query<OrderReceipt>(
                        OrderReceipt.TableName,
                        "WHERE ReconciliationComplete = 0 AND IntentId != '' ORDER BY Id")
                    .Select(receipt => new
                    {
                        Receipt = receipt,
                        Symbol = LiveOrderIntentRepository.NormalizeSymbol(receipt.Symbol),
                        Family = ResolveLegacyFamily(receipt)
                    })
                    .Where(item => item.Receipt.BotId > 0
                                   && item.Symbol.Length > 0
                                   && item.Family.Length > 0)
                    .ToList();

                // Each group is one slot, for example bot 3, symbol X, family F.
                foreach (var group in candidates.GroupBy(item => new { item.Receipt.BotId, item.Symbol, item.Family }))
                {
                    var receipts = group.Select(item => item.Receipt).OrderBy(receipt => receipt.Id).ToList();
                    // Two or more incomplete receipts in one slot, say Ids 5 and 9, both get
                    // marked and neither gets a claim, adding up to 2 to conflicts.
                    if (receipts.Count > 1)
                    {
                        foreach (var receipt in receipts)
                            if (MarkLegacyConflict(tx, receipt)) conflicts++;
                        continue;
                    }

                    var legacy = receipts[0];
                    // The receipt already has a claim, so no new row is made for it.
                    var existingByReceipt = tx.Query<LiveOrderIntentClaim>(
                            TableName,
                            "WHERE ReceiptId = @ReceiptId LIMIT 1",
                            new Dictionary<string, object> { { "ReceiptId", legacy.Id } })
                        .FirstOrDefault();
                    if (existingByReceipt != null)
                    {
                        // An active claim is left as it is; a released one is revived only if its
                        // slot is free.
                        if (!existingByReceipt.Active)
                        {
                            // Looks up the slot stored on the claim, not the slot recomputed from
                            // the receipt.
                            var activeInSlot = FindActiveInSlot(tx, existingByReceipt.BotId, existingByReceipt.NormalizedSymbol, existingByReceipt.Family);
                            if (activeInSlot != null)
                            {
                                // The slot is held by another active claim, so this receipt and,
                                // if it can be found, the holder's receipt are both marked.
                                if (MarkLegacyConflict(tx, legacy)) conflicts++;
                                var slotReceipt = tx.GetById<OrderReceipt>(activeInSlot.ReceiptId, OrderReceipt.TableName);
                                if (slotReceipt != null && MarkLegacyConflict(tx, slotReceipt)) conflicts++;
                                continue;
                            }

                            // Reactivation happens in place on the existing row, which keeps its
                            // IntentId and CreatedUtcTicks.
                            existingByReceipt.Active = true;
                            existingByReceipt.ReleasedUtcTicks = 0;
                            tx.Upsert(existingByReceipt, TableName);
                        }

                        continue;
                    }

                    // The IntentId is trimmed here and in the new claim, so stray spaces on a
                    // receipt don't make a second claim for the same intent.
                    var existingByIntent = tx.Query<LiveOrderIntentClaim>(
                            TableName,
                            "WHERE IntentId = @IntentId LIMIT 1",
                            new Dictionary<string, object> { { "IntentId", legacy.IntentId.Trim() } })
                        .FirstOrDefault();
                    var existingByFamily = FindActiveInSlot(tx, legacy.BotId, group.Key.Symbol, group.Key.Family);

                    // Either clash blocks the backfill. Only the slot holder's receipt is fetched
                    // and marked as well; a clash on IntentId alone marks just this receipt.
                    if (existingByIntent != null || existingByFamily != null)
                    {
                        if (MarkLegacyConflict(tx, legacy)) conflicts++;
                        var liveReceipt = existingByFamily == null
                            ? null
                            : tx.GetById<OrderReceipt>(existingByFamily.ReceiptId, OrderReceipt.TableName);
                        if (liveReceipt != null && MarkLegacyConflict(tx, liveReceipt)) conflicts++;
                        continue;
                    }

                    // CreatedUtcTicks comes from OrderDateTime converted to UTC, or from the
                    // current time when OrderDateTime is default.
                    var claim = new LiveOrderIntentClaim
                    {
                        IntentId = legacy.IntentId.Trim(),
                        ReceiptId = legacy.Id,
                        BotId = legacy.BotId,
                        NormalizedSymbol = group.Key.Symbol,
                        Family = group.Key.Family,
                        Active = true,
                        CreatedUtcTicks = legacy.OrderDateTime == default
                            ? DateTime.UtcNow.Ticks
                            : legacy.OrderDateTime.ToUniversalTime().Ticks
                    };
                    // The insert must add at least one row and must not be reported as a
                    // duplicate; otherwise the audit throws InvalidOperationException naming the
                    // receipt Id instead of going on.
                    if (tx.TryInsert(claim, TableName, out bool duplicate) < 1 || duplicate)
                        throw new InvalidOperationException(
                            $"Could not backfill live-order claim for legacy receipt {legacy.Id}.");
                    backfilled++;
                }
            });

            // Prints a summary only when the audit changed something.
            if (backfilled > 0 || conflicts > 0)
                System.Console.WriteLine(
                    $"[MelriVel] live-order claim audit: {backfilled} backfilled, {conflicts} conflicted receipt(s) retained and blocked.");
        }

        /// <summary>
        /// Same slot query as GetActiveFamily, but it runs through the audit's transaction object
        /// tx.
        /// </summary>
        private static LiveOrderIntentClaim? FindActiveInSlot(MelriVelage.MelriVelageTransaction tx, long botId, string symbol, string family) =>
            tx.Query<LiveOrderIntentClaim>(
                    TableName,
                    "WHERE BotId = @BotId AND NormalizedSymbol = @Symbol AND Family = @Family AND Active = 1 LIMIT 1",
                    new Dictionary<string, object>
                    {
                        { "BotId", botId },
                        { "Symbol", symbol },
                        { "Family", family }
                    })
                .FirstOrDefault();

        /// <summary>
        /// The family comes from the receipt's IntentKind; when that normalizes to empty, it falls
        /// back to the normalized OrderSide.
        /// </summary>
        private static string ResolveLegacyFamily(OrderReceipt receipt)
        {
            string fromIntent = LiveOrderIntentRepository.NormalizeFamily(
                LiveOrderIntents.FamilyOf(receipt.IntentKind));
            return fromIntent.Length > 0
                ? fromIntent
                : LiveOrderIntentRepository.NormalizeFamily(receipt.OrderSide);
        }

        /// <summary>
        /// Returns false, and writes nothing, when the receipt is already incomplete and carries
        /// this exact reason. That keeps the conflict count to newly marked receipts across
        /// repeated audits.
        /// </summary>
        private static bool MarkLegacyConflict(MelriVelage.MelriVelageTransaction tx, OrderReceipt receipt)
        {
            const string reason = "LIVE_ORDER_LEGACY_FAMILY_CONFLICT: multiple incomplete receipts occupy the same bot/symbol/order-family slot.";
            if (!receipt.ReconciliationComplete &&
                string.Equals(receipt.FailureReason, reason, StringComparison.Ordinal))
                return false;

            // A slot holder's receipt may be complete, so it is forced back to incomplete along
            // with the reason.
            receipt.ReconciliationComplete = false;
            receipt.FailureReason = reason;
            tx.Upsert(receipt, OrderReceipt.TableName);
            return true;
        }

        /// <summary>
        /// Returns every claim, active or released, ordered by Id, and an empty list instead of
        /// null.
        /// </summary>
        public static List<LiveOrderIntentClaim> GetAll(string connectionString) =>
            MelriVelage.EnityStoreCallBackListResult(
                TABLE_NAME,
                connectionString,
                MelriVelage.GetDefaultPolicy(),
                (SqliteCollection<LiveOrderIntentClaim> col) => col.Query("ORDER BY Id"))
            ?? new List<LiveOrderIntentClaim>();

        /// <summary>
        /// Matches intentId exactly as passed and returns null when there is no claim.
        /// </summary>
        public static LiveOrderIntentClaim GetByIntent(string intentId, string connectionString) =>
            MelriVelage.EnityStoreCallBackResult(
                TABLE_NAME,
                connectionString,
                MelriVelage.GetDefaultPolicy(),
                (SqliteCollection<LiveOrderIntentClaim> col) => col.Query(
                        "WHERE IntentId = @IntentId LIMIT 1",
                        new Dictionary<string, object> { { "IntentId", intentId } })
                    .FirstOrDefault());

        /// <summary>
        /// Expects an already normalized symbol and family and returns null when the slot has no
        /// active claim.
        /// </summary>
        public static LiveOrderIntentClaim GetActiveFamily(
            long botId,
            string normalizedSymbol,
            string family,
            string connectionString) =>
            MelriVelage.EnityStoreCallBackResult(
                TABLE_NAME,
                connectionString,
                MelriVelage.GetDefaultPolicy(),
                (SqliteCollection<LiveOrderIntentClaim> col) => col.Query(
                        "WHERE BotId = @BotId AND NormalizedSymbol = @Symbol AND Family = @Family AND Active = 1 LIMIT 1",
                        new Dictionary<string, object>
                        {
                            { "BotId", botId },
                            { "Symbol", normalizedSymbol },
                            { "Family", family }
                        })
                    .FirstOrDefault());
    }
}
