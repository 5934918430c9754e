/*
 * Writes XmlWriterTraceListener output into a numbered series of files derived from one base name,
 * and starts a new file once the current one grows past a size limit. The constructors resolve the
 * base path, pick the highest suffix number already on disk and open that file for appending.
 * Every trace and write override first calls CheckTraceFile. It reopens a missing writer, and if
 * the file on disk exceeds MaxTraceFileSizeKb it closes that file, increments the suffix and opens
 * the next one before the base class writes the entry. The size limit is read lazily from the
 * MaxTraceFileSizeKb configuration attribute.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Permissions;
using System.Text.RegularExpressions;

namespace VallaLio.Seed.Logging.TraceSource
{
    /// <summary>包含對裁切檔和滾動檔線程安全性支援的 <see cref="XmlWriterTraceListener"/> 的擴充。</summary>
    [HostProtection(Synchronization = true)]
    public class SegmentedXmlTraceListener : XmlWriterTraceListener
    {
        private const string LogFileNumberCaptureName = "LogFileNumber";

        /// <summary>
        /// Finds the suffix in names such as trace_0012.svclog: an underscore, digits captured as
        /// LogFileNumber, then a dot. The digits may be empty, in which case parsing in
        /// GetTraceFileNumber fails and the file is skipped.
        /// </summary>
        private readonly Regex logfileSuffixExpression = new Regex("_(?<LogFileNumber>\\d*)\\.", RegexOptions.Compiled);
        /// <summary>
        /// Absolute path fixed once by InitFileInfo; every numbered file name is derived from it.
        /// </summary>
        private string basicTraceFileName = string.Empty;
        /// <summary>
        /// False until LoadAttributes finishes without throwing; both MaxTraceFileSizeKb accessors
        /// check it.
        /// </summary>
        private bool attributesLoaded;
        /// <summary>
        /// Default limit of 131072 KB (128 MB), kept when the attribute is missing or empty.
        /// </summary>
        private int maxTraceFileSizeKb = 131072;
        /// <summary>
        /// Number of the file being written; set from the directory scan at construction and
        /// afterwards only increased by StartNewTraceFile.
        /// </summary>
        private int currentFileSuffixNumber;

        /// <summary>初始化 <see cref="SegmentedXmlTraceListener"/> 的新執行個體。</summary>
        /// <param name="filename">檔案的名稱。</param>
        public SegmentedXmlTraceListener(string filename) : base(filename) => InitFileInfo(filename);

        /// <summary>初始化 <see cref="SegmentedXmlTraceListener"/> 的新執行個體。</summary>
        /// <param name="filename">檔案的名稱。</param>
        /// <param name="name">新執行個體的名稱。</param>
        public SegmentedXmlTraceListener(string filename, string name) : base(filename, name) => InitFileInfo(filename);

        /// <summary>
        /// Inserts the suffix, zero-padded to four digits, between the base name and its extension,
        /// so C:\logs\trace.svclog with suffix 7 gives C:\logs\trace_0007.svclog; numbers from
        /// 10000 up simply take more digits.
        /// </summary>
        public string CurrentTraceFileName
        {
            get
            {
                var directory = Path.GetDirectoryName(basicTraceFileName) ?? string.Empty;

                return Path.Combine(directory,
                    string.Format("{0}_{1}{2}", Path.GetFileNameWithoutExtension(basicTraceFileName),
                        currentFileSuffixNumber.ToString(CultureInfo.InvariantCulture).PadLeft(4, '0'),
                        Path.GetExtension(basicTraceFileName)));
            }
        }

        /// <summary>
        /// Attributes are read on first access rather than in the constructor. The setter loads
        /// them before assigning, so a later load cannot overwrite the assigned value.
        /// </summary>
        public int MaxTraceFileSizeKb
        {
            get
            {
                if (!attributesLoaded)
                {
                    LoadAttributes();
                }

                return maxTraceFileSizeKb;
            }

            set
            {
                if (!attributesLoaded)
                {
                    LoadAttributes();
                }

                maxTraceFileSizeKb = value;
            }
        }

        /// <summary>
        /// Opens the current file if no writer is set, then compares the length reported by the
        /// file system, in whole kilobytes, with the limit. Integer division means the default
        /// 131072 triggers only once the file reaches 131073 × 1024 = 134,218,752 bytes. The casts
        /// rely on Writer being the StreamWriter over a FileStream that OpenActualFile creates.
        /// </summary>
        protected bool IsRollingConditionReached
        {
            get
            {
                var sw = (StreamWriter)Writer;
                if (sw == null)
                {
                    OpenActualFile();
                    sw = (StreamWriter)Writer;
                }

                var fs = (FileStream)sw.BaseStream;
                var fi = new FileInfo(fs.Name);

                // Trace rolling condition.
                return fi.Length / 1024 > MaxTraceFileSizeKb;
            }
        }

        private bool IsOpenFile => Writer != null;

        /// <summary>
        /// Each override from here on runs CheckTraceFile before delegating, so a roll happens
        /// before the entry is written, and the entry that finds the file too large goes into the
        /// new file.
        /// </summary>
        public override void Fail(string message)
        {
            CheckTraceFile();
            base.Fail(message);
        }

        public override void Fail(string message, string detailMessage)
        {
            CheckTraceFile();
            base.Fail(message, detailMessage);
        }

        public override void TraceData(
            TraceEventCache eventCache,
            string source,
            TraceEventType eventType,
            int id,
            object data)
        {
            CheckTraceFile();
            base.TraceData(eventCache, source, eventType, id, data);
        }

        public override void TraceData(
            TraceEventCache eventCache,
            string source,
            TraceEventType eventType,
            int id,
            params object[] data)
        {
            CheckTraceFile();
            base.TraceData(eventCache, source, eventType, id, data);
        }

        public override void TraceEvent(
            TraceEventCache eventCache,
            string source,
            TraceEventType eventType,
            int id)
        {
            CheckTraceFile();
            base.TraceEvent(eventCache, source, eventType, id);
        }

        public override void TraceEvent(
            TraceEventCache eventCache,
            string source,
            TraceEventType eventType,
            int id,
            string message)
        {
            CheckTraceFile();
            base.TraceEvent(eventCache, source, eventType, id, message);
        }

        public override void TraceEvent(
            TraceEventCache eventCache,
            string source,
            TraceEventType eventType,
            int id,
            string format,
            params object[] args)
        {
            CheckTraceFile();
            base.TraceEvent(eventCache, source, eventType, id, format, args);
        }

        public override void TraceTransfer(
            TraceEventCache eventCache,
            string source,
            int id,
            string message,
            Guid relatedActivityId)
        {
            CheckTraceFile();
            base.TraceTransfer(eventCache, source, id, message, relatedActivityId);
        }

        public override void Write(object o)
        {
            CheckTraceFile();
            base.Write(o);
        }

        public override void Write(object o, string category)
        {
            CheckTraceFile();
            base.Write(o, category);
        }

        public override void Write(string message)
        {
            CheckTraceFile();
            base.Write(message);
        }

        public override void Write(string message, string category)
        {
            CheckTraceFile();
            base.Write(message, category);
        }

        public override void WriteLine(object o)
        {
            CheckTraceFile();
            base.WriteLine(o);
        }

        public override void WriteLine(object o, string category)
        {
            CheckTraceFile();
            base.WriteLine(o, category);
        }

        public override void WriteLine(string message)
        {
            CheckTraceFile();
            base.WriteLine(message);
        }

        public override void WriteLine(string message, string category)
        {
            CheckTraceFile();
            base.WriteLine(message, category);
        }

        /// <summary>
        /// Declaring the name lets the configuration system accept MaxTraceFileSizeKb on this
        /// listener and expose it through Attributes.
        /// </summary>
        protected override string[] GetSupportedAttributes() => new[] { "MaxTraceFileSizeKb" };

        /// <summary>
        /// Fixes the base path, resumes at the highest existing suffix and opens that file, so a
        /// restarted process keeps appending to its last file.
        /// </summary>
        private void InitFileInfo(string filename)
        {
            // Compose with app path, if it's not a rooted path.
            if (!Path.IsPathRooted(filename))
            {
                var basePath = AppDomain.CurrentDomain.BaseDirectory;
                filename = Path.Combine(basePath, filename);
            }

            basicTraceFileName = filename;

            currentFileSuffixNumber = GetTraceFileNumber();
            OpenActualFile();
        }

        private void StartNewTraceFile()
        {
            // Closing first releases the old file and clears Writer before the next number is
            // opened.
            CloseFile();

            currentFileSuffixNumber++;

            OpenActualFile();
        }

        private void CheckTraceFile()
        {
            if (!IsOpenFile)
            {
                OpenActualFile();
            }

            // IsRollingConditionReached reads the open writer's stream, so the file is opened
            // first.
            if (IsRollingConditionReached)
            {
                StartNewTraceFile();
            }
        }

        private void CloseFile()
        {
            var sw = (StreamWriter)Writer;
            if (sw == null)
            {
                return;
            }

            sw.Close();

            // Clearing Writer makes IsOpenFile report false, so the closed writer is not reused.
            Writer = null;
        }

        private void OpenActualFile()
        {
            var file = CurrentTraceFileName;

            FileStream fs;

            try
            {
                fs = new FileStream(file, FileMode.Append);
            }
            catch (IOException)
            {
                // Prevent horrible recursive calls when the file is locked.
                file = Path.Combine(Path.GetDirectoryName(file) ?? string.Empty,
                    Path.GetFileNameWithoutExtension(file) + Guid.NewGuid().ToString().Substring(23) +
                    Path.GetExtension(file));
                // Falls back to a sibling name that has the last 13 characters of a new GUID
                // appended (a dash and 12 hex digits) and creates it fresh. The suffix number is
                // unchanged, so the next roll still moves to the following number. A failure here
                // propagates to the caller.
                fs = new FileStream(file, FileMode.Create);
            }

            Writer = new StreamWriter(fs);
        }

        private int GetTraceFileNumber()
        {
            // Starts at 1, so an empty or new directory yields suffix 0001. Otherwise the largest
            // matching suffix wins, e.g. trace_0003 and trace_0012 give 12.
            int filenumber = 1;

            var pathname = Path.GetDirectoryName(basicTraceFileName) ?? string.Empty;

            if (Directory.Exists(pathname))
            {
                // Lists every name that begins with the base name without its extension; the regex
                // then decides which of those names carry a numeric suffix.
                var logfilenames = Directory.GetFiles(pathname, Path.GetFileNameWithoutExtension(basicTraceFileName) + "*");

                foreach (var logfile in logfilenames)
                {
                    var filematch = logfileSuffixExpression.Match(Path.GetFileName(logfile) ?? string.Empty);
                    if (!filematch.Success)
                    {
                        continue;
                    }

                    // Numbers below the current best are skipped, so the loop keeps the maximum
                    // whatever order GetFiles returns.
                    if (filematch.Groups.Count < 1
                        || !int.TryParse(filematch.Groups[LogFileNumberCaptureName].Value, out int trynumber)
                        || trynumber < filenumber)
                    {
                        continue;
                    }

                    filenumber = trynumber;
                }
            }
            else
            {
                // Create Directory
                Directory.CreateDirectory(pathname);
            }

            return filenumber;
        }

        /// <summary>
        /// A missing or empty attribute keeps the default. A non-integer value throws
        /// ConfigurationErrorsException; attributesLoaded then stays false, so the next access to
        /// MaxTraceFileSizeKb reads the attribute and throws again.
        /// </summary>
        private void LoadAttributes()
        {
            if (Attributes.ContainsKey("MaxTraceFileSizeKb")
                && !string.IsNullOrEmpty(Attributes["MaxTraceFileSizeKb"]))
            {
                var text = Attributes["MaxTraceFileSizeKb"];
                if (int.TryParse(text, out _))
                {
                    maxTraceFileSizeKb = int.Parse(text, NumberFormatInfo.InvariantInfo);
                }
                else
                {
                    throw new System.Configuration.ConfigurationErrorsException(string.Format(
                        "Trace listener {0} has an unparseable configuration attribute \"MaxTraceFileSizeKb\". The value \"{1}\" cannot be parsed to a long value.",
                        Name,
                        text));
                }
            }

            attributesLoaded = true;
        }
    }
}
