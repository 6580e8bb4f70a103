using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace proxyServer
{
    public static class Logger
    {
        private static readonly string _baseLogDirectoryPath;
        private static readonly long _fileSizeLimitBytes;
        private static readonly int _logRetentionDays = 7; // Retain logs for 7 days
        private static readonly object _syncLock = new object();
        private static readonly Dictionary<LogType, Serilog.ILogger> _loggers = new Dictionary<LogType, Serilog.ILogger>();

        static Logger()
        {
            DirectoryInfo parentFolder = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            DirectoryInfo previuosFolder = parentFolder.Parent?.Parent;
            if(previuosFolder == null)
            {
                throw new Exception("Failed to navigate to the parent directory.");
            }
            _baseLogDirectoryPath = Path.Combine(previuosFolder.FullName, "Log");
            _fileSizeLimitBytes = 50 * 1024 * 1024; // 50 MB
            ConfigureLoggers();
        }

        private static void ConfigureLoggers()
        {
            lock (_syncLock)
            {
                DeleteOldLogs();

                foreach (LogType logType in Enum.GetValues(typeof(LogType)))
                {

                    string currentDirectory = _baseLogDirectoryPath;
                    string directoryPath = Path.Combine(currentDirectory, DateTime.Now.ToString("yyyy-MM-dd"));
                    if (!Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath); // Ensure the dated log directory exists
                    }
                    string fileName = logType == LogType.Default ? "Log_.txt" : $"{logType}-Log_.txt";
                    string logFilePath = Path.Combine(directoryPath, fileName);

                    Serilog.ILogger logger = new LoggerConfiguration()
                        .MinimumLevel.Information()
                        .WriteTo.Console(outputTemplate: "{Timestamp:yy.MM.dd HH:mm:ss-fff} [{Level}] {Message}{NewLine}{Exception}")
                        .WriteTo.File(logFilePath,
                            restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss-fff} [{Level}] {Message}{NewLine}{Exception}",
                            fileSizeLimitBytes: _fileSizeLimitBytes,
                            rollOnFileSizeLimit: true,
                            shared: true,
                            flushToDiskInterval: new TimeSpan(0, 0, 1),
                            rollingInterval: RollingInterval.Infinite,
                            retainedFileCountLimit: null,
                            hooks: null)
                        .CreateLogger();

                    _loggers[logType] = logger;
                }
            }
        }

        public static void Log(string logMessage, LogType logType = LogType.Default)
        {
            lock (_syncLock)
            {
                if (_loggers.ContainsKey(logType))
                {
                    _loggers[logType].Information(logMessage);
                }
                else
                {
                    Console.WriteLine($"Log type {logType} not configured.");
                }
            }
        }

        public static void DeleteOldLogs()
        {
            var cutoffDate = DateTime.Now.AddDays(-_logRetentionDays);
            try
            {
                lock (_syncLock)
                {
                    var logDirectories = new DirectoryInfo(_baseLogDirectoryPath).GetDirectories();
                    foreach (var dir in logDirectories)
                    {
                        // Parse the directory name as a date
                        if (DateTime.TryParse(dir.Name, out DateTime dirDate) && dirDate < cutoffDate)
                        {
                            dir.Delete(true); // Delete the directory recursively
                            Serilog.Log.Information($"Deleted old log directory: {dir.Name}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"An error occurred while deleting old logs: {ex.Message}");
            }
        }

        // Keep the original method signature for backward compatibility
        public static void LogWriteToFile(string logMessage, LogType logType = LogType.Default)
        {
            Log(logMessage, logType);
        }
    }
}
