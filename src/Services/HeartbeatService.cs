using System;
using System.Globalization;
using Microsoft.Extensions.Logging;
using MelriVel.Data;

namespace MelriVel.Services
{
  /// <summary>
  /// Pure, dependency-free decision logic for reconciling a settled live order, kept free of side effects
  /// so the accounting safety reasoning is directly unit-testable.
  /// </summary>
  /// <remarks>
  /// A receipt that is still open at the venue stays retryable even if it already reports a non-zero cumulative
  /// quantity, every delta is non-negative, and data-quality faults block the receipt instead of degrading to zero.
  /// </remarks>
  internal static class LiveOrderReconciliation
  {
    public const string FAULT_QTY_INVALID = "QTY_INVALID";
    public const string FAULT_QUOTE_INVALID = "QUOTE_INVALID";
    public const string FAULT_QTY_REQUIRED = "QTY_REQUIRED";
    public const string FAULT_QUOTE_REQUIRED = "QUOTE_REQUIRED";
    public const string FAULT_REGRESSED = "REGRESSED";
    public const string FAULT_WATERMARK_INVALID = "WATERMARK_INVALID";
    public const string FAULT_RECEIPT_BOT_MISMATCH = "RECEIPT_BOT_MISMATCH";
    public const string FAULT_OVERFILL = "OVERFILL";
    public const string FAULT_OVERSELL = "OVERSELL";
    public const string FAULT_INSUFFICIENT_CASH = "INSUFFICIENT_CASH";
    public const string FAULT_NEGATIVE_POSITION = "NEGATIVE_POSITION";
    public const string FAULT_NON_FINITE_LEDGER = "NON_FINITE_LEDGER";
    private const NumberStyles STRICT_STYLES = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
    public const decimal VENUE_QUANTITY_TOLERANCE = 0.005m;

    /// <summary>
    /// True when the venue order itself is still live (no authoritative settled state) and fill reconciliation should keep
    /// polling: Pending, Unknown, and PartiallyFilled, the one state that is still open at the venue while partially
    /// executed, so a drain of the remainder can still arrive.
    /// </summary>
    public static bool IsBrokerOpen(LiveOrderTerminalState state)
    {
      switch (state)
      {
        case LiveOrderTerminalState.Pending:
        case LiveOrderTerminalState.Unknown:
        // PartiallyFilled stays open, so ShouldCompleteAfterApply never completes it even after
        // its delta is booked.
        case LiveOrderTerminalState.PartiallyFilled:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// True for every state that is not broker-open (Filled, Canceled, Rejected).
    /// </summary>
    public static bool IsTerminal(LiveOrderTerminalState state) => !IsBrokerOpen(state);

    /// <summary>
    /// Strict culture/format-safe parse of a broker-supplied decimal string.
    /// Accepts the canonical ASCII '.' notation used by <see cref="Format"/>;
    /// null/empty/whitespace is reported as missing, and NaN / Infinity spellings are
    /// rejected with <see cref="BrokerFieldValidity.NonFinite"/>.
    /// </summary>
    internal static BrokerDecimal ParseBrokerDecimal(string? value)
    {
      // A null input is carried as an empty raw string so snapshots and logs always have a
      // non-null Raw.
      var raw = value ?? string.Empty;
      if (string.IsNullOrWhiteSpace(raw))
      {
        return new BrokerDecimal(0m, BrokerFieldValidity.Missing, raw);
      }
      var trimmed = raw.Trim();
      // Checked before TryParse so non-finite spellings are reported as NonFinite rather than
      // lumped into InvalidFormat.
      if (IsNonFiniteLiteral(trimmed))
      {
        return new BrokerDecimal(0m, BrokerFieldValidity.NonFinite, raw);
      }
      if (!decimal.TryParse(trimmed, STRICT_STYLES, CultureInfo.InvariantCulture, out var parsed))
      {
        return new BrokerDecimal(0m, BrokerFieldValidity.InvalidFormat, raw);
      }
      if (parsed < 0m)
      {
        // A negative number keeps its parsed value but is tagged Negative, not Valid, so every
        // caller that requires Valid treats it as a fault.
        return new BrokerDecimal(parsed, BrokerFieldValidity.Negative, raw);
      }
      return new BrokerDecimal(parsed, BrokerFieldValidity.Valid, raw);
    }

    private static bool IsNonFiniteLiteral(string trimmed)
    {
      // Strip the sign first so "-Infinity", "+NaN" and "-INF" match the same spellings as the
      // unsigned forms.
      var upper = trimmed.ToUpperInvariant().TrimStart('+', '-');
      return upper == "NAN" ||
             upper == "INF" ||
             upper == "INFINITY" ||
             upper == "∞" ||
             upper == double.PositiveInfinity.ToString(CultureInfo.InvariantCulture).ToUpperInvariant();
    }

    public static decimal ParseInvariant(string? value)
    {
      var parsed = ParseBrokerDecimal(value);
      // Unlike the strict helpers, this degrades every non-valid field (missing, malformed,
      // negative, non-finite) to 0.
      return parsed.IsValid ? parsed.Value : 0m;
    }

    public static decimal ParseNonNegative(string? value)
    {
      var parsed = ParseInvariant(value);
      // The clamp adds nothing after ParseInvariant, because only a Valid field, which is never
      // negative, reaches it.
      return parsed < 0m ? 0m : parsed;
    }

    public static string Format(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Strict parse helper: a missing value yields 0 and true, a valid value yields true, and any invalid,
    /// negative or non-finite literal returns false rather than degrading to 0.
    /// </summary>
    public static bool TryParseStrictNonNegative(string? value, out decimal parsed)
    {
      // Reset first so every false return leaves parsed at 0.
      parsed = 0m;
      var field = ParseBrokerDecimal(value);
      switch (field.Validity)
      {
        case BrokerFieldValidity.Missing:
          return true;
        case BrokerFieldValidity.Valid:
          parsed = field.Value;
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Derives the cumulative quote from the executed base quantity and a certified average execution price
    /// when the receipt carries no cumulative quote of its own.
    /// </summary>
    internal static bool TryDeriveCumulativeQuoteFromExecutionPrice(MelriVel.Data.OrderReceipt receipt, bool priceIsExecutionAverage, ILogger? logger = null)
    {
      if (receipt == null || !priceIsExecutionAverage) return false;
      var q = ParseBrokerDecimal(receipt.ExecutedQty);
      var quote = ParseBrokerDecimal(receipt.CummulativeQuoteQty);
      var pr = ParseBrokerDecimal(receipt.Price);
      if (!q.IsValid || q.Value <= 0m) return false;
      // A positive quote already on the receipt is authoritative and is never overwritten by a
      // derived one.
      if (quote.IsValid && quote.Value > 0m) return false;
      // A malformed quote blocks derivation, so the dirty text survives and BuildSnapshot reports
      // QUOTE_INVALID instead of the bad value being masked.
      if (quote.IsInvalid) return false;
      if (!pr.IsValid || pr.Value <= 0m) return false;
      // The receipt is changed in place. Example: executed 0.5 at average price 40000 writes
      // "20000.0".
      receipt.CummulativeQuoteQty = Format(q.Value * pr.Value);
      logger?.LogInformation(
        "LiveOrderQuoteDerived: order {OrderId} ({IntentId}) had no cumulative quote; derived {Quote} from certified average execution price {Price} × {Qty}.",
        receipt.OrderId, receipt.IntentId, receipt.CummulativeQuoteQty, pr.Value, q.Value);
      return true;
    }

    public static LiveOrderReconciliationSnapshot BuildSnapshot(OrderReceipt receipt, ILogger? logger = null)
    {
      var state = LiveOrderStatus.FromReceipt(receipt);
      var brokerOpen = IsBrokerOpen(state);
      var execParsed = ParseBrokerDecimal(receipt?.ExecutedQty);
      var cumQuoteParsed = ParseBrokerDecimal(receipt?.CummulativeQuoteQty);
      var appliedQtyParsed = ParseBrokerDecimal(receipt?.AppliedExecutedQty);
      var appliedQuoteParsed = ParseBrokerDecimal(receipt?.AppliedCumulativeQuoteQty);

      // Prefer the most specific data-quality fault. Invalid literals take priority over
      // monotonic REGRESSED detection: dirty payloads must never degrade to a silent 0.
      string dataQualityFault = string.Empty;
      // Watermark faults are checked first because both deltas are computed from the watermarks.
      if (appliedQtyParsed.IsInvalid || appliedQuoteParsed.IsInvalid)
      {
        dataQualityFault = FAULT_WATERMARK_INVALID;
      }
      else if (execParsed.IsInvalid)
      {
        dataQualityFault = FAULT_QTY_INVALID;
      }
      else if (cumQuoteParsed.IsInvalid)
      {
        dataQualityFault = FAULT_QUOTE_INVALID;
      }
      else if (LiveOrderStatus.IsFillState(state) && execParsed.IsMissing)
      {
        // Filled/partial snapshots require a real executedQty watermark; missing is a retry,
        // never a valid zero-base reconciliation.
        dataQualityFault = FAULT_QTY_REQUIRED;
      }

      // Missing values are normalized to 0 only for monotonic arithmetic and only AFTER invalid
      // detection. Invalid, negative, and NaN/INF values fail closed as data-quality faults.
      var execated = execParsed.IsValid ? execParsed.Value : 0m;
      var cumQuote = cumQuoteParsed.IsValid ? cumQuoteParsed.Value : 0m;
      var appliedQty = appliedQtyParsed.IsValid ? appliedQtyParsed.Value : 0m;
      var appliedQuote = appliedQuoteParsed.IsValid ? appliedQuoteParsed.Value : 0m;

      // Regression is only judged on clean data. Either cumulative falling below its applied
      // watermark counts as regressed, though the log shows only the quantity pair.
      var hasRegressed = dataQualityFault.Length == 0 && (execated < appliedQty || cumQuote < appliedQuote);
      if (hasRegressed && logger != null)
      {
        logger.LogError(
          "LiveOrderReconciliationFault: order {OrderId} ({IntentId}) reported cumulative below the applied watermark (execQty {Cumulative} < applied {Applied}); leaving the receipt incomplete without reversing accounting.",
          receipt?.OrderId, receipt?.IntentId, execated, appliedQty);
      }

      decimal deltaQty;
      decimal deltaQuote;
      if (dataQualityFault.Length == 0 && !hasRegressed)
      {
        // Example: executed 1.5 with 1.0 applied and quote 150 with 100 applied gives deltas of
        // 0.5 and 50.
        deltaQty = Math.Max(0m, execated - appliedQty);
        deltaQuote = Math.Max(0m, cumQuote - appliedQuote);
        // Fail closed: an executed quantity whose cumulative quote cannot be
        // authoritatively derived must NOT finalize and corrupt inventory.
        if (deltaQty > 0m && deltaQuote <= 0m)
        {
          dataQualityFault = FAULT_QUOTE_REQUIRED;
          logger?.LogError(
            "LiveOrderReconciliationFault: order {OrderId} ({IntentId}) executed {Qty} with no authoritative cumulative quote (raw '{RawQuote}'); refusing to estimate the notional. The receipt stays blocking.",
            receipt?.OrderId, receipt?.IntentId, deltaQty, cumQuoteParsed.Raw);
          // Both deltas are zeroed so no caller can book a quantity without its notional.
          deltaQty = 0m;
          deltaQuote = 0m;
        }
      }
      else
      {
        // On any fault or regression nothing new is booked, and earlier accounting is never
        // reversed.
        deltaQty = 0m;
        deltaQuote = 0m;
        if (dataQualityFault.Length > 0)
        {
          logger?.LogError(
            "LiveOrderReconciliationFault [{Fault}]: order {OrderId} ({IntentId}) reported executedQty '{RawQty}' / cumulativeQuote '{RawQuote}' in state {Status}; refusing to finalize the receipt.",
            dataQualityFault, receipt?.OrderId, receipt?.IntentId, execParsed.Raw, cumQuoteParsed.Raw, receipt?.Status);
        }
      }

      // The regressed flag is only set when no data-quality fault exists, so a snapshot carries at
      // most one fault code.
      return new LiveOrderReconciliationSnapshot(
        state,
        brokerOpen,
        execated,
        cumQuote,
        appliedQty,
        appliedQuote,
        deltaQty,
        deltaQuote,
        hasRegressed && dataQualityFault.Length == 0,
        execParsed.Validity,
        cumQuoteParsed.Validity,
        dataQualityFault.Length > 0
          ? dataQualityFault
          : (hasRegressed && dataQualityFault.Length == 0
              ? FAULT_REGRESSED
              : string.Empty),
        execParsed.Raw,
        cumQuoteParsed.Raw);
    }

    /// <summary>
    /// Apply-time revalidation of a receipt's new fill against its bot's ledger. Returns a fault code,
    /// or null when the fill may be applied.
    /// </summary>
    internal static string? ValidatePreApply(
      OrderReceipt receipt,
      TradeBot bot,
      LiveOrderReconciliationSnapshot snapshot)
    {
      // Any null argument maps to RECEIPT_BOT_MISMATCH, so the caller always gets a non-null
      // fault.
      if (receipt == null || bot == null || snapshot == null) return FAULT_RECEIPT_BOT_MISMATCH;
      if (receipt.BotId != bot.Id) return FAULT_RECEIPT_BOT_MISMATCH;
      // A snapshot that has a fault but an empty fault code is reported as REGRESSED.
      if (snapshot.HasFault) return snapshot.DataQualityFault.Length > 0 ? snapshot.DataQualityFault : FAULT_REGRESSED;
      // With no new quantity there is nothing to check against the ledger, so the fill may be
      // applied.
      if (!snapshot.HasQuantityDelta) return null;

      // This repeats the snapshot's quote guard, so a snapshot built any other way still cannot
      // book an unpriced fill.
      if (snapshot.NewlyExecutedQuote <= 0m) return FAULT_QUOTE_REQUIRED;

      var origParsed = ParseBrokerDecimal(receipt.OrigQty);
      // A missing or invalid original quantity becomes 0, and that skips the overfill check
      // entirely.
      var orig = origParsed.IsValid ? origParsed.Value : 0m;
      // The cumulative quantity, not the delta, is compared, with 0.5% slack. Example: OrigQty 2
      // allows up to 2.01.
      if (orig > 0m && snapshot.CumulativeExecutedQty > orig * (1m + VENUE_QUANTITY_TOLERANCE))
        return FAULT_OVERFILL;

      // Only SellFamily takes the holdings check. Every other family, including unknown intents
      // passed through unchanged, takes the cash check.
      var family = LiveOrderIntents.FamilyOf(receipt.IntentKind);
      if (family == LiveOrderIntents.SellFamily)
      {
        var stakedQty = bot.GetStakedPurchaseQty();
        // Only this fill's delta is compared with the staked quantity, with the same 0.5% slack.
        if (snapshot.NewlyExecutedQty > stakedQty * (1m + VENUE_QUANTITY_TOLERANCE))
          return FAULT_OVERSELL;
      }
      else
      {
        var liquidCash = bot.GetCurrentQty();
        // The cash check has no tolerance: the new quote must not exceed the current cash at all.
        if (snapshot.NewlyExecutedQuote > liquidCash) return FAULT_INSUFFICIENT_CASH;
      }

      return null;
    }

    /// <summary>Post-mutation ledger envelope check. Returns a fault code, or null when the ledger is sound.</summary>
    internal static string? ValidatePostApply(TradeBot bot)
    {
      if (bot == null) return FAULT_RECEIPT_BOT_MISMATCH;
      var qty = bot.GetCurrentQty();
      var staked = bot.GetStakedPurchaseQty();
      var cost = bot.GetStakedPurchaseCost();
      // The ledger values are decimals, so "finite" here means strictly inside ±10^24, as IsFinite
      // defines it.
      if (!IsFinite(qty) || !IsFinite(staked) || !IsFinite(cost) || !IsFinite(bot.StakedPrice))
        return FAULT_NON_FINITE_LEDGER;
      // Negative cash is reported as INSUFFICIENT_CASH, the same code the pre-apply cash check
      // uses.
      if (qty < 0m) return FAULT_INSUFFICIENT_CASH;
      if (staked < 0m || cost < 0m) return FAULT_NEGATIVE_POSITION;
      return null;
    }

    private static bool IsFinite(decimal value)
    {
      // Values at or beyond ±10^24 are treated as non-finite.
      const decimal bound = 1000000000000000000000000m;
      return value > -bound && value < bound;
    }

    /// <summary>
    /// Whether a reconciled receipt may be flipped to COMPLETED. Only a fault-free receipt that is no longer
    /// open at the venue qualifies; broker-open receipts and data-quality faults stay blocking.
    /// </summary>
    public static bool ShouldCompleteAfterApply(LiveOrderReconciliationSnapshot snapshot) =>
      snapshot != null && !snapshot.HasFault && !snapshot.IsBrokerOpen;

    /// <summary>
    /// True when the venue order is hard terminal and the applied watermarks match cumulative execution,
    /// so a later reconciliation pass has nothing new to apply.
    /// </summary>
    public static bool IsFullyReconciled(LiveOrderReconciliationSnapshot snapshot) =>
      snapshot != null
      && !snapshot.IsBrokerOpen
      && !snapshot.HasEconomicDelta
      && !snapshot.HasFault;
  }

  /// <summary>
  /// Canonical vocabulary for live-order states. Centralizes raw-spelling normalization so
  /// reconciliation never branches on scattered uppercase string literals.
  /// </summary>
  public static class LiveOrderStatus
  {
    /// <summary>
    /// Maps a raw receipt status onto a terminal state. A blank status resolves to
    /// <see cref="LiveOrderTerminalState.Unknown"/>; an unrecognized status resolves to
    /// <see cref="LiveOrderTerminalState.Rejected"/>.
    /// </summary>
    public static LiveOrderTerminalState FromReceipt(OrderReceipt? receipt)
    {
      // Status is trimmed first, so a status made only of whitespace resolves to Unknown.
      var status = receipt?.Status?.Trim() ?? string.Empty;
      if (status.Length == 0)
      {
        return LiveOrderTerminalState.Unknown;
      }

      // Matching is case-insensitive, and both American and British spellings of cancel are
      // accepted.
      switch (status.ToUpperInvariant())
      {
        case "FILLED":
        case "EXECUTED":
          return LiveOrderTerminalState.Filled;
        case "PARTIALLY_FILLED":
        case "PARTIAL":
          return LiveOrderTerminalState.PartiallyFilled;
        case "PLACED":
        case "ACCEPTED":
        case "PREPARED":
        // CANCEL_REQUESTED, PENDING_CANCEL and PENDING_REPLACE stay open because fills can still
        // arrive before the venue confirms.
        case "CANCEL_REQUESTED":
        case "PENDING":
        case "OPEN":
        case "NEW":
        case "PENDING_NEW":
        case "ACCEPTED_FOR_BIDDING":
        case "SUBMITTED":
        case "CALCULATED":
        case "PENDING_CANCEL":
        case "PENDING_REPLACE":
          return LiveOrderTerminalState.Pending;
        case "CANCELED":
        case "EXPIRED":
        case "CANCELLED":
        case "DONE_FOR_DAY":
          return LiveOrderTerminalState.Canceled;
        case "REJECTED":
          return LiveOrderTerminalState.Rejected;
        case "UNKNOWN":
        case "SUBMISSION_UNKNOWN":
          return LiveOrderTerminalState.Unknown;
        // Because the default is Rejected, which is terminal, an unknown spelling stops polling
        // and lets a fault-free receipt complete.
        default:
          // Unrecognized raw venue spellings are treated as rejected.
          return LiveOrderTerminalState.Rejected;
      }
    }

    /// <summary>True for the two states that imply settled execution quantity exists.</summary>
    public static bool IsFillState(LiveOrderTerminalState state) =>
      state == LiveOrderTerminalState.Filled || state == LiveOrderTerminalState.PartiallyFilled;
  }

  /// <summary>
  /// Canonical live-order intent identifiers and their explicit family map. Reconciliation reads these
  /// constants so a new intent cannot silently fall through a raw-string comparison.
  /// </summary>
  public static class LiveOrderIntents
  {
    /// <summary>BUY-side prediction-window breakout entry, "prediction-buy:{slug}".</summary>
    public const string PredictionBuy = "prediction-buy";
    /// <summary>SELL-side prediction-window breakout exit, "prediction-sell:{slug}".</summary>
    public const string PredictionSell = "prediction-sell";
    /// <summary>BUY-mode ladder repurchase, "ladder-buy:L{n}".</summary>
    public const string LadderBuy = "ladder-buy";
    /// <summary>SELL-mode ladder profit taking, "ladder-sell:L{n}".</summary>
    public const string LadderSell = "ladder-sell";
    /// <summary>SELL-mode unwind close, "grid-liquidation".</summary>
    public const string GridLiquidation = "grid-liquidation";
    /// <summary>Rebalance acquisition.</summary>
    public const string RebalanceBuy = "rebalance-buy";
    /// <summary>Rebalance forced close.</summary>
    public const string RebalanceSell = "rebalance-sell";
    /// <summary>Stop close-out.</summary>
    public const string StopCloseOut = "stop-close-out";

    /// <summary>Canonical family token for every BUY-side intent.</summary>
    public const string BuyFamily = "buy";
    /// <summary>Canonical family token for every SELL-side intent.</summary>
    public const string SellFamily = "sell";

    /// <summary>
    /// Maps an intent to its family. Unknown texts pass through unchanged (null becomes empty)
    /// so a foreign or legacy intent is never misclassified.
    /// </summary>
    public static string FamilyOf(string? intentKind) => intentKind switch
    {
      PredictionBuy or LadderBuy or RebalanceBuy => BuyFamily,
      RebalanceSell or StopCloseOut or PredictionSell or LadderSell or GridLiquidation => SellFamily,
      _ => intentKind ?? string.Empty,
    };
  }
}
