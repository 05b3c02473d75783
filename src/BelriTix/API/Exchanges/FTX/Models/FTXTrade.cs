namespace BelriTix.API.Exchanges.FTX.Models
{
    using MarketTrade = BelriTix.ExchangeTrade;

    /// <summary>
    /// A TradeFTX contains information about a Trade done on the FTX exchange.
    /// This type is used to deserialize JSON HTTP responses containing TradeFTX entries.
    /// </summary>
    public class FTXTrade : MarketTrade
    {

        /// <summary>
        /// Gets or sets a value indicating whether this is a Liquidation Order
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is liquidation order; otherwise, <c>false</c>.
        /// </value>
        public bool IsLiquidationOrder { get; set; }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Adds the liquidation flag to the base text, so log lines show it next to the usual
            // trade fields.
            return $"{base.ToString()}, IsLiquidation: {IsLiquidationOrder}";
        }

    }
}
