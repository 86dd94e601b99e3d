// Replacement for Plugin.SimpleLogger (no registry here serves it): writes log files with levels
// under the app's data folder (logs/), rolling to numbered files past the size limit. Only the
// members the app calls.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Plugin.SimpleLogger.Abstractions;

namespace Plugin.SimpleLogger.Abstractions
{
    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Information = Info,
        Warning,
        Error
    }
}

namespace Plugin.SimpleLogger
{
    public static class CrossSimpleLogger
    {
        public static SimpleLogger Current { get; } = new SimpleLogger();
    }

    public class SimpleLogger
    {
        readonly object fileLock = new object();
        string logName = "log";
        int maxLogFiles = 5;
        int maxLogFileSizeKb = 100;
        LogLevel level = LogLevel.Warning;

        static string LogFolder => Directory.CreateDirectory(Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory, "logs")).FullName;

        string LogFile(int index) => Path.Combine(LogFolder, index == 0 ? logName + ".log" : $"{logName}.{index}.log");

        public void Configure(string logFileName, int maxLogFilesCount, int maxLogFileSizeKb, LogLevel loggingLevel = LogLevel.Warning)
        {
            logName = logFileName;
            maxLogFiles = maxLogFilesCount;
            this.maxLogFileSizeKb = maxLogFileSizeKb;
            level = loggingLevel;
        }

        public void SetLogLevel(LogLevel loggingLevel) => level = loggingLevel;

        public void Debug(string message) => Write(LogLevel.Debug, message);

        public void Warning(string message) => Write(LogLevel.Warning, message);

        public void Error(string message, Exception error = null) => Write(LogLevel.Error, error == null ? message : message + Environment.NewLine + error);

        /// <summary>All log files, oldest first.</summary>
        public string GetAllLogContent()
        {
            lock (fileLock)
            {
                var content = new StringBuilder();
                foreach (var file in Enumerable.Range(0, maxLogFiles).Reverse().Select(LogFile).Where(File.Exists))
                    content.Append(File.ReadAllText(file));
                return content.ToString();
            }
        }

        void Write(LogLevel messageLevel, string message)
        {
            if (messageLevel < level)
                return;
            lock (fileLock)
            {
                var file = new FileInfo(LogFile(0));
                if (file.Exists && file.Length > maxLogFileSizeKb * 1024L)
                {
                    File.Delete(LogFile(maxLogFiles - 1));
                    for (int i = maxLogFiles - 2; i >= 0; i--)
                        if (File.Exists(LogFile(i)))
                            File.Move(LogFile(i), LogFile(i + 1));
                }
                File.AppendAllText(file.FullName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {messageLevel}: {message}{Environment.NewLine}");
            }
        }
    }
}
