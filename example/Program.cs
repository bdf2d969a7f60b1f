using System;
using System.IO;

namespace MpesaIntegration.Example
{
    // Plays the POS's part: reads the request file named on the command line, tenders it and prints the answer.
    public class Program
    {
        public static void Main(string[] args)
        {
            // args[0] must name a readable file; with no argument this throws
            // IndexOutOfRangeException.
            Console.WriteLine(new MPesa.MpesaIntegration().PerformTransaction(File.ReadAllText(args[0])));
        }
    }
}
