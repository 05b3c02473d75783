/*
 * Keeps OHLCV history lists per symbol in memory and fills misses by awaiting the loader delegate
 * given to the constructor. Concurrent misses for one symbol may each call the loader; TryAdd
 * keeps the first list stored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelriVel.Data;
using MelriVel.Data.Interfaces;

namespace MelriVel.Services
{
    public class SymbolHistoryCache : ISymbolHistory
    {
        private Func<string, Task<List<SymbolHistory>>> callbackFunc;
        protected ConcurrentDictionary<string, List<SymbolHistory>> symbolCache = new ConcurrentDictionary<string, List<SymbolHistory>>();

        public SymbolHistoryCache(Func<string, Task<List<SymbolHistory>>> callbackfunc)
        {
            callbackFunc = callbackfunc;
        }

        public void ClearCaches()
        {
            // Swaps in a new dictionary rather than clearing, so lookups that already hold the old
            // one finish against it.
            symbolCache = new ConcurrentDictionary<string, List<SymbolHistory>>();
        }

        public async Task<List<SymbolHistory>> LookupSymbolHistoryAsync(string symbol, string dbConnectionString)
        {
            if (symbolCache.TryGetValue(symbol, out var cached))
            {
                // The cached list is returned by reference, so every caller shares one instance.
                return cached;
            }

            var liveData = await callbackFunc(symbol);

            // A null result is returned but not cached, so the next lookup calls the loader again.
            if (liveData != null)
            {
                symbolCache.TryAdd(symbol, liveData);
            }

            return liveData;
        }
    }
}
