/*
 * Builds three short text blocks describing the machine, the running application and network
 * state, each paired with a fixed heading from ReportPartSourceName. The classes share no state,
 * so their parts can be gathered in any order and each call reads the current values afresh.
 */
using System;
using System.Net.NetworkInformation;
using System.Reflection;

namespace WindowsPriderix.Exceptions
{
    /// <summary>
    /// The operating system and the runtime the program runs on.
    /// </summary>
    public class ReportPartOS : IReportPartSource
    {
        public string GetReportPart()
        {
            // Entries are separated by "\n" alone, and the three flags print as True or False.
            return string.Format("OS: {0}\n64-bit OS: {1}\n64-bit process: {2}\nCLR: {3}",
                Environment.OSVersion, Environment.Is64BitOperatingSystem, Environment.Is64BitProcess, Environment.Version);
        }

        public string ReportPartSourceName
        {
            get { return "Operating system"; }
        }
    }

    /// <summary>
    /// The application's name, version and command line.
    /// </summary>
    public class ReportPartApp : IReportPartSource
    {
        public string GetReportPart()
        {
            // Falls back to this assembly when there is no entry assembly, as under some hosts, so
            // name is never taken from null.
            var name = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName();
            return string.Format("Application: {0}\nVersion: {1}\nCommand line: {2}", name.Name, name.Version, Environment.CommandLine);
        }

        public string ReportPartSourceName
        {
            get { return "Application"; }
        }
    }

    /// <summary>
    /// Whether any network connection is available.
    /// </summary>
    public class ReportPartNet : IReportPartSource
    {
        public string GetReportPart()
        {
            // True means only that some network interface is up, not that any server can be
            // reached.
            return "Network available: " + NetworkInterface.GetIsNetworkAvailable();
        }

        public string ReportPartSourceName
        {
            get { return "Network"; }
        }
    }
}
