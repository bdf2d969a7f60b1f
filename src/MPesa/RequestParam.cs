/*
 * Credentials that Service appends to each wallet URL as query parameters.
 */
namespace MPesa
{
  public  class RequestParam
    {
        public string serviceUserId { get; set; }
        public string passCode { get; set; }
        public string rootOrderNo { get; set; }
    }
}
