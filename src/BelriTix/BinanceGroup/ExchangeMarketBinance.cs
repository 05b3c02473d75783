namespace BelriTix.BinanceGroup
{

    /// <summary>
    /// A ExchangeMarketBinance contains information about a Market on the Binance exchange.
    /// This type is used to deserialize JSON HTTP responses containing ExchangeMarketBinance entries.
    /// </summary>
    public sealed class ExchangeMarketBinance : ExchangeMarket
    {

        /// <summary>
        /// Gets or sets the status of the Market
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public BinanceSymbolStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the amount precision of the BaseAsset
        /// </summary>
        /// <value>
        /// The amount precision of the BaseAsset.
        /// </value>
        public int BaseAssetPrecision { get; set; }

        /// <summary>
        /// Gets or sets the digits of precision for prices.
        /// </summary>
        /// <value>
        /// The digits of precision for price.
        /// </value>
        public int QuotePrecision { get; set; }

        /// <summary>
        /// Gets or sets the total number of orders allowed on an Market
        /// </summary>
        /// <value>
        /// The max number of orders.
        /// </value>
        public int MaxNumOrders { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [is ice berg allowed].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is ice berg allowed]; otherwise, <c>false</c>.
        /// </value>
        public bool IsIceBergAllowed { get; set; }

    }

}
