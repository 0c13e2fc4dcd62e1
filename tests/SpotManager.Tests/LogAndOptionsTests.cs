/*
 * Checks that the options file beside the tests is loaded into the static BrilavikOptions, and
 * that the log singleton passes each entry to listeners, writes it to its file, and hands the log
 * folder and file to Explorer. LogTests subscribes to LogAdd_Event on construction and
 * unsubscribes on Dispose, so each instance collects only entries raised while it is subscribed.
 * Delivery can lag, so tests wait for an entry through Heard before reading the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SpotManager.Export;
using SpotManager.Logging;
using Xunit;

namespace SpotManager.Tests
{
    /// <summary>
    /// Job 10: the options, from the BrilavikOptions.xml shipped beside the tests.
    /// </summary>
    public class OptionsTests
    {
        [Fact]
        public void OptionsFileIsRead()
        {
            // These expected values come from the shipped XML file, so changing that file changes
            // what these assertions need.
            Assert.Equal(BrilavikOptions.UserTypeAdvanced, BrilavikOptions.UserType);
            Assert.True(BrilavikOptions.TraceLog);
            Assert.Equal(3, BrilavikOptions.SerialWrite);
            Assert.Equal("tester", BrilavikOptions.AutoLoginPassword);
            Assert.True(BrilavikOptions.NetworkWrite);
            Assert.False(BrilavikOptions.ShowHidden);
        }

        [Fact]
        public void ComTxToFileNeedsTheRuntimeSwitchToo()
        {
            // ComTx alone is not enough, because ComTxToFile also needs the ComTxToFileEnable
            // switch. The switch is reset in finally because the options are static and shared by
            // every test.
            Assert.True(BrilavikOptions.ComTx);
            Assert.False(BrilavikOptions.ComTxToFile);
            try
            {
                BrilavikOptions.ComTxToFileEnable = true;
                Assert.True(BrilavikOptions.ComTxToFile);
            }
            finally
            {
                BrilavikOptions.ComTxToFileEnable = false;
            }
        }
    }

    /// <summary>
    /// Job 12: the log file, its listeners and the Explorer calls.
    /// </summary>
    public class LogTests : IDisposable
    {
        private readonly List<LoggingEntry> heard = new List<LoggingEntry>();
        /// <summary>
        /// A GUID as 32 hex digits without dashes, appended to each message so lines left in the
        /// log file by earlier runs never match.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N");

        public LogTests()
        {
            Log.Instance.LogAdd_Event += OnLogAdd;
        }

        public void Dispose()
        {
            Log.Instance.LogAdd_Event -= OnLogAdd;
        }

        private void OnLogAdd(object sender, LogAddEventArgs data)
        {
            lock (heard)
            {
                heard.Add(data.LogEntry);
            }
        }

        private LoggingEntry Heard(string message)
        {
            // Polls up to 100 times at 50 ms, about five seconds, then gives up with a
            // TimeoutException naming the message.
            for (int i = 0; i < 100; i++)
            {
                lock (heard)
                {
                    LoggingEntry entry = heard.FirstOrDefault(e => e.LoggingMessage == message);
                    if (entry != null)
                        return entry;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException(message + " was not heard");
        }

        private static bool InLogFile(string message)
        {
            // Shared for writing, since other entries may still be appended.
            using (var stream = new FileStream(Log.Instance.LogFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                // Each log line ends with a space and the message, so matching the tail ignores
                // whatever comes before it; CR is trimmed so CRLF files match too.
                return reader.ReadToEnd().Split('\n').Any(l => l.TrimEnd('\r').EndsWith(" " + message));
            }
        }

        [Fact]
        public void EntriesReachListenersAndTheFile()
        {
            Log.Instance.LogError("error " + tag);
            Log.Instance.LogWarning("warning " + tag);
            Log.Instance.LogInfo("info " + tag);
            Log.Instance.LogDestinationInfo();

            Assert.Equal(LoggingTypes.Error, Heard("error " + tag).LoggingType);
            Assert.Equal(LoggingTypes.Warning, Heard("warning " + tag).LoggingType);
            Assert.Equal(LoggingTypes.Info, Heard("info " + tag).LoggingType);
            Assert.NotNull(Heard("info " + tag).Image);
            // LogDestinationInfo is expected to announce the log file name as an entry of its own.
            Heard("Logs are written to " + Log.Instance.LogFileName);

            Assert.True(InLogFile("error " + tag));
            Assert.True(InLogFile("warning " + tag));
            Assert.True(InLogFile("info " + tag));
        }

        [Fact]
        public void TraceLandsInTheFileOnlyWithTraceLog()
        {
            // Reaches the private static option object by reflection so the loaded TraceLog value
            // itself can be switched. It is set back to true in finally so later tests still see
            // the file value.
            BrilavikOption stored = (BrilavikOption)typeof(BrilavikOptions).GetField("brilavikOption", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            Log.Instance.LogTrace("trace on " + tag);
            Assert.Equal(LoggingTypes.Trace, Heard("trace on " + tag).LoggingType);
            try
            {
                stored.TraceLog = false;
                Log.Instance.LogTrace("trace off " + tag);
                // The listener still hears the trace while TraceLog is off; only the file write is
                // skipped, as the last assertion checks.
                Heard("trace off " + tag);
            }
            finally
            {
                stored.TraceLog = true;
            }

            Assert.True(InLogFile("trace on " + tag));
            Assert.False(InLogFile("trace off " + tag));
        }

        [Fact]
        public void ExplorerOpensTheLogFolderThenTheLogFile()
        {
            // The stubs folder lies five levels above the test assembly. Putting it first on PATH
            // makes Explorer resolve there, and the test expects each call to append its argument
            // as one line to the record file.
            string stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(LogTests).Assembly.Location), "../../../../../stubs"));
            string record = Path.Combine(Path.GetTempPath(), "explorer-stand-in.log");
            string path = Environment.GetEnvironmentVariable("PATH");
            // Deleted first so the existence poll below waits for this run's first call.
            File.Delete(record);
            // Logging and waiting first makes sure the log file exists before it is opened.
            Log.Instance.LogInfo("open " + tag);
            Heard("open " + tag);
            try
            {
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
                Log.Instance.OpenLogPath();
                for (int i = 0; i < 100 && !File.Exists(record); i++)
                    Thread.Sleep(50);
                Log.Instance.OpenLogFile();
                for (int i = 0; i < 100 && File.ReadAllLines(record).Length < 2; i++)
                    Thread.Sleep(50);
            }
            finally
            {
                // PATH is process-wide, so it is restored even if a call or wait throws.
                Environment.SetEnvironmentVariable("PATH", path);
            }

            Assert.Equal(new[] { Log.Instance.LogFilePath, Log.Instance.LogFileName }, File.ReadAllLines(record));
            File.Delete(record);
        }
    }
}
