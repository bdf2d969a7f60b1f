/*
 * Shape of the POS JSON that PerformTransaction deserializes. Tender reads Amount, billId and
 * customer to build API calls, while ProductName and isClientOffline configure the data layer
 * lookups.
 */
namespace MPesa
{
   public class Request
    {
        public string ProductName { get; set; }
        public string IntegrationType { get; set; }
        public string TxnType { get; set; }
        public string TxnId { get; set; }
        public string Pos_ref_no { get; set; }
        public string billId { get; set; }
        public string TxnTypeNo { get; set; }
        public string TxnMode { get; set; }
        /// <summary>
        /// Amount is text, and Tender parses it with double.Parse, treating null or empty as 0.0.
        /// </summary>
        public string Amount { get; set; }
        public string Trans_time { get; set; }
        public string TransactionMode { get; set; }
        public string TransactionType { get; set; }
        public string RefundId { get; set; }

        public bool isClientOffline { get; set; }
        public bool isTouchDevice { get; set; }

        public Customer customer { get; set; }
        public Clientdet clientdet { get; set; }
    }
}
