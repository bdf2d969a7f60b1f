/*
 * Result part of a Response; Tender compares code as a string.
 */
namespace MPesa
{
  public  class Status
    {
        public string code { get; set; }
        public string message { get; set; }
        public bool success { get; set; }
    }
}
