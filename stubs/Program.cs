/*
 * Starts one stand-in on 127.0.0.1: "sql PORT DATAFILE" for SQL Server.
 */
using System;

namespace Stubs
{
    public class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[1]);
            Console.WriteLine("Serving " + args[0] + " on 127.0.0.1:" + port + " from " + args[2]);
            new SqlServer(port, args[2]).Run();
        }
    }
}
