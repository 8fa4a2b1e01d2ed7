/*
 * Runs both jobs once through the library, with the settings in App.config, and prints how each
 * ended.
 */
using System;
using OrderStatusLib;

namespace Example
{
    public class Program
    {
        public static void Main()
        {
            Run("NSEOrderSatus", () => new OrderStatus().NSEOrderSatus());
            Run("NSESIPINSTDueReport", () => new OrderStatus().NSESIPINSTDueReport());
        }

        private static void Run(string job, Action action)
        {
            try
            {
                action();
                Console.WriteLine(job + " finished.");
            }
            catch (Exception ex)
            {
                Console.WriteLine(job + " failed: " + ex.Message);
                Environment.ExitCode = 1;
            }
        }
    }
}
