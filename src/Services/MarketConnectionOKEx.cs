/*
 * Sets up the shared exchange connection for Markets.OKEx with exchange name OKEx, IdleSymbol USDT
 * and a USDT-only quote asset filter.
 */
using Microsoft.Extensions.Logging;

namespace MelriVel.Services
{
    public class MarketConnectionOKEx : MarketConnectionMelriVelExchange
    {
        protected override string ExchangeNameId => "OKEx";
        protected override string IdleSymbol => "USDT";
        protected override string[] QuoteAssetFilters => ["USDT"];

        public MarketConnectionOKEx(ILogger logger) : base(Markets.OKEx, logger)
        {
        }
    }
}
