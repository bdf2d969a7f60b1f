/*
 * JSON body for the redeem, status and cancel calls, filled by Tender from Request.
 */
namespace MPesa
{
   public class RequestAPI
    {
        public Customer customer { get; set; }
        public string billId { get; set; }
        public  double amount { get; set; }
        public string machineName { get; set; }
        public string operatorName { get; set; }
        public string otp { get; set; }
    }
}
