/*
 * Writes log entries to a per-day file in a folder under the system temp path and reports each
 * entry through LogAdd_Event. Callers use the lazily created Instance and the LogError,
 * LogWarning, LogInfo and LogTrace methods. These return at once, while writing and event raising
 * happen on a thread-pool task.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace SpotManager.Logging
{
    public class LogAddEventArgs
    {
        public LoggingEntry LogEntry { get; set; }

        public LogAddEventArgs(LoggingEntry entry)
        {
            LogEntry = entry;
        }
    }

    public class Log
    {
        private static Log instance;
        private static string appName;
        public delegate void LogAddEvent(object sender, LogAddEventArgs data);
        public event LogAddEvent LogAdd_Event;
        private object logLock = new object();

        public Log()
        {
            CultureInfo newCulture = new CultureInfo("nl-NL");
            // The file name starts with today's date in Dutch short-date form followed by the
            // entry assembly name, so each day and program gets its own file; appName is static
            // and rewritten by every construction.
            appName = DateTime.Now.ToString("d", newCulture) + "_" + Assembly.GetEntryAssembly().GetName().Name + ".log";

            // Create a path if it does not exist
            if (!Directory.Exists(LogFilePath))
                Directory.CreateDirectory(LogFilePath);
        }

        protected void OnLogAddEvent(LogAddEventArgs args)
        {
            // Handlers receive a null sender and run on the worker thread that handled the entry.
            if (LogAdd_Event != null)
                LogAdd_Event(null, args);
        }

        public static Log Instance { get { return instance ?? (instance = new Log()); } }
        public string LogFilePath => Path.GetTempPath() + "TORBEBEX" + Path.DirectorySeparatorChar;
        public string LogFileName => LogFilePath + appName;

        /// <summary>
        /// As async void this is fire-and-forget: callers cannot await it, and entries from
        /// separate calls may be written in any order.
        /// </summary>
        private async void LogToFile(LoggingEntry logEntry)
        {
            // Outsource the writing to a separate thread
            await Task.Factory.StartNew(() =>
            {
                // Trace entries reach the file only when the TraceLog option is on, but every
                // entry is still reported through the event below.
                if (logEntry.LoggingType != LoggingTypes.Trace || Export.BrilavikOptions.TraceLog)
                {
                    try
                    {
                        // Lock the writing down.
                        lock (logLock)  
                        using (StreamWriter w = File.AppendText(LogFileName))
                            w.WriteLine(logEntry.ToString());
                    }
                    catch
                    {
                        try
                        {
                            // A failed write is reported as a separate error entry through the
                            // event only, not written to the file.
                            OnLogAddEvent(new LogAddEventArgs(new LoggingEntry(LoggingTypes.Error, "Unable to write file to " + LogFileName)));
                        }
                        catch {
                            Console.Write("Error writing logs!!");
                        }
                    }
                }

                // Report to anyone
                try
                {
                    OnLogAddEvent(new LogAddEventArgs(logEntry));
                }
                catch {
                    Console.Write("Error writing logs2!!");
                }
            }).ConfigureAwait(false); ; // This will report in it's own thread.
        }

        public void LogError(string message) { LogToFile(new LoggingEntry(LoggingTypes.Error, message)); }

        public void LogWarning(string message) { LogToFile(new LoggingEntry(LoggingTypes.Warning, message)); }
        public void LogInfo(string message) { LogToFile(new LoggingEntry(LoggingTypes.Info, message)); }
        public void LogTrace(string message) { LogToFile(new LoggingEntry(LoggingTypes.Trace, message)); }

        public void LogDestinationInfo()
        { LogInfo("Logs are written to " + LogFileName); }

        public void OpenLogPath() { System.Diagnostics.Process.Start("explorer.exe", LogFilePath); }
        public void OpenLogFile() { System.Diagnostics.Process.Start("explorer.exe", LogFileName); }

    }
}
