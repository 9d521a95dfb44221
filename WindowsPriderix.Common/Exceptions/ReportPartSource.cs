using System;
using System.Reflection;
using WindowsPriderix.Services.Contracts;

namespace WindowsPriderix.Exceptions
{
	/// <summary>
    /// As we require generic methods to get data, we create only last part of interface
    /// </summary>
    public interface IReportPartSource
    {
        /// <summary>
        /// Exceptions thrown here, and null or empty results, leave this part out of the report.
        /// </summary>
        string GetReportPart();
        /// <summary>
        /// Serves as the dictionary key, so two sources with equal names cannot both appear in one
        /// report.
        /// </summary>
        string ReportPartSourceName { get; }
    }

    /// <summary>
    /// Allows to include assembly description in exception reports
    /// </summary>
    public class AssemblyReportSource : IReportPartSource
    {
        private readonly Assembly _assembly;

        /// <summary>
        /// Constructs AssemblyReportSource with given assembly
        /// </summary>
        /// <param name="assembly">Assembly</param>
        public AssemblyReportSource(Assembly assembly)
        {
            _assembly = assembly;            
        }

        /// <summary>
        /// Returns assembly full name
        /// </summary>
        /// <returns>Assembly name</returns>
        public string GetReportPart()
        {
            // Throws when built with a null assembly, which drops this part from the report.
            return _assembly.FullName;
        }

        /// <summary>
        /// Returns "Assembly information" string
        /// </summary>
        public string ReportPartSourceName
        {
            get { return "Assembly information"; }
        }
    }    
    
    /// <summary>
    /// Allows to include logs in exception report
    /// </summary>
    public class LoggerReportPart : IReportPartSource
    {
        private ILoggingService _loggingService;
        private string _name;

        /// <summary>
        /// Constructs new LoggerReportPart for given <paramref name="loggingService"/> with <paramref name="name"/>
        /// </summary>
        /// <param name="name">Name of the logger. Must be preinitialized in logging configuration file</param>
        /// <param name="loggingService">Logging service instance</param>
        public LoggerReportPart(String name, ILoggingService loggingService)
        {
            _name = name;
            _loggingService = loggingService;
        }

        /// <summary>
        /// Returns logging information as string
        /// </summary>
        /// <returns>Logging information</returns>
        public string GetReportPart()
        {
            // Returns the dump of the whole logging service; the name only labels the part.
            return _loggingService.GetLogDump();
        }

        /// <summary>
        /// Returns "Logs for: " + <see cref="_name"/>
        /// </summary>
        public string ReportPartSourceName
        {
            get 
            {
                return "Logs for: " + _name;
            }
        }
    }

    /// <summary>
    /// Simple descendant of List&lt;IReportPartSource&gt;, so we can quickly get <see cref="ErrorMessageReporter.RegistredSources"/> property
    /// </summary>
    public class ReportPartSourceCollection : System.Collections.Generic.List<IReportPartSource>
    {
    }
}
