/*
 * Starts one stand-in on 127.0.0.1: "sql PORT DATAFILE" for SQL Server or "middleware PORT
 * DATAFILE" for the middleware web API.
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
            if (args[0] == "sql")
                new SqlServer(port, args[2]).Run();
            else
                new MiddlewareServer(port, args[2]).Run();
        }
    }
}
