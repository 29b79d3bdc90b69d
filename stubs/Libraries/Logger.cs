// Replacement of the outside library Lleap.Common.Logger: a file logger written through Serilog.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using ConfigurationManager = System.Configuration.ConfigurationManager;
using System.IO;
using System.Reflection;
using Lleap.Common.Logger.Enums;
using Lleap.Common.Logger.Models;
using Serilog;
using Serilog.Events;

namespace Lleap.Common.Logger.Enums
{
    public enum LoggingLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}

namespace Lleap.Common.Logger.Models
{
    /// <summary>
    /// The logger's settings, read from appSettings: Logger:LogLocation (the folder; the temporary
    /// folder when absent) and Logger:LoggingLevel (the lowest level written; Info when absent).
    /// The file is named after the program.
    /// </summary>
    public class Configuration
    {
        public Configuration(NameValueCollection settings)
        {
            var folder = settings?["Logger:LogLocation"];
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.GetTempPath();
            }
            var program = Assembly.GetEntryAssembly()?.GetName().Name ?? "Log";
            CompleteLoggingFilePath = Path.Combine(folder, program + ".log");
            LoggingLevel = Enum.TryParse(settings?["Logger:LoggingLevel"], true, out LoggingLevel level) ? level : LoggingLevel.Info;
        }

        public string CompleteLoggingFilePath { get; }

        public LoggingLevel LoggingLevel { get; }
    }
}

namespace Lleap.Common.Logger
{
    public interface ILogger
    {
        Configuration Config { get; }

        void Debug(string format, params object[] args);
        void Debug(string message, Exception exception);
        void Info(string format, params object[] args);
        void Info(string message, Exception exception);
        void Warn(string format, params object[] args);
        void Warn(string message, Exception exception);
        void Error(string format, params object[] args);
        void Error(string message, Exception exception);
    }

    /// <summary>
    /// One logger a log file; the last one made is the one Simulator.Log writes through.
    /// </summary>
    public static class LoggerFactory
    {
        private static readonly Dictionary<string, ILogger> Loggers = new Dictionary<string, ILogger>();

        internal static ILogger Current { get; private set; }

        public static ILogger Logger(Configuration configuration)
        {
            lock (Loggers)
            {
                if (!Loggers.TryGetValue(configuration.CompleteLoggingFilePath, out var logger))
                {
                    logger = new FileLogger(configuration);
                    Loggers[configuration.CompleteLoggingFilePath] = logger;
                }
                Current = logger;
                return logger;
            }
        }

        internal static ILogger CurrentOrDefault()
        {
            return Current ?? Logger(new Configuration(ConfigurationManager.AppSettings));
        }

        private class FileLogger : ILogger
        {
            private readonly Serilog.ILogger _serilog;

            public FileLogger(Configuration configuration)
            {
                Config = configuration;
                _serilog = new LoggerConfiguration()
                    .MinimumLevel.Is(ToSerilog(configuration.LoggingLevel))
                    .WriteTo.File(configuration.CompleteLoggingFilePath, shared: true)
                    .CreateLogger();
            }

            public Configuration Config { get; }

            public void Debug(string format, params object[] args) => Write(LoggingLevel.Debug, format, args);
            public void Debug(string message, Exception exception) => Write(LoggingLevel.Debug, message, exception);
            public void Info(string format, params object[] args) => Write(LoggingLevel.Info, format, args);
            public void Info(string message, Exception exception) => Write(LoggingLevel.Info, message, exception);
            public void Warn(string format, params object[] args) => Write(LoggingLevel.Warning, format, args);
            public void Warn(string message, Exception exception) => Write(LoggingLevel.Warning, message, exception);
            public void Error(string format, params object[] args) => Write(LoggingLevel.Error, format, args);
            public void Error(string message, Exception exception) => Write(LoggingLevel.Error, message, exception);

            private void Write(LoggingLevel level, string format, object[] args)
            {
                var message = args != null && args.Length > 0 ? string.Format(format, args) : format;
                _serilog.Write(ToSerilog(level), "{Message:l}", message);
            }

            private void Write(LoggingLevel level, string message, Exception exception)
            {
                _serilog.Write(ToSerilog(level), exception, "{Message:l}", message);
            }

            private static LogEventLevel ToSerilog(LoggingLevel level)
            {
                switch (level)
                {
                    case LoggingLevel.Debug: return LogEventLevel.Debug;
                    case LoggingLevel.Warning: return LogEventLevel.Warning;
                    case LoggingLevel.Error: return LogEventLevel.Error;
                    default: return LogEventLevel.Information;
                }
            }
        }
    }
}

namespace Lleap.Common.Logger.Simulator
{
    /// <summary>
    /// Static logging through the program's logger (or, before it has one, a logger made from
    /// appSettings).
    /// </summary>
    public static class Log
    {
        public static void Info(string message)
        {
            LoggerFactory.CurrentOrDefault().Info(message, (Exception)null);
        }

        public static void Error(string message)
        {
            LoggerFactory.CurrentOrDefault().Error(message, (Exception)null);
        }

        public static void Error(Exception exception, string message)
        {
            LoggerFactory.CurrentOrDefault().Error(message, exception);
        }
    }
}
