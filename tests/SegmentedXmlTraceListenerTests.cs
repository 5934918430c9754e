/*
 * Exercises the segmented XML trace listener against real files in the logs folder beside the test
 * binaries: numbered segments rolling at a size limit and resumed from the highest number, a
 * configuration error surfacing on first write, and a fallback name when the target file is
 * locked.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace VallaLio.Seed.Logging.TraceSource.Tests
{
    public class SegmentedXmlTraceListenerTests
    {
        private static readonly string Logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");

        [Fact]
        public void WritesNumberedFilesRollingPastMaxSizeAndCarriesOnFromTheHighest()
        {
            // Deletes earlier segments so numbering restarts at 0001.
            DeleteLogs("segmented_*");
            var source = new System.Diagnostics.TraceSource("Segmented");
            var listener = (SegmentedXmlTraceListener)source.Listeners["xml"];
            Assert.Equal(Path.Combine(Logs, "segmented_0001.svclog"), listener.CurrentTraceFileName);

            // Writes 300-character events until the listener switches away from segment 1; the cap
            // of 20 keeps a listener that never rolls from looping forever.
            for (var i = 0; i < 20 && listener.CurrentTraceFileName.EndsWith("_0001.svclog"); i++)
            {
                listener.TraceEvent(null, "Segmented", TraceEventType.Information, i, new string('x', 300));
            }

            // Traced through the source after the roll, so it must land in segment 2.
            source.TraceEvent(TraceEventType.Information, 99, "last");
            source.Close();

            Assert.Equal(new[] { "segmented_0001.svclog", "segmented_0002.svclog" }, Directory.GetFiles(Logs, "segmented_*").Select(Path.GetFileName).OrderBy(name => name));
            Assert.True(new FileInfo(Path.Combine(Logs, "segmented_0001.svclog")).Length > 1024);
            Assert.EndsWith("</E2ETraceEvent>", File.ReadAllText(Path.Combine(Logs, "segmented_0001.svclog")).TrimEnd());
            Assert.Contains(">last<", File.ReadAllText(Path.Combine(Logs, "segmented_0002.svclog")));

            // A new listener on the same base name resumes at the highest existing number, 0002,
            // rather than starting over.
            var later = new SegmentedXmlTraceListener("logs/segmented.svclog");
            later.Close();
            Assert.Equal(Path.Combine(Logs, "segmented_0002.svclog"), later.CurrentTraceFileName);
        }

        [Fact]
        public void UnparseableMaxSizeThrowsNamingTheListenerAtTheFirstEvent()
        {
            var source = new System.Diagnostics.TraceSource("BadSize");

            // Expects the error at the first event rather than when the source is built, with the
            // listener name in the message.
            var error = Assert.Throws<ConfigurationErrorsException>(() => source.TraceEvent(TraceEventType.Information, 1, "event"));

            source.Close();
            Assert.Contains("badSizeXml", error.Message);
        }

        [Fact]
        public void LockedFileFallsBackToANameWithAGuidTail()
        {
            DeleteLogs("locked_*");
            var first = new SegmentedXmlTraceListener("logs/locked.svclog");
            var second = new SegmentedXmlTraceListener("logs/locked.svclog");

            // The first listener holds locked_0001, so the second writes to that name plus a dash
            // and twelve hex characters.
            second.WriteLine("second");
            second.Close();
            first.Close();

            var fallback = Assert.Single(Directory.GetFiles(Logs, "locked_0001-*.svclog"));
            Assert.Matches("locked_0001-[0-9a-f]{12}\\.svclog$", fallback);
            Assert.Contains("second", File.ReadAllText(fallback));
        }

        private static void DeleteLogs(string pattern)
        {
            if (Directory.Exists(Logs))
            {
                Array.ForEach(Directory.GetFiles(Logs, pattern), File.Delete);
            }
        }
    }
}
