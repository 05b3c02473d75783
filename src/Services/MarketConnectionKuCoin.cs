/*
 * Sets up the shared exchange connection for Markets.KuCoin with exchange name KuCoin, IdleSymbol
 * USDT and a USDT-only quote asset filter.
 */
using Microsoft.Extensions.Logging;

namespace MelriVel.Services
{
    public class MarketConnectionKuCoin : MarketConnectionMelriVelExchange
    {
        protected override string ExchangeNameId => "KuCoin";
        protected override string IdleSymbol => "USDT";
        protected override string[] QuoteAssetFilters => ["USDT"];

        public MarketConnectionKuCoin(ILogger logger) : base(Markets.KuCoin, logger)
        {
        }
    }
}
