/*
 * Keeps each bot's indicator links (bot id, indicator id, factor text) in the TradeBotIndicators
 * table through the MelriVelage entity helpers. Init creates the table and a (BotId, IndicatorId)
 * index, which the per-bot reads filter and sort on. Rows are written by a validated Create, by
 * Save, by bulk insert, or by SaveAllForBot, which swaps a bot's whole set inside one transaction
 * and then reads it back.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using MelriVel.Services;

namespace MelriVel.Data;

public class TradeBotIndicator
{
  protected const string TABLE_NAME = "TradeBotIndicators";
  public long Id { get; set; }
  public long BotId { get; set; } = 0;
  public long IndicatorId { get; set; } = 0;
  public string IndicatorFactor { get; set; } = string.Empty;
  public TradeBotIndicator()
  {
    Id = 0;
    BotId = 0;
    IndicatorId = 0;
    IndicatorFactor = string.Empty;
  }
  public static void Init(string connectionName)
  {
    MelriVelage.EnityStoreCallBackResult<TradeBotIndicator>(TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), (col) =>
    {
      col.Init();
      // The index columns match the BotId filter and the IndicatorId ordering used by GetAllForBot
      // and GetAll.
      col.EnsureIndex(
        "CREATE INDEX IF NOT EXISTS idx_TradeBotIndicators_bot ON TradeBotIndicators( BotId, IndicatorId )");
      return new TradeBotIndicator() { Id = 0 };
    });
  }
  /// <summary>
  /// Add (no Id) or Update (Id > 0) specific tradebot indicator
  /// </summary>
  /// <param name="ind"></param>
  /// <param name="connectionName"></param>
  /// <returns></returns>
  /// <exception cref="Exception"></exception>
  public static int Create(TradeBotIndicator ind, string connectionName)
  {
    // A zero IndicatorId or BotId counts as unset, so such rows and rows with an empty factor are
    // refused before the insert runs.
    if (string.IsNullOrEmpty(ind.IndicatorFactor) || ind.IndicatorId == 0 || ind.BotId == 0)
    {
      throw new Exception("Invalid Ticker Data");
    }
    // The store returns the new key as a long, and it is narrowed to int for the caller.
    return (int)MelriVelage.EnityInsert<TradeBotIndicator>(ind, TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), true);
  }
  public static bool Save(TradeBotIndicator ind, string connectionName)
  {
    return MelriVelage.EnitySave<TradeBotIndicator>(ind, TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy());
  }
  public static List<TradeBotIndicator> GetAllForBot(long BotId, string connectionName)
  {
    return MelriVelage.EnityStoreCallBackListResult<TradeBotIndicator>(TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), (col) =>
    {
      Dictionary<string, object> searchParams = new()
      {
        { "BotId", BotId }
      };
      return col.Query("WHERE BotId = @BotId ORDER BY IndicatorId", searchParams);
    });
  }
  public static List<TradeBotIndicator> GetAll(string connectionName)
  {
    return MelriVelage.EnityStoreCallBackListResult<TradeBotIndicator>(TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), (col) =>
    {
      return col.Query("ORDER BY BotId, IndicatorId");
    });
  }
  public static bool InsertBulk(List<TradeBotIndicator> records, string connectionName)
  {
    return MelriVelage.EnityInsertBulk(records, TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), false);
  }

  /// <summary>
  /// Effectively replace indicators for the given trade bot, delete then re-add
  /// </summary>
  public static List<TradeBotIndicator> SaveAllForBot(long BotId, List<TradeBotIndicator> botIndicators, string connectionName)
  {
    // Ids below 1 are refused before any delete happens, so an invalid call cannot remove rows.
    if (BotId < 1)
    {
      throw new Exception("Invalid Bot, an Id is required.");
    }
    // Delete and re-add run in one transaction, so a re-add that throws leaves the previous rows
    // in place.
    MelriVelage.RunInTransaction(connectionName, tx =>
    {
      // Every row for the bot is removed first, so indicators left out of botIndicators are
      // dropped; an empty list leaves the bot with none.
      tx.Delete(TABLE_NAME, "WHERE BotId = @BotId", new Dictionary<string, object> { { "BotId", BotId } });
      foreach (var indicator in botIndicators)
      {
        tx.Upsert(indicator, TABLE_NAME);
      }
    });
    // The set is read back from the store after the transaction, ordered by IndicatorId, rather
    // than returning the passed list.
    return GetAllForBot(BotId, connectionName);
  }
  /// <summary>
  /// Delete the tradebot indicator
  /// </summary>
  public static List<TradeBotIndicator> DeleteAllForBot(long BotId, string connectionName)
  {
    if (BotId < 1)
    {
      throw new Exception("Invalid Bot, an Id is required.");
    }
    return MelriVelage.EnityStoreCallBackListResult<TradeBotIndicator>(TABLE_NAME, connectionName, MelriVelage.GetDefaultPolicy(), (col) =>
    {
      // The returned list is always empty; it only satisfies the callback's list return type.
      col.DeleteWhere("WHERE BotId = @BotId", new Microsoft.Data.Sqlite.SqliteParameter("@BotId", BotId));
      return new List<TradeBotIndicator>();
    });
  }
}
