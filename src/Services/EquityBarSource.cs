/*
 * Serves equity bars, market sessions, the market clock and tradable assets by forwarding each
 * call to the single MarketConnectionAlpaca built in the constructor. FromSettings chooses the
 * credentials, and the constructor places them in a new MelriVelSettings holding only those two
 * values. Minute intervals are turned into strings such as "15m" before they reach the connection.
 */
using MelriVel.Data;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace MelriVel.Services
{
    /// <summary>
    /// Alpaca-backed equity bar source. Reuses MarketConnectionAlpaca as the transport surface.
    /// </summary>
    public class EquityBarSource : IEquityBarSource
    {
        private readonly MarketConnectionAlpaca alpaca;

        public EquityBarSource(ILogger logger, string dataKeyId, string dataSecret)
        {
            alpaca = new MarketConnectionAlpaca(logger, true, new MelriVelSettings
            {
                MarketAPI = dataKeyId,
                MarketAPISec = dataSecret
            });
        }

        /// <summary>
        /// Uses MarketAPI and MarketAPISec when Market starts with "alpaca" in any letter case.
        /// Otherwise it uses the Data pair, falling back per value to the Market pair when that
        /// Data value is empty. A null Market counts as empty. For example, with Market "other",
        /// DataAPI set and DataAPISec empty, the key comes from DataAPI and the secret from
        /// MarketAPISec.
        /// </summary>
        public static EquityBarSource FromSettings(ILogger logger, MelriVelSettings settings)
        {
            bool isAlpaca = (settings.Market ?? string.Empty).StartsWith("alpaca", System.StringComparison.OrdinalIgnoreCase);
            string dataKeyId = isAlpaca || string.IsNullOrEmpty(settings.DataAPI) ? settings.MarketAPI : settings.DataAPI;
            string dataSecret = isAlpaca || string.IsNullOrEmpty(settings.DataAPISec) ? settings.MarketAPISec : settings.DataAPISec;
            return new EquityBarSource(logger, dataKeyId, dataSecret);
        }

        /// <summary>
        /// The interval is written as minutes followed by "m", so 60 is sent as "60m" rather than
        /// as an hour value.
        /// </summary>
        public Task<List<SymbolHistory>> GetBarsAsync(string symbol, System.DateTime startUtc, System.DateTime endUtc, int intervalMinutes)
            => alpaca.GetHistoricalMarketData(symbol, startUtc, endUtc, $"{intervalMinutes}m");

        public Task<List<SymbolHistory>> GetBarsAsync(string symbol, System.DateTime startUtc, System.DateTime endUtc, int intervalMinutes, CancellationToken cancellationToken)
            => alpaca.GetHistoricalMarketData(symbol, startUtc, endUtc, $"{intervalMinutes}m", cancellationToken);

        public Task<List<SymbolHistory>> GetLatestBarsAsync(List<WatchedSymbol> symbols, int intervalMinutes, bool bMaxPeriod)
            => alpaca.GetLatestMarketData(intervalMinutes, symbols, bMaxPeriod);

        public Task<List<MarketSession>> GetCalendarAsync(System.DateTime startUtc, System.DateTime endUtc)
            => alpaca.GetMarketSessionsAsync(startUtc, endUtc);

        public Task<List<MarketSession>> GetCalendarAsync(System.DateTime startUtc, System.DateTime endUtc, CancellationToken cancellationToken)
            => alpaca.GetMarketSessionsAsync(startUtc, endUtc, cancellationToken);

        public Task<MarketClock> GetClockAsync()
            => alpaca.GetMarketClockAsync();

        public Task<List<TickerSymbol>> GetAssetsAsync()
            => alpaca.GetMarketTradingSymbols();

        public Task<List<TickerSymbol>> GetAssetsAsync(CancellationToken cancellationToken)
            => alpaca.GetMarketTradingSymbols(cancellationToken);
    }
}
