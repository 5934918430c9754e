/*
 * Hands out one TraceSourceLogger per name, matched ignoring case, from a static bag shared by all
 * provider instances, so repeated Create calls for a name return the same logger.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace VallaLio.Seed.Logging.TraceSource
{
    public class TraceSourceLoggerProvider : ILoggerProvider
    {
        private static readonly object SyncRoot = new Object();
        private static ConcurrentBag<TraceSourceLogger> loggers = new ConcurrentBag<TraceSourceLogger>();

        public ILogger Create(string loggerName)
        {
            return GetOrAdd(loggerName);
        }

        private static ILogger GetOrAdd(string loggerName)
        {
            lock (SyncRoot)
            {
                // Lookup and add run under one lock, so two threads cannot both create a logger
                // for the same name.
                var result = loggers.FirstOrDefault(r => r.GetName().Equals(loggerName, StringComparison.InvariantCultureIgnoreCase));
                if (result == null)
                {
                    result = new TraceSourceLogger(loggerName);
                    loggers.Add(result);
                }

                return result;
            }
        }
    }
}
