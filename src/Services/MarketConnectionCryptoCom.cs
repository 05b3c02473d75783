/*
 * Binds the shared exchange connection to Crypto.com, passing its market value and logger to the
 * base and overriding exchange id, idle symbol and USDT quote filter.
 */
using MelriVel.Data;

namespace MelriVel.Services
{
    public class MarketConnectionCryptoCom : MarketConnectionMelriVelExchange
    {
        protected override string ExchangeNameId => "CryptoCom";
        protected override string IdleSymbol => "USDT";
        protected override string[] QuoteAssetFilters => ["USDT"];

        public MarketConnectionCryptoCom(Microsoft.Extensions.Logging.ILogger logger)
            : base(MarketConnection.Markets.CryptoCom, logger)
        {
        }
    }
}
