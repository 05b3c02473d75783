/*
 * Configures the shared MelriVel exchange connection for Bitfinex by passing Markets.Bitfinex to
 * the base constructor and overriding the exchange name, idle symbol and quote asset filter, the
 * last two set to USD.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using MelriVel.Services;

namespace MelriVel.Services
{
    public class MarketConnectionBitfinex : MarketConnectionMelriVelExchange
    {
        protected override string ExchangeNameId => "Bitfinex";
        protected override string IdleSymbol => "USD";
        protected override string[] QuoteAssetFilters => new[] { "USD" };

        public MarketConnectionBitfinex(ILogger logger) : base(Markets.Bitfinex, logger)
        {
        }

        public override IReadOnlyList<int> GetSupportedCandleIntervalsMinutes()
        {
            // Values are minutes, so 60 is one hour and 1440 is one day; a new array is built on
            // every call.
            return new[] { 1, 5, 15, 30, 60, 180, 360, 720, 1440 };
        }
    }
}
