/*
 * Shows the logging API end to end: a provider builds a named logger, which writes an
 * informational event with the user name, then opens a process for this method with a nested
 * child, logs a caught exception, and closes the child before its parent.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using VallaLio.Seed.Logging;
using VallaLio.Seed.Logging.TraceSource;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            ILoggerProvider provider = new TraceSourceLoggerProvider();
            var logger = provider.Create("Example");

            logger.Info("Example started", new Dictionary<string, string> { ["User"] = Environment.UserName });

            var process = logger.BeginProcess(MethodBase.GetCurrentMethod(), new Dictionary<string, string> { ["Orders"] = "3" });
            var child = logger.BeginProcess("LoadOrders", parent: process);
            try
            {
                throw new InvalidOperationException("No orders to load");
            }
            catch (InvalidOperationException ex)
            {
                logger.Error(ex);
            }

            logger.EndProcess(child);
            logger.EndProcess(process);
        }
    }
}
