/*
 * Sets up the shared exchange connection for Markets.Kraken with exchange name Kraken, IdleSymbol
 * USD and a USD-only quote asset filter.
 */
using Microsoft.Extensions.Logging;

namespace MelriVel.Services
{
    public class MarketConnectionKraken : MarketConnectionMelriVelExchange
    {
        protected override string ExchangeNameId => "Kraken";
        protected override string IdleSymbol => "USD";
        protected override string[] QuoteAssetFilters => ["USD"];

        public MarketConnectionKraken(ILogger logger) : base(Markets.Kraken, logger)
        {
        }
    }
}
