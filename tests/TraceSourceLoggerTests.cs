/*
 * Checks the trace source logger by reading back the XML events its listener writes to
 * logger_*.svclog files. Each test gets a fresh correlation activity id, and Events keeps only
 * records tagged with the current one, so tests sharing log files see only their own events. The
 * tests pin down logger caching by name, event types and per-activity ids, the XML data fragment,
 * process start and stop records, and that blank messages are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace VallaLio.Seed.Logging.TraceSource.Tests
{
    public class TraceSourceLoggerTests
    {
        private readonly ILogger logger = new TraceSourceLoggerProvider().Create("TestLogger");

        /// <summary>
        /// xUnit builds a new instance per test, so this gives every test its own activity and its
        /// event ids start at 1.
        /// </summary>
        public TraceSourceLoggerTests()
        {
            Trace.CorrelationManager.ActivityId = Guid.NewGuid();
        }

        [Fact]
        public void CreateGivesOneLoggerForANameInAnyCaseWritingToItsSource()
        {
            // Create caches one logger per name, matching names without regard to case.
            Assert.Same(logger, new TraceSourceLoggerProvider().Create("testlogger"));
            Assert.NotSame(logger, new TraceSourceLoggerProvider().Create("OtherLogger"));

            logger.Info("hello");

            Assert.Equal("hello", Events().Single().Message);
        }

        [Fact]
        public void EachLevelWritesOneEventOfItsTypeWithCountingIdsAndData()
        {
            logger.Info("info", new Dictionary<string, string> { ["Key"] = "Value" });
            logger.Warning("warning");
            logger.Error("error");
            logger.Critical("critical");
            logger.Verbose("verbose");

            var events = Events();
            Assert.Equal(new[] { "Information", "Warning", "Error", "Critical", "Verbose" }, events.Select(e => e.Type));
            // Event ids count up from 1 per activity across all levels.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, events.Select(e => e.Id));
            // Data is appended to the message after a newline as XML, each key an element under
            // Data.
            Assert.Equal("info" + Environment.NewLine + "<TraceSourceLogger><Data><Key>Value</Key></Data></TraceSourceLogger>", events[0].Message);
            Assert.Equal("warning", events[1].Message);
        }

        [Fact]
        public void ErrorWithExceptionWritesItsWholeText()
        {
            try
            {
                throw new InvalidOperationException("outer", new ArgumentException("inner"));
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            var error = Events().Single();
            Assert.Equal("Error", error.Type);
            Assert.StartsWith("System.InvalidOperationException: outer", error.Message);
            Assert.Contains("System.ArgumentException: inner", error.Message);
            Assert.Contains(nameof(ErrorWithExceptionWritesItsWholeText), error.Message);
        }

        [Fact]
        public void ProcessWritesStartAndStopWithTimingParentAndArgs()
        {
            var parent = logger.BeginProcess(MethodBase.GetCurrentMethod());
            var child = logger.BeginProcess("Child", new Dictionary<string, string> { ["Arg Name"] = "1" }, parent);
            var given = new Dictionary<string, string> { ["Row Count"] = "2", ["Id"] = "mine" };
            // Passing a dictionary with its own Id key shows the caller's map stays unchanged at
            // two entries while the written Id is the process id.
            logger.EndProcess(child, given);
            Assert.Equal(2, given.Count);

            var events = Events();
            Assert.Equal(new[] { "Start", "Start", "Stop" }, events.Select(e => e.Type));
            Assert.Equal(GetType().FullName + "." + nameof(ProcessWritesStartAndStopWithTimingParentAndArgs), events[0].Message);
            Assert.Equal("Child", events[1].Message);

            var stop = events[2].Message.Split(new[] { Environment.NewLine }, 2, StringSplitOptions.None);
            Assert.Equal("Child", stop[0]);
            var fragment = XElement.Parse(stop[1]);
            var data = fragment.Element("Data");
            // Caller data comes first with spaces encoded as _x0020_, then timing and parent
            // fields; the given Id keeps its place but takes the child's id.
            Assert.Equal(new[] { "Row_x0020_Count", "Id", "BeginOn", "EndOn", "Elapsed", "ParentId" }, data.Elements().Select(e => e.Name.LocalName));
            Assert.Equal(child.Id.ToString(), data.Element("Id").Value);
            // BeginOn must round-trip to the stored UTC begin time.
            Assert.Equal(child.BeginOn, DateTime.Parse(data.Element("BeginOn").Value).ToUniversalTime());
            Assert.Matches("^[0-9]+ms$", data.Element("Elapsed").Value);
            Assert.Equal(parent.Id.ToString(), data.Element("ParentId").Value);
            Assert.Equal("<Args><Arg_x0020_Name>1</Arg_x0020_Name></Args>", fragment.Element("Args").ToString(SaveOptions.DisableFormatting));
        }

        [Fact]
        public void BlankMessagesWriteNothing()
        {
            foreach (var blank in new[] { null, "", "  " })
            {
                logger.Info(blank);
                logger.Warning(blank);
                logger.Error(blank);
                logger.Critical(blank);
                logger.Verbose(blank);
            }

            logger.Info("after");

            // The fifteen blank calls consume no ids, so the one real event is number 1.
            Assert.Equal(1, Events().Single().Id);
        }

        [Fact]
        public void EventIdsCountPerActivity()
        {
            var first = Trace.CorrelationManager.ActivityId;
            logger.Info("first");
            Trace.CorrelationManager.ActivityId = Guid.NewGuid();
            logger.Info("second");
            Trace.CorrelationManager.ActivityId = first;
            // Returning to the first activity continues its counter, so third gets id 2 and
            // second, under another activity, is filtered out.
            logger.Info("third");

            Assert.Equal(new[] { 1, 2 }, Events().Select(e => e.Id));
        }

        private static List<(string Type, int Id, string Message)> Events()
        {
            var activity = Trace.CorrelationManager.ActivityId.ToString("B");
            var logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            // Each file holds a series of events with no single root, so its text is wrapped in a
            // Log element before parsing; each event's descendants are keyed by local name, and
            // activity ids are compared in the braced B format.
            return Directory.GetFiles(logs, "logger_*.svclog")
                .SelectMany(file => XElement.Parse("<Log>" + ReadShared(file) + "</Log>").Elements())
                .Select(e => e.Descendants().ToDictionary(d => d.Name.LocalName))
                .Where(e => (string)e["Correlation"].Attribute("ActivityID") == activity)
                .Select(e => ((string)e["SubType"].Attribute("Name"), (int)e["EventID"], e["ApplicationData"].Value))
                .ToList();
        }

        private static string ReadShared(string file)
        {
            // ReadWrite sharing lets the file be read while the listener still has it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
