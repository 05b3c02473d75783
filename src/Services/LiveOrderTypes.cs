namespace MelriVel.Services
{
    /// <summary>What a live order is submitted for; the intent id becomes the venue's client order id where supported.</summary>
    public class LiveOrderSubmissionRequest
    {
        public string IntentId { get; set; } = string.Empty;
    }

    /// <summary>Canonical state of a live order at the venue.</summary>
    public enum LiveOrderTerminalState
    {
        Pending,
        Unknown,
        PartiallyFilled,
        Filled,
        Canceled,
        Rejected
    }

    /// <summary>How a broker-supplied decimal field parsed.</summary>
    public enum BrokerFieldValidity
    {
        Missing,
        NonFinite,
        InvalidFormat,
        Negative,
        Valid
    }

    /// <summary>A broker-supplied decimal with its validity and raw text.</summary>
    public readonly record struct BrokerDecimal(decimal Value, BrokerFieldValidity Validity, string Raw)
    {
        public bool IsValid => Validity == BrokerFieldValidity.Valid;
        public bool IsMissing => Validity == BrokerFieldValidity.Missing;
        /// <summary>Present but not usable: malformed, non-finite or negative.</summary>
        public bool IsInvalid => !IsValid && !IsMissing;
    }

    /// <summary>One reconciliation reading of a receipt: cumulative fills, applied watermarks and the new delta.</summary>
    public sealed record LiveOrderReconciliationSnapshot(
        LiveOrderTerminalState State,
        bool IsBrokerOpen,
        decimal CumulativeExecutedQty,
        decimal CumulativeQuote,
        decimal AppliedQty,
        decimal AppliedQuote,
        decimal NewlyExecutedQty,
        decimal NewlyExecutedQuote,
        bool IsRegressed,
        BrokerFieldValidity ExecutedQtyValidity,
        BrokerFieldValidity CumulativeQuoteValidity,
        string DataQualityFault,
        string RawExecutedQty,
        string RawCumulativeQuote)
    {
        public bool HasFault => IsRegressed || DataQualityFault.Length > 0;
        public bool HasQuantityDelta => NewlyExecutedQty > 0m;
        public bool HasEconomicDelta => NewlyExecutedQty > 0m || NewlyExecutedQuote > 0m;
    }
}
