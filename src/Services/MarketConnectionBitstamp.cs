/*
 * Sets up the MelriVel exchange connection for Bitstamp with USD as both idle symbol and sole
 * quote filter; it does not override the candle intervals, so it uses whatever the base class
 * supplies.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Net.Http.Headers;

namespace MelriVel.Services
{
    public class MarketConnectionBitstamp : MarketConnectionMelriVelExchange
    {
        protected override string ExchangeNameId => "Bitstamp";
        protected override string IdleSymbol => "USD";
        protected override string[] QuoteAssetFilters => new[] { "USD" };

        public MarketConnectionBitstamp(ILogger logger) : base(Markets.Bitstamp, logger)
        {
        }
    }
}
