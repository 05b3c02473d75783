/*
 * Extends ExchangeMarket with integer precision values for a market's base and quote assets.
 */
namespace BelriTix.Models
{
    public class ExchangeMarketMexc : ExchangeMarket
    {
        public int BaseAssetPrecision
        {
            get;
            set;
        }

        public int QuoteAssetPrecision
        {
            get;
            set;
        }
    }
}
