/*
 * Factory contract that hands out a logger for a given name.
 */
namespace VallaLio.Seed.Logging
{
    public interface ILoggerProvider
    {
        ILogger Create(string loggerName);
    }
}
