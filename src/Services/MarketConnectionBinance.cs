/*
 * Sets up the shared exchange connection for Markets.BinanceUS: exchange name BinanceUS,
 * IdleSymbol USDT, a USDT-only quote filter and EXCHANGE_BASE_URL as the default base URL.
 */
using Microsoft.Extensions.Logging;

namespace MelriVel.Services
{
    public class MarketConnectionBinance : MarketConnectionMelriVelExchange
    {
        protected override string ExchangeNameId => "BinanceUS";
        protected override string IdleSymbol => "USDT";
        protected override string[] QuoteAssetFilters => ["USDT"];
        protected override string? DefaultBaseUrl => EXCHANGE_BASE_URL;

        public MarketConnectionBinance(ILogger logger) : base(Markets.BinanceUS, logger)
        {
        }
    }
}
