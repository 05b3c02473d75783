/*
 * Contract for stock market data: price bars for one symbol over a UTC range at a minute interval,
 * the latest bars for a list of watched symbols, the trading calendar, the market clock and the
 * asset list. The bar, calendar and asset queries each also come in a form that takes a
 * CancellationToken.
 */
using MelriVel.Data;

namespace MelriVel.Services
{
    /// <summary>Equity bars, calendar, clock and asset universe for stock connections (see EquityBarSource).</summary>
    public interface IEquityBarSource
    {
        Task<List<SymbolHistory>> GetBarsAsync(string symbol, DateTime startUtc, DateTime endUtc, int intervalMinutes);
        Task<List<SymbolHistory>> GetBarsAsync(string symbol, DateTime startUtc, DateTime endUtc, int intervalMinutes, CancellationToken cancellationToken);
        Task<List<SymbolHistory>> GetLatestBarsAsync(List<WatchedSymbol> symbols, int intervalMinutes, bool bMaxPeriod);
        Task<List<MarketSession>> GetCalendarAsync(DateTime startUtc, DateTime endUtc);
        Task<List<MarketSession>> GetCalendarAsync(DateTime startUtc, DateTime endUtc, CancellationToken cancellationToken);
        Task<MarketClock> GetClockAsync();
        Task<List<TickerSymbol>> GetAssetsAsync();
        Task<List<TickerSymbol>> GetAssetsAsync(CancellationToken cancellationToken);
    }
}
