using System;
using System.IO;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Writes the application's log file (Dalriria.log in the Logs folder of the app's data
    /// folder). Each line holds the time, the type, the level and the text.
    /// </summary>
    public static class JSLog
    {
        public enum LogType
        {
            General,
            GENERAL = General,
            Info,
            Verbose,
            Exception,
            Bug,
            System,
            User,
            Activity,
            AppState,
            Recorder,
            WPF,
            NotImplemented
        }

        public enum LogLevel
        {
            General,
            Minimal,
            LOW,
            Medium,
            Verbose,
            Trace,
            Debug,
            Info,
            Error,
            Critical
        }

        private static readonly object _lock = new object();

        public static string GetLogFolder()
        {
            return JSPaths.GetFolder("Logs");
        }

        public static string GetLogFilePath()
        {
            return Path.Combine(GetLogFolder(), "Dalriria.log");
        }

        public static void Log(string message)
        {
            Log(message, LogType.General, LogLevel.General);
        }

        public static void Log(string message, LogType logType)
        {
            Log(message, logType, LogLevel.General);
        }

        public static void Log(string message, LogType logType, LogLevel logLevel)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] {3}{4}",
                DateTime.Now, logType, logLevel, message, Environment.NewLine);
            try
            {
                lock (_lock)
                {
                    File.AppendAllText(GetLogFilePath(), line);
                }
            }
            catch (Exception)
            {
                // A log that cannot be written must not break the caller.
            }
        }
    }
}
