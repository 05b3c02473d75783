/*
 * Binds the shared exchange connection to Bybit spot, passing its market value and logger to the
 * base and overriding exchange id, idle symbol and USDT quote filter.
 */
using MelriVel.Data;

namespace MelriVel.Services
{
    public class MarketConnectionBybit : MarketConnectionMelriVelExchange
    {
        protected override string ExchangeNameId => "BybitSpot";
        protected override string IdleSymbol => "USDT";
        protected override string[] QuoteAssetFilters => ["USDT"];

        public MarketConnectionBybit(Microsoft.Extensions.Logging.ILogger logger)
            : base(MarketConnection.Markets.Bybit, logger)
        {
        }
    }
}
