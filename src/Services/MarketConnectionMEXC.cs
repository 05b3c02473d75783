/*
 * Sets up the shared exchange connection for Markets.MEXC with exchange name MEXC, IdleSymbol USDT
 * and a USDT-only quote asset filter.
 */
using Microsoft.Extensions.Logging;

namespace MelriVel.Services
{
    public class MarketConnectionMEXC : MarketConnectionMelriVelExchange
    {
        protected override string ExchangeNameId => "MEXC";
        protected override string IdleSymbol => "USDT";
        protected override string[] QuoteAssetFilters => ["USDT"];

        public MarketConnectionMEXC(ILogger logger) : base(Markets.MEXC, logger)
        {
        }
    }
}
