/*
 * Sets up the shared exchange connection for Markets.Huobi with exchange name Huobi, IdleSymbol
 * USDT and a USDT-only quote asset filter.
 */
using Microsoft.Extensions.Logging;

namespace MelriVel.Services
{
    public class MarketConnectionHuobi : MarketConnectionMelriVelExchange
    {
        protected override string ExchangeNameId => "Huobi";
        protected override string IdleSymbol => "USDT";
        protected override string[] QuoteAssetFilters => ["USDT"];

        public MarketConnectionHuobi(ILogger logger) : base(Markets.Huobi, logger)
        {
        }
    }
}
