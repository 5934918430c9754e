/*
 * Sends log entries through a System.Diagnostics TraceSource named at construction. The level
 * methods drop blank messages and pass the rest to TraceInternal, which numbers each event per
 * correlation activity and appends any data and args to the message as an XML fragment.
 * BeginProcess emits a Start event for a new LogProcess. EndProcess emits the matching Stop event,
 * adding its id, begin and end times, elapsed time and parent id to the data.
 */
using VallaLio.Seed.Helper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml;

namespace VallaLio.Seed.Logging.TraceSource
{
    public class TraceSourceLogger : ILogger
    {
        private static readonly object SyncRoot = new Object();
        /// <summary>
        /// Shared by every logger instance and guarded by SyncRoot: the last event id per
        /// Trace.CorrelationManager.ActivityId. Events with no activity set all count under
        /// Guid.Empty.
        /// </summary>
        private static readonly Dictionary<Guid, int> eventCounter = new Dictionary<Guid, int>();

        private readonly System.Diagnostics.TraceSource source;

        public TraceSourceLogger(string nameSource)
        {
            source = new System.Diagnostics.TraceSource(nameSource);
        }

        public string GetName() => source.Name;

        public void Info(string message, IDictionary<string, string> data = null)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            TraceInternal(TraceEventType.Information, message, data);
        }

        public LogProcess BeginProcess(string name, IDictionary<string, string> args = null, LogProcess parent = null)
        {
            var process = new LogProcess(name, args, parent);
            TraceInternal(TraceEventType.Start, process.Name);
            return process;
        }

        public LogProcess BeginProcess(MethodBase method, IDictionary<string, string> args = null, LogProcess parent = null)
        {
            var process = new LogProcess(method, args, parent);
            TraceInternal(TraceEventType.Start, process.Name);
            return process;
        }

        /// <summary>
        /// Picks the largest unit whose value still exceeds 9, truncating at each step. For
        /// example, 9,999 ms stays 9999ms, and 12,345 ms gives 12s. 2,700,000 ms gives 2700 s, then
        /// 45mi, and 36,000,000 ms ends at 10h.
        /// </summary>
        private string GetElapsed(DateTimeOffset begin, DateTimeOffset end)
        {
            var diff = (int)(end - begin).TotalMilliseconds;

            var unit = "ms";
            var part = diff / 1000;
            if (part > 9)
            {
                diff = part;
                unit = "s";
                part = diff / 60;
                if (part > 9)
                {
                    diff = part;
                    unit = "mi";
                    part = diff / 60;
                    if (part > 9)
                    {
                        diff = part;
                        unit = "h";
                    }
                }
            }

            return $"{diff}{unit}";
        }

        public void EndProcess(LogProcess process, IDictionary<string, string> data = null)
        {
            var end = DateTime.UtcNow;

            if (data == null)
            {
                data = new Dictionary<string, string>();
            }
            else
            {
                // The caller's dictionary is copied so the fields added below never change it; any
                // caller keys named Id, BeginOn, EndOn, Elapsed or ParentId are overwritten.
                data = new Dictionary<string, string>(data);
            }

            data["Id"] = process.Id.ToString();
            data["BeginOn"] = process.BeginOn.ToString("o");
            data["EndOn"] = end.ToString("o");
            data["Elapsed"] = GetElapsed(process.BeginOn, end);
            // Null when the process has no parent.
            data["ParentId"] = process.Parent?.Id.ToString();

            // The data built here and the process's own Args go out as separate XML sections of
            // the Stop event.
            TraceInternal(TraceEventType.Stop, process.Name, data, process.Args);
        }

        public void Warning(string message, IDictionary<string, string> data = null)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            TraceInternal(TraceEventType.Warning, message, data);
        }

        public void Error(string message, IDictionary<string, string> data = null)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            TraceInternal(TraceEventType.Error, message, data);
        }

        public void Error(Exception ex, IDictionary<string, string> data = null)
        {
            // The exception is turned into text by ExceptionHelper.AsText and then goes through
            // the same blank-message check.
            Error(ExceptionHelper.AsText(ex), data);
        }

        public void Critical(string message, IDictionary<string, string> data = null)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            TraceInternal(TraceEventType.Critical, message, data);
        }

        public void Verbose(string message, IDictionary<string, string> data = null)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            TraceInternal(TraceEventType.Verbose, message, data);
        }

        /// <summary>
        /// With no data and no args the message is returned unchanged. Otherwise a line break
        /// follows the message, then one TraceSourceLogger element with Data and/or Args children.
        /// Keys pass through XmlConvert.EncodeLocalName, so a key such as Begin On becomes
        /// Begin_x0020_On; values are escaped by the writer.
        /// </summary>
        private static string ComposeMessage(string message, IDictionary<string, string> data = null, IDictionary<string, string> args = null)
        {
            var messageBuffer = new StringBuilder(message, 1024);
            if ((data == null || !data.Any()) && (args == null || !args.Any()))
            {
                return messageBuffer.ToString();
            }

            messageBuffer.AppendLine();

            // Fragment conformance writes the element without an XML declaration.
            var settings = new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment };

            using (var xml = XmlWriter.Create(messageBuffer, settings))
            {
                xml.WriteStartElement("TraceSourceLogger");

                if (data != null && data.Any())
                {
                    xml.WriteStartElement("Data");
                    foreach (var element in data)
                    {
                        xml.WriteElementString(XmlConvert.EncodeLocalName(element.Key), element.Value);
                    }
                    xml.WriteEndElement();
                }

                if (args != null && args.Any())
                {
                    xml.WriteStartElement("Args");
                    foreach (var element in args)
                    {
                        xml.WriteStartElement(XmlConvert.EncodeLocalName(element.Key));
                        xml.WriteString(element.Value);
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }

                xml.WriteEndElement();
                // Pushes any XML still buffered in the writer into messageBuffer before it is
                // read.
                xml.Flush();
            }

            return messageBuffer.ToString();
        }

        /// <summary>
        /// Reads, increments and stores the counter for the current activity under one lock, so ids
        /// within an activity run 1, 2, 3 across all loggers and threads.
        /// </summary>
        private static int IncEvent()
        {
            int eventId;
            lock (SyncRoot)
            {
                eventCounter.TryGetValue(Trace.CorrelationManager.ActivityId, out eventId);
                eventId++;
                eventCounter[Trace.CorrelationManager.ActivityId] = eventId;
            }

            return eventId;
        }

        private void TraceInternal(TraceEventType eventType, string message, IDictionary<string, string> data = null, IDictionary<string, string> args = null)
        {
            if (source == null)
            {
                return;
            }

            try
            {
                // The id is consumed even if the source's switch or listeners filter the event
                // out. A SecurityException raised while tracing is swallowed and the entry is
                // dropped.
                source.TraceEvent(eventType, IncEvent(), ComposeMessage(message, data, args));
            }
            catch (SecurityException)
            {
            }
        }
    }
}
