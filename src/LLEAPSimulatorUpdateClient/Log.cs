/*
 * Routes the app's logging through one static logger, built once when the class is initialized
 * from the app.config settings, with the log folder taken from the shared base-folder
 * configuration. Each public overload forwards to one of two private senders. The senders pick the
 * logger method by level and catch any logger failure, writing it to Serilog's self-log instead,
 * so such a failure is not thrown to the caller.
 */
using Lleap.Common.Configs;
using Lleap.Common.Logger;
using Lleap.Common.Logger.Enums;
using Lleap.Common.Logger.Models;
using System;
using System.Configuration;
using Configuration = Lleap.Common.Logger.Models.Configuration;

namespace LLEAPSimulatorUpdateClient
{
    public static class Log
    {
        /// <summary>
        /// If building the configuration throws here, the type fails to initialize and every later
        /// call to Log throws as well.
        /// </summary>
        private static ILogger _logger = LoggerFactory.Logger(GetLoggerConfiguration());

        public static string FilePath
        {
            get { return _logger.Config.CompleteLoggingFilePath; }
        }

        public static void Info(string format)
        {
            // An empty argument array lets the single-string overloads share the formatting path.
            SendToLogger(format, new object[] { }, LoggingLevel.Info);
        }

        public static void Info(string format, params object[] args)
        {
            SendToLogger(format, args, LoggingLevel.Info);
        }

        public static void Info(Exception ex, string message)
        {
            SendExceptionToLogger(message, ex, LoggingLevel.Info);
        }

        public static void Warning(string format)
        {
            SendToLogger(format, new object[] { }, LoggingLevel.Warning);
        }

        public static void Warning(string format, params object[] args)
        {
            SendToLogger(format, args, LoggingLevel.Warning);
        }

        public static void Warning(Exception ex, string message)
        {
            SendExceptionToLogger(message, ex, LoggingLevel.Warning);
        }

        public static void Error(string format)
        {
            SendToLogger(format, new object[] { }, LoggingLevel.Error);
        }

        public static void Error(string format, params object[] args)
        {
            SendToLogger(format, args, LoggingLevel.Error);
        }

        public static void Error(Exception ex, string message)
        {
            SendExceptionToLogger(message, ex, LoggingLevel.Error);
        }

        private static void SendToLogger(string format, object[] args, LoggingLevel level)
        {
            try
            {
                // Only the four levels handled here produce output; any other level is dropped
                // without a message.
                switch (level)
                {
                    case LoggingLevel.Debug: _logger.Debug(format, args); break;
                    case LoggingLevel.Warning: _logger.Warn(format, args); break;
                    case LoggingLevel.Info: _logger.Info(format, args); break;
                    case LoggingLevel.Error: _logger.Error(format, args); break;
                }
            }
            catch (Exception ex)
            {
                // Serilog's self-log writes only when an output has been enabled for it.
                Serilog.Debugging.SelfLog.WriteLine($"Failed to write to log. Original Message: {format}, Args: {args}. Logger Error: {ex.Message}");
            }
        }

        private static void SendExceptionToLogger(string message, Exception exception, LoggingLevel level)
        {
            try
            {
                switch (level)
                {
                    case LoggingLevel.Debug: _logger.Debug(message, exception); break;
                    case LoggingLevel.Warning: _logger.Warn(message, exception); break;
                    case LoggingLevel.Info: _logger.Info(message, exception); break;
                    case LoggingLevel.Error: _logger.Error(message, exception); break;
                }
            }
            catch (Exception ex)
            {
                Serilog.Debugging.SelfLog.WriteLine($"Failed to write to log. Original Message: {message}. Logger Error: {ex.Message}");
            }
        }

        private static Configuration GetLoggerConfiguration()
        {
            // The app settings are copied into a writable collection because
            // ConfigurationManager.AppSettings is read-only, which lets the log location be set.
            var nameValueCollection = new System.Collections.Specialized.NameValueCollection(ConfigurationManager.AppSettings);

            var baseFolders = new ConfigStore(null).Build<SharedConfigurations.IBaseFolders>();

            // The base-folder log location replaces any Logger:LogLocation value from app.config.
            nameValueCollection["Logger:LogLocation"] = baseFolders.LogFolder;

            return new Configuration(nameValueCollection);
        }
    }
}
