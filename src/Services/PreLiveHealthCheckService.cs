/*
 * Runs a fixed sequence of exchange checks and caches the combined result per market, and per
 * whether settings and a connection string were supplied, for 60 seconds. RunAsync checks the
 * static result cache first; on a miss, ExecuteChecksAsync runs the checks in order. It stops at
 * the first failure and returns the items gathered so far along with a status code. Market time
 * values have their own per-market cache. Both caches are static, so all instances share them, and
 * InvalidateAll empties both.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using MelriVel.Data;
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace MelriVel.Services;

// Runs lightweight exchange API connectivity checks before starting a live session.
// Tests: GetMarketTime (base connectivity), GetMarketTradingSymbols, and broker
// account / authorization status where the connection type supports it.
public class PreLiveHealthCheckService
{
  /// <summary>
  /// Static and shared by all instances; every log call uses ?. so logging is skipped while this is
  /// null.
  /// </summary>
  public static Microsoft.Extensions.Logging.ILogger? Logger { get; set; }

  /// <summary>
  /// ExecuteChecksAsync puts exactly one of these three values in HealthCheckResult.Status.
  /// </summary>
  public const string STATUS_OK                  = "OK";
  public const string STATUS_RATE_LIMITED        = "RATE_LIMITED";
  public const string STATUS_SERVICE_UNAVAILABLE = "SERVICE_UNAVAILABLE";

  /// <summary>
  /// Expiry is an absolute UTC time fixed when the entry is written.
  /// </summary>
  private sealed record CacheEntry(HealthCheckResult Result, DateTime ExpiresAtUtc);
  private const int CACHE_TTL_SECONDS = 60;
  private static readonly ConcurrentDictionary<string, CacheEntry> _cache = new();
  
  // Cache for GetMarketTime to prevent repeated network hits
  private static readonly ConcurrentDictionary<string, (DateTime ExpiresAtUtc, long MarketTimeUnixSeconds)> _marketTimeCache = new();
  /// <summary>
  /// Each entry's expiry is computed at write time, so changing this value only affects entries
  /// written afterwards.
  /// </summary>
  internal static int MarketTimeCacheTtlSeconds = 120;

  /// <summary>
  /// The next RunAsync after this call runs every check again and fetches market time from the
  /// exchange.
  /// </summary>
  public static void InvalidateAll()
  {
    _cache.Clear();
    _marketTimeCache.Clear();
  }

  public async Task<HealthCheckResult> RunAsync(
      MarketConnection connection,
      MelriVel.Data.MelriVelSettings? settings = null,
      string? dbConnectionString = null)
  {
    // The key is the market plus whether settings and dbConnectionString are supplied, so a result
    // where checks 3 and 4 were skipped is not returned to a call that needs them.
    var cacheKey = $"{connection.Market}|{settings != null}|{dbConnectionString != null}";
    try
    {
      // Expired entries are not removed; they stay until the next run overwrites them. Example:
      // stored at 12:00:00 with a 60-second TTL, a call at 12:00:59 still returns it.
      if (_cache.TryGetValue(cacheKey, out var cached) && DateTime.UtcNow < cached.ExpiresAtUtc)
        return cached.Result;
    }
    catch { /* cache read failure must never block health check */ }

    // Any exception not caught inside ExecuteChecksAsync reaches the caller, and nothing is cached
    // for that call.
    var result = await ExecuteChecksAsync(connection, settings, dbConnectionString);

    // Failed results are cached as well, so a rate-limited or unavailable status is returned again
    // for up to 60 seconds.
    try { _cache[cacheKey] = new CacheEntry(result, DateTime.UtcNow.AddSeconds(CACHE_TTL_SECONDS)); }
    catch { }

    return result;
  }

  private static async Task<HealthCheckResult> ExecuteChecksAsync(
      MarketConnection connection,
      MelriVel.Data.MelriVelSettings? settings,
      string? dbConnectionString)
  {
    // Items are appended in check order, and every early return passes the partial list, so its
    // last item is the one that failed.
    var checks = new List<HealthCheckItem>();

    // Check 1 — Connectivity: server clock sync
    var stopwatch = new Stopwatch();
    try
    {
      // Check 1 — Connectivity: server clock sync
      var marketTimeCacheKey = connection.Market.ToString();
      // The timing covers the cache lookup and, on a miss, the GetMarketTime call, so the latency
      // figure includes network time.
      stopwatch.Start();
      bool cacheHit = false;
      long serverTime;
      
      if (_marketTimeCache.TryGetValue(marketTimeCacheKey, out var cachedTime) && 
          DateTime.UtcNow < cachedTime.ExpiresAtUtc)
      {
        cacheHit = true;
        serverTime = cachedTime.MarketTimeUnixSeconds;
      }
      else
      {
        // If this call throws, the cache write below is skipped, so the next run asks the exchange
        // again.
        serverTime = await connection.GetMarketTime();
        // Cache the result for subsequent checks
        _marketTimeCache[marketTimeCacheKey] = (DateTime.UtcNow.AddSeconds(MarketTimeCacheTtlSeconds), serverTime);
      }
      
      stopwatch.Stop();
      long latency = stopwatch.ElapsedMilliseconds;
      Logger?.LogInformation("GetMarketTime call. Cache Hit: {CacheHit}, Latency: {Latency}ms", cacheHit, latency);
      
      if (latency > 10)
      {
          Logger?.LogWarning("GetMarketTime cache operation took longer than 10ms. Latency: {Latency}ms", latency);
      }

      // The check passes whenever a value is obtained; serverTime is never compared with the local
      // clock.
      checks.Add(new HealthCheckItem("MarketTime", true, "Exchange time sync succeeded."));
    }
    catch (HttpRequestException hre) when (hre.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
    {
      checks.Add(new HealthCheckItem("MarketTime", false, "Exchange rate limit reached."));
      return new HealthCheckResult(
          STATUS_RATE_LIMITED,
          "The exchange is currently rate-limiting requests. Wait a moment and retry.",
          checks);
    }
    catch (Exception ex)
    {
      Logger?.LogError(ex, "Failed to get market time.");
      checks.Add(new HealthCheckItem("MarketTime", false, "Exchange did not respond."));
      return new HealthCheckResult(
          STATUS_SERVICE_UNAVAILABLE,
          "The exchange did not respond to the connectivity check. Verify your network and exchange status.",
          checks);
    }

    // Check 2 — Connectivity: trading symbol catalogue
    try
    {
      var symbols = await connection.GetMarketTradingSymbols();
      // Both a null list and an empty list count as a failure.
      var passed = symbols != null && symbols.Count > 0;
      checks.Add(new HealthCheckItem("TradingSymbols", passed,
          passed ? "Trading symbols retrieved." : "No trading symbols returned."));

      if (!passed)
      {
        return new HealthCheckResult(
            STATUS_SERVICE_UNAVAILABLE,
            "The exchange returned no trading symbols. The service may be undergoing maintenance.",
            checks);
      }
    }
    catch (HttpRequestException hre) when (hre.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
    {
      checks.Add(new HealthCheckItem("TradingSymbols", false, "Exchange rate limit reached."));
      return new HealthCheckResult(
          STATUS_RATE_LIMITED,
          "The exchange is currently rate-limiting requests. Wait a moment and retry.",
          checks);
    }
    catch (Exception ex)
    {
      Logger?.LogError(ex, "Failed to get market trading symbols.");
      checks.Add(new HealthCheckItem("TradingSymbols", false, "Exchange did not respond."));
      return new HealthCheckResult(
          STATUS_SERVICE_UNAVAILABLE,
          "The exchange did not respond when retrieving trading symbols. Verify your network and exchange status.",
          checks);
    }

    // Check 3 — Alpaca account equity (only for Alpaca connections with live settings)
    if (connection is MarketConnectionAlpaca alpacaConn && settings != null)
    {
      try
      {
        // On failure, accountDetail is used as both the item's detail and the result message.
        var (accountOk, accountDetail) = await alpacaConn.CheckAccountHealthAsync(settings);
        checks.Add(new HealthCheckItem("BrokerAccount", accountOk, accountDetail));

        if (!accountOk)
        {
          return new HealthCheckResult(STATUS_SERVICE_UNAVAILABLE, accountDetail, checks);
        }
      }
      catch (Exception ex)
      {
        // There is no 429 branch here, so a rate limit during this check is reported as
        // SERVICE_UNAVAILABLE.
        checks.Add(new HealthCheckItem("BrokerAccount", false, $"Alpaca account check failed: {ex.Message}"));
        return new HealthCheckResult(
            STATUS_SERVICE_UNAVAILABLE,
            "The Alpaca account could not be verified. Check your API Key ID and Secret Key in Settings.",
            checks);
      }
    }

    // Check 4 — E*TRADE OAuth status (only for E*TRADE connections)
    if (connection is MarketConnectionETrade && dbConnectionString != null)
    {
      // settings may still be null at this point. The loop stops at the first failing item, so
      // later items are never added.
      foreach (var h in Services.ETrade.ETradeAuthService.GetHealthCheckItems(settings, dbConnectionString))
      {
        checks.Add(h);
        if (!h.Passed)
          return new HealthCheckResult(STATUS_SERVICE_UNAVAILABLE, h.Detail, checks);
      }
    }

    // Reached only when every check that ran has passed; checks 3 and 4 are left out of the list
    // when their conditions are not met.
    return new HealthCheckResult(STATUS_OK, "All exchange health checks passed.", checks);
  }

  public sealed record HealthCheckResult(
      string Status,
      string Message,
      IReadOnlyList<HealthCheckItem> Checks);

  public sealed record HealthCheckItem(string Name, bool Passed, string Detail);
}
