/*
 * Customer fields; Tender copies only mobile, cardNo and name into outgoing API requests.
 */
namespace MPesa
{
   public class Customer
    {
        public string mobile { get; set; }
        public string cardNo { get; set; }
        public string pin { get; set; }
        public string name { get; set; }
        public string vpa { get; set; }
    }
}
