using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using System.Text.Json.Serialization;
using System.Text.Json;
using MelriVel.Services;

namespace MelriVel.Data;

/// <summary>
/// One row per bot per round, holding the prediction, the action taken and the fill; enum-valued
/// fields are stored as their long values.
/// </summary>
public class TradeBotHistory
{
  protected const string TABLE_NAME = "TradeBotHistory"; internal static string TableName => TABLE_NAME;
  /// <summary>
  /// Persisted through Action as a long, so reordering or inserting members changes the meaning of
  /// stored rows.
  /// </summary>
  public enum eAction { Watching, Purchase, Hodl, Sell, Swap };
  /// <summary>
  /// Why an automated auto-trade sell ran (persisted to TradeBotHistory.SellReason).
  /// </summary>
  public enum eSellReason { None, Delisted, CatastrophicStop, PreserveGains, PredictionDrop, Stagnation, TrailingStop, SessionStopped };
  public long Id { get; set; }
  public long TradeBotId { get; set; }
  public long Round { get; set; }
  public long OpenTime { get; set; }
  public decimal FutureValue { get; set; }
  public decimal PredictedValue { get; set; }
  public decimal ActualValue { get; set; }
  public long Action { get; set; }
  public decimal TransactionAmount { get; set; }
  public decimal AssetValue { get; set; }
  public decimal Profit { get; set; }
  public decimal PurchasePrice { get; set; }
  public decimal FeePaid { get; set; }
  public decimal FillPrice { get; set; }
  /// <summary>Micro-bps risk margin used at recommendation time (learning attribution; 0 on amendment/older rows).</summary>
  public long RiskBpsUsed { get; set; }
  /// <summary>Log-mode completed hold span in trades rounds.</summary>
  public long HoldRounds { get; set; }
  /// <summary>Persisted <see cref="eSellReason"/> for automated sells.</summary>
  public long SellReason { get; set; }
  /// <summary>Historical prediction hit-rate signal (0..1) mirrored from bot state; 0 when not yet computed.</summary>
  public decimal PredictionAccuracy { get; set; }
  public string Symbol { get; set; } = string.Empty; // value used for all internal calculations
  public string SymbolAlt { get; set; } = string.Empty; // value to be displayed for UI
  public string MarketRegime { get; set; } = string.Empty;
  /// <summary>Human-readable lifecycle detail.</summary>
  public string Note { get; set; } = string.Empty;
  /// <summary>Client idempotency / operation UUID. Empty only for legacy automatic fills.</summary>
  public string ApplicationKey { get; set; } = string.Empty;
  public static void Init(string connectionString)
  {
    // The Id = 0 instance returned from this callback is a placeholder; Init only ensures the
    // table, columns and indexes.
    MelriVelage.EnityStoreCallBackResult<TradeBotHistory>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
    {
      col.Init();
      // Columns added after the table first shipped are backfilled here with defaults, so older
      // databases read as 0 or empty instead of failing.
      MelriVelage.EnsureColumnExists(TABLE_NAME, "FeePaid", "REAL", "0", connectionString);
      MelriVelage.EnsureColumnExists(TABLE_NAME, "FillPrice", "REAL", "0", connectionString);
      MelriVelage.EnsureColumnExists(TABLE_NAME, "MarketRegime", "TEXT", "''", connectionString);
      MelriVelage.EnsureColumnExists(TABLE_NAME, "RiskBpsUsed", "INTEGER", "0", connectionString);
      MelriVelage.EnsureColumnExists(TABLE_NAME, "Note", "TEXT", "''", connectionString);
      MelriVelage.EnsureColumnExists(TABLE_NAME, "ApplicationKey", "TEXT", "''", connectionString);
      col.EnsureIndex(
        "CREATE INDEX IF NOT EXISTS idx_TradeBotHistory_tradebotid_round ON TradeBotHistory( tradebotid, round )");
      // Unique index over the non-empty keys: a given operation can record its fill exactly once.
      // Legacy rows (empty key) are exempt and may duplicate.
      col.EnsureIndex(
        "CREATE UNIQUE INDEX IF NOT EXISTS idx_TradeBotHistory_ApplicationKey ON TradeBotHistory(ApplicationKey) WHERE ApplicationKey != ''");
      return new TradeBotHistory() { Id = 0 };
    });
  }
  /// <summary>
  /// Add (hasId = false) or Update (hasId = true) info for a specific
  /// Trade bot history.
  /// </summary>
  /// <param name="bot">
  /// Info about bot history to be managed
  /// </param>
  /// <returns>True when the Trade History was stored</returns>
  /// <exception cref="Exception">Throws exception when Symbol is invalid, or TradeBotId is invalid</exception>
  public static bool Save(TradeBotHistory bot, string connectionString)
  {
    // Bot symbol indicates no internal processing was done
    // TradeBotId indicates bot that produced the data is not valid
    if(string.IsNullOrEmpty(bot.Symbol) || bot.TradeBotId < 1)
    {
      throw new Exception("Invalid Trade History for Bot");
    }
    return MelriVelage.EnitySave<TradeBotHistory>(bot, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy());
  }
  /// <summary>Insert a row that carries a client operation key, or overwrite the one stored under that key.
  /// If no row carries the key yet this behaves exactly like <see cref="Save"/>.</summary>
  /// <exception cref="Exception">Thrown when the symbol is empty or <see cref="TradeBotId"/> is invalid.</exception>
  public static bool SaveByApplicationKey(TradeBotHistory row, string connectionString)
  {
    if (string.IsNullOrEmpty(row.Symbol) || row.TradeBotId < 1)
    {
      throw new Exception("Invalid Trade History for Bot");
    }
    if (!string.IsNullOrEmpty(row.ApplicationKey))
    {
      // Look up the prior Id and reuse it so the stored row is overwritten rather than duplicated.
      //
      // A session database created before ApplicationKey existed has no such column, so the lookup fails.
      // Only that missing-column condition falls through to the plain save (without de-duplication);
      // any other database fault still propagates.
      try
      {
        List<TradeBotHistory>? pre = MelriVelage.EnityStoreCallBackListResult<TradeBotHistory>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
        {
          Dictionary<string, object> kp = new() { { "k", row.ApplicationKey } };
          return col.Query("WHERE ApplicationKey = @k", kp);
        });
        if (pre != null && pre.Count > 0)
        {
          // Reusing the stored Id makes the save below update that row; without it the unique
          // ApplicationKey index would reject a second insert of the same key.
          row.Id = pre[0].Id;
        }
      }
      catch (SqliteException ex) when (MelriVelage.IsMissingColumn(ex))
      {
        MelriVelage.Logger?.LogWarning(
          $"TradeBotHistory: session database predates ApplicationKey; writing recovered-fill row for bot {row.TradeBotId} without idempotency de-duplication.");
      }
    }
    return MelriVelage.EnitySave<TradeBotHistory>(row, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy());
  }
  /// <summary>
  /// Replaces an existing Trade History log, identified by the same TradeBotId and Round
  /// </summary>
  /// <param name="bot"> Contains the updated Trade History for a Bot, the result of Save should yield the same
  /// Id that is sent for the Bot parameter.  The TradeBotId and Round parameters may be updated, but should only
  /// be updated in very interesting scenarios</param>
  /// <returns>True when the record was stored.</returns>
  /// <exception cref="Exception">When no TradeBotId or Symbol are provided an exception is thrown to indicate
  /// a totally invalid call to the function</exception>
  public static bool Replace(TradeBotHistory bot, string connectionString)
  {
    // Bot symbol indicates no internal processing was done
    // TradeBotId indicates bot that produced the data is not valid
    if (string.IsNullOrEmpty(bot.Symbol) || bot.TradeBotId < 1)
    {
      throw new Exception("Invalid replace info for Trade History for Bot");
    }
    // Queries every row with the same TradeBotId and Round; when the Id is unset, the first match
    // supplies it so the save below overwrites that row.
    MelriVelage.EnityStoreCallBackListResult<TradeBotHistory>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
    {
      Dictionary<string, object> searchParams = new()
      {
        { "TradeBotId", bot.TradeBotId },
        { "Round", bot.Round }
      };
      List<TradeBotHistory> results = col.Query("WHERE TradeBotId = @TradeBotId AND round = @Round", searchParams, (rdr) =>
      {
        return col.FromDataReader(rdr);
      });
      if (bot.Id == 0 && results != null && results.Count > 0)
      {
        bot.Id = results[0].Id;
      }
      return results;
    });
    // The row is written once here, and this result is the one returned.
    return MelriVelage.EnitySave<TradeBotHistory>(bot, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy());
  }
  /// <summary>
  /// Get the all historical trade data for the requested Trade Bot Ids.  This data can be massive,
  /// and could use pagination
  /// </summary>
  /// <returns></returns>
  public static List<TradeBotHistory> GetAll(string connectionString)
  {
    // Sorted by bot and round so each bot's history comes out as one contiguous, chronological
    // block; the whole table is loaded in one call.
    return MelriVelage.EnityStoreCallBackListResult<TradeBotHistory>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
    {
      return col.Query("ORDER BY TradeBotId, round");
    });
  }
  /// <summary>
  /// Get trades for a specific bot
  /// </summary>
  public static List<TradeBotHistory> GetAllForBot(long tradeBotId, string connectionString)
  {
    return MelriVelage.EnityStoreCallBackListResult<TradeBotHistory>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
    {
      Dictionary<string, object> searchParams = new()
      {
        { "TradeBotId", tradeBotId }
      };
      return col.Query("WHERE TradeBotId = @TradeBotId ORDER BY Round", searchParams);
    });
  }

  /// <summary>
  /// The <paramref name="historyLimit"/> most recent trade rows for predictor context, returned in ascending Round then Id order.
  /// </summary>
  public static List<TradeBotHistory> GetLatestForBot(long tradeBotId, int historyLimit, string connectionString)
  {
    // A zero or negative LIMIT would return nothing or be read by SQLite as no limit, so it is
    // rejected up front.
    if (historyLimit <= 0)
    {
      throw new ArgumentOutOfRangeException(nameof(historyLimit), "History limit must be positive.");
    }
    // Round then Id give a total order, so rows sharing a Round are selected and returned deterministically.
    List<TradeBotHistory>? rows = MelriVelage.EnityStoreCallBackListResult<TradeBotHistory>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
    {
      Dictionary<string, object> searchParams = new()
      {
        { "TradeBotId", tradeBotId },
        { "HistoryLimit", historyLimit }
      };
      // Descending order with LIMIT selects the newest rows; for example, with a limit of 3 and
      // rounds 1 to 10 it picks rounds 10, 9 and 8.
      return col.Query("WHERE TradeBotId = @TradeBotId ORDER BY Round DESC, Id DESC LIMIT @HistoryLimit", searchParams);
    });
    // Flips the newest-first selection back to ascending, so the example above returns rounds 8,
    // 9, 10; a null result becomes an empty list.
    return (rows ?? new List<TradeBotHistory>()).OrderBy(row => row.Round).ThenBy(row => row.Id).ToList();
  }
  /// <summary>
  /// Remove all Trade bot history data from the DB file.
  /// </summary>
  /// <returns></returns>
  public static void Clear(string connectionString)
  {
    MelriVelage.EnityStoreCallBackListResult<TradeBotHistory>(TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), (col) =>
    {
      col.DeleteAll();
      // The callback helper needs a list result, so an empty one is returned after every row is
      // deleted.
      return new List<TradeBotHistory>();  //This is a surrogate for void return type
    });
  }


  public static bool InsertBulk(List<TradeBotHistory> records, string connectionString)
  {
    // Records are passed straight through with no Symbol or TradeBotId checks, unlike Save and
    // SaveByApplicationKey.
    return MelriVelage.EnityInsertBulk(records, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), false);
  }
}
