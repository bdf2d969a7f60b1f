/*
 * Holds the machine and operator names nested in Request.clientdet.
 */
namespace MPesa
{
    public class Clientdet
    {
        public string machineName { get; set; }
        public string operatorName { get; set; }
    }
}
