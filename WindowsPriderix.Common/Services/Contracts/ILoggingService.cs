/*
 * Logging contract with info, warning, error and exception methods that take a message plus format
 * arguments.
 */
using System;

namespace WindowsPriderix.Services.Contracts
{
    public interface ILoggingService
    {
        void LogInfo(string message, params object[] args);
        void LogWarn(string message, params object[] args);
        void LogError(string message, params object[] args);
        void LogException(Exception exception, string message, params object[] args);       
        /// <summary>
        /// LoggerReportPart returns this dump as its section of an error report.
        /// </summary>
        string GetLogDump();
    }
}
