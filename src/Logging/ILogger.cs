/*
 * Defines the logging contract: five severity methods taking a message and optional string data,
 * an Error overload for exceptions, and paired process calls where BeginProcess returns a
 * LogProcess that callers pass back to EndProcess, or pass as the parent of a nested process.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace VallaLio.Seed.Logging
{
    public interface ILogger
    {
        void Info(string message, IDictionary<string, string> data = null);

        void Warning(string message, IDictionary<string, string> data = null);

        void Error(string message, IDictionary<string, string> data = null);

        void Error(Exception ex, IDictionary<string, string> data = null);

        void Critical(string message, IDictionary<string, string> data = null);

        void Verbose(string message, IDictionary<string, string> data = null);

        LogProcess BeginProcess(string name, IDictionary<string, string> args = null, LogProcess parent = null);

        LogProcess BeginProcess(MethodBase method, IDictionary<string, string> args = null, LogProcess parent = null);

        void EndProcess(LogProcess process, IDictionary<string, string> data = null);
    }
}
