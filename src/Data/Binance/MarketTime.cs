/*
 * Plain containers for exchange responses: a server time value, arrays of price-change and
 * current-price entries that default to empty, and prices that are kept as strings.
 */
namespace MelriVel.Data.Binance
{
    public class MarketTime
    {
        public long ServerTime { get; set; }
    }

    public class PriceChangeInfoResponse
    {
        public SymbolHistory[] PriceChanges { get; set; } = new SymbolHistory[0];
    }

    public class CurrentPricesResponse
    {
        public Price[] Prices { get; set; } = new Price[0];
    }

    public class Price
    {
        public string symbol { get; set; } = string.Empty;

        public string price { get; set; } = string.Empty;
    }
}
