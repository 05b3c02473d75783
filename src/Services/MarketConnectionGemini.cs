/*
 * Sets up the shared exchange connection for Markets.Gemini with exchange name Gemini, IdleSymbol
 * USD and a USD-only quote asset filter.
 */
using Microsoft.Extensions.Logging;

namespace MelriVel.Services
{
    public class MarketConnectionGemini : MarketConnectionMelriVelExchange
    {
        protected override string ExchangeNameId => "Gemini";
        protected override string IdleSymbol => "USD";
        protected override string[] QuoteAssetFilters => ["USD"];

        public MarketConnectionGemini(ILogger logger) : base(Markets.Gemini, logger)
        {
        }
    }
}
