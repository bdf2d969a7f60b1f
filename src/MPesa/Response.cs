/*
 * Deserialized reply to wallet calls; Tender reads only status, checking code for "200" or "202"
 * and showing message.
 */
namespace MPesa
{
    public class Response
    {
        public Status status { get; set; }
        public Customer customer { get; set; }
        public string billId { get; set; }
        public double amount { get; set; }
        public double totalBalance { get; set; }
        public string machineName { get; set; }
        public string operatorName { get; set; }
    }
}
