using System;

namespace MelriVel.Data
{

   public class OrderReciept
   {

      /// <summary>
      /// Collection name shared by Save, Delete and GetAll, so renaming it hides every receipt
      /// already stored under the old name.
      /// </summary>
      protected const string TABLE_NAME = "OrderReciepts";

      public int Id { get; set; }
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

      /// <summary>
      /// ClientOrderId and CummulativeQuoteQty are not set here and start as null.
      /// </summary>
      public OrderReciept()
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

      public static bool Save(OrderReciept reciept, string connectionName)
      {
         // Symbol is the one required field; a null or empty one throws before anything is
         // written.
         if (string.IsNullOrEmpty(reciept.Symbol))
         {
            throw new Exception("Invalid reciept, what symbol.");
         }
         return Services.MelriVelage.EnitySave(reciept, OrderReciept.TABLE_NAME, connectionName, Services.MelriVelage.GetDefaultPolicy());
      }

      public static bool Delete(OrderReciept reciept, string connectionName)
      {
         // Stored receipts have an Id of 1 or more, so 0 or less means the receipt was never
         // saved.
         if (reciept.Id < 1)
         {
            throw new Exception("Invalid reciept, it cannot be deleted.");
         }
         Services.MelriVelage.EnityStoreCallBackResult<OrderReciept>(OrderReciept.TABLE_NAME, connectionName, Services.MelriVelage.GetDefaultPolicy(),
            (col) => {
               col.DeleteMany(g => g.Id == reciept.Id);
               // Id is reset to 0 so the instance no longer counts as stored and a second Delete
               // call throws.
               reciept.Id = 0;
               return reciept;
            });
         return true;
      }

      public static System.Collections.Generic.List<OrderReciept> GetAll(string connectionName)
      {
         return Services.MelriVelage.EnityStoreCallBackListResult<OrderReciept>(OrderReciept.TABLE_NAME, connectionName, Services.MelriVelage.GetDefaultPolicy(), col => {
            // OrderId is a string, so the sort is by text: "10" comes before "9".
            return col.Query().OrderBy(b => b.OrderId, 1).ToList();
         });
      }

   }

}
