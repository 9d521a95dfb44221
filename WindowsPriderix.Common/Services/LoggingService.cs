/*
 * Each instance wraps a log4net logger named for the type passed in, held in this assembly's
 * repository. The first construction configures that repository with one file appender; later
 * constructions return early because _logFileName is already set. The log methods run
 * string.Format only when arguments are given, and GetLogDump reads the whole file back as text.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using WindowsPriderix.Services.Contracts;

namespace WindowsPriderix.Services
{
    /// <summary>
    /// Writes through log4net into Priderix.log in PriderixController.GetSafeFolder(), configured
    /// once for every logger.
    /// </summary>
    public class LoggingService : ILoggingService
    {
        /// <summary>
        /// Guards the check-and-configure step, so two loggers built at once on different threads
        /// cannot both add an appender.
        /// </summary>
        private static readonly object ConfigureLock = new object();
        private static string _logFileName;
        private readonly ILog _log;

        public LoggingService(Type type)
        {
            Configure();
            _log = LogManager.GetLogger(typeof(LoggingService).Assembly, type);
        }

        private static void Configure()
        {
            lock (ConfigureLock)
            {
                // _logFileName doubles as the configured flag. It is set before the appender is
                // built, so if a later step throws, every later call returns here without
                // configuring.
                if (_logFileName != null)
                {
                    return;
                }
                _logFileName = Path.Combine(PriderixController.GetSafeFolder(), "Priderix.log");
                var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
                layout.ActivateOptions();
                // MinimalLock opens the file only for each write, which lets GetLogDump, and other
                // processes, read the file between writes.
                var appender = new FileAppender
                {
                    File = _logFileName,
                    AppendToFile = true,
                    LockingModel = new FileAppender.MinimalLock(),
                    Layout = layout
                };
                appender.ActivateOptions();
                BasicConfigurator.Configure(LogManager.GetRepository(typeof(LoggingService).Assembly), appender);
            }
        }

        private static string Format(string message, object[] args)
        {
            // Without arguments the message is logged as is, so text such as "{x}" stays
            // unchanged. With arguments the message must be a valid format string, or
            // string.Format throws FormatException.
            return args == null || args.Length == 0 ? message : string.Format(message, args);
        }

        public void LogInfo(string message, params object[] args)
        {
            _log.Info(Format(message, args));
        }

        public void LogWarn(string message, params object[] args)
        {
            _log.Warn(Format(message, args));
        }

        public void LogError(string message, params object[] args)
        {
            _log.Error(Format(message, args));
        }

        public void LogException(Exception exception, string message, params object[] args)
        {
            _log.Error(Format(message, args), exception);
        }

        public string GetLogDump()
        {
            // The ReadWrite and Delete sharing lets the read go ahead while log4net has the file
            // open. OpenOrCreate gives an empty file, and an empty result, when nothing has been
            // logged yet.
            using (var stream = new FileStream(_logFileName, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
