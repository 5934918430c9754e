/*
 * Records one logged unit of work: name, arguments, parent, a new Guid id and the UTC creation
 * time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace VallaLio.Seed.Logging
{
    public class LogProcess
    {
        public LogProcess(string name, IDictionary<string, string> args, LogProcess parent)
        {
            Name = name;
            Args = args;
            Parent = parent;
        }

        /// <summary>
        /// Builds the name as declaring type full name plus dot plus method name; a null declaring
        /// type leaves a leading dot.
        /// </summary>
        public LogProcess(MethodBase method, IDictionary<string, string> args, LogProcess parent)
            : this($"{method.DeclaringType?.FullName}.{method.Name}", args, parent)
        {
        }

        public string Name { get; }

        public Guid Id { get; } = Guid.NewGuid();

        public DateTime BeginOn { get; } = DateTime.UtcNow;

        public IDictionary<string, string> Args { get; }

        public LogProcess Parent { get; }
    }
}
