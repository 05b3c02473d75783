/*
 * Sets up the shared exchange connection for Markets.GateIo with exchange name GateIo, IdleSymbol
 * USDT and a USDT-only quote asset filter.
 */
using Microsoft.Extensions.Logging;

namespace MelriVel.Services
{
    public class MarketConnectionGateIo : MarketConnectionMelriVelExchange
    {
        protected override string ExchangeNameId => "GateIo";
        protected override string IdleSymbol => "USDT";
        protected override string[] QuoteAssetFilters => ["USDT"];

        public MarketConnectionGateIo(ILogger logger) : base(Markets.GateIo, logger)
        {
        }
    }
}
