/*
 * Keeps the order receipts of the bots in the OrderReciepts table: a receipt holds the broker's
 * answer to an order as text fields, plus the state of its reconciliation. Init creates the table
 * and the index that the reconciliation query uses. Save and SaveAssigningId write a receipt,
 * Delete removes one, and the two list methods read receipts back.
 */
using System;

namespace MelriVel.Data
{

   public class OrderReceipt
   {

      protected const string TABLE_NAME = "OrderReciepts";
      internal static string TableName => TABLE_NAME;

      public long Id { get; set; }
      public string Status { get; set; }
      public string Symbol { get; set; }
      public string OrderId { get; set; }
      public string ClientOrderId { get; set; }
      public string Price { get; set; }
      public string OrigQty { get; set; }
      public string ExecutedQty { get; set; }
      public string CummulativeQuoteQty { get; set; }
      public string OrderType { get; set; }
      public string OrderSide { get; set; }
      public DateTime OrderDateTime { get; set; }
      public long BotId { get; set; }
      public string Market { get; set; } = string.Empty;
      /// <summary>The live-order intent this order carries out (its client order id), and its kind.</summary>
      public string IntentId { get; set; } = string.Empty;
      public string IntentKind { get; set; } = string.Empty;
      public string ReconciliationState { get; set; } = string.Empty;
      public bool ReconciliationComplete { get; set; }
      public string FailureReason { get; set; } = string.Empty;
      public long LastCheckedUtcTicks { get; set; }
      public long BrokerUpdatedUtcTicks { get; set; }
      public string AppliedExecutedQty { get; set; } = string.Empty;
      public string AppliedCumulativeQuoteQty { get; set; } = string.Empty;
      public bool AppliedToBot { get; set; }
      public decimal AppliedRealizedPnl { get; set; }
      public bool CountedAsWin { get; set; }

      /// <summary>
      /// ClientOrderId and CummulativeQuoteQty are not set here, so they start as null, unlike the
      /// other text fields.
      /// </summary>
      public OrderReceipt()
      {
         this.Id = 0;
         this.Status = string.Empty;
         this.Symbol = string.Empty;
         this.Price = string.Empty;
         this.OrigQty = string.Empty;
         this.ExecutedQty = string.Empty;
         this.OrderType = string.Empty;
         this.OrderSide = string.Empty;
         this.OrderId = "";
      }

      public static void Init(string connectionName)
      {
         Services.MelriVelage.EnityStoreCallBackResult<OrderReceipt>(TABLE_NAME, connectionName, Services.MelriVelage.GetDefaultPolicy(), (col) =>
         {
            col.Init();
            // The index on (ReconciliationComplete, Id) matches the filter and ordering of
            // GetLiveOrderReconciliationCandidates; IF NOT EXISTS lets Init run again without
            // error.
            col.EnsureIndex("CREATE INDEX IF NOT EXISTS idx_OrderReciepts_reconciliation ON OrderReciepts( ReconciliationComplete, Id )");
            return new OrderReceipt();
         });
      }

      /// <summary>Saves the receipt; a new one gets its Id. Answers false instead of throwing.</summary>
      public static bool SaveAssigningId(OrderReceipt receipt, string connectionName)
      {
         try
         {
            // Both conditions are needed: a save that reports success but leaves Id at 0 still
            // counts as failure, and the exception Save throws for an empty Symbol becomes false.
            return Save(receipt, connectionName) && receipt.Id > 0;
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>Receipts whose broker outcome is not settled yet, oldest first: those with a venue
      /// order id and the intents that never got one.</summary>
      public static System.Collections.Generic.List<OrderReceipt> GetLiveOrderReconciliationCandidates(string connectionName)
      {
         // A receipt with both OrderId and IntentId empty is never returned, even while its
         // ReconciliationComplete is 0.
         return Services.MelriVelage.EnityStoreCallBackListResult<OrderReceipt>(TABLE_NAME, connectionName, Services.MelriVelage.GetDefaultPolicy(), col =>
            col.Query("WHERE ReconciliationComplete = 0 AND (OrderId != '' OR IntentId != '') ORDER BY Id"));
      }

      public static bool Save(OrderReceipt reciept, string connectionName)
      {
         // Only Symbol is checked; an empty or null Symbol throws before anything is written.
         if (string.IsNullOrEmpty(reciept.Symbol))
         {
            throw new Exception("Invalid reciept, what symbol.");
         }
         return Services.MelriVelage.EnitySave(reciept, OrderReceipt.TABLE_NAME, connectionName, Services.MelriVelage.GetDefaultPolicy());
      }

      public static bool Delete(OrderReceipt reciept, string connectionName)
      {
         // An Id below 1 has no row to point at, so the call throws instead.
         if (reciept.Id < 1)
         {
            throw new Exception("Invalid reciept, it cannot be deleted.");
         }
         Services.MelriVelage.EnityStoreCallBackResult<OrderReceipt>(OrderReceipt.TABLE_NAME, connectionName, Services.MelriVelage.GetDefaultPolicy(),
            (col) => {
               col.DeleteById(reciept.Id);
               // The caller's object loses the deleted row's id, so it no longer points at that
               // row.
               reciept.Id = 0;
               return reciept;
            });
         // The result is always true once no exception escapes; it does not tell whether a row
         // with that id existed.
         return true;
      }

      public static System.Collections.Generic.List<OrderReceipt> GetAll(string connectionName)
      {
         return Services.MelriVelage.EnityStoreCallBackListResult<OrderReceipt>(OrderReceipt.TABLE_NAME, connectionName, Services.MelriVelage.GetDefaultPolicy(), col => {
            // OrderId is a string, so the rows come back in text order: "10" sorts before "9".
            return col.Query("ORDER BY OrderId");
         });
      }

   }

}
