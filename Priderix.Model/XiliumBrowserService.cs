/*
 * Starts and stops the CEF runtime for the process and moves old log files and directories to new
 * locations. CEF relaunches the executable for its subprocesses, so InitWebCore must run early in
 * every process. ExecuteProcess runs a subprocess to completion and hands back its exit code. Only
 * the browser process gets -1 and goes on to initialize CEF, using a PriderixCefApp built from the
 * configured proxy settings. ShutdownWebCore is the counterpart after a successful initialization.
 * The migration helpers move nothing when the target already exists and swallow every exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using WindowsPriderix.Services;
using WindowsPriderix.Services.Contracts;
using Xilium.CefGlue;

namespace Priderix.Model
{
    public class XiliumBrowserService : BrowserServiceBase
    {
        public XiliumBrowserService(IWebViewEx browser, ILoggingService loggingService, Func<IChildWindow> getChildWindow)
            : base(browser, loggingService, getChildWindow)
        {
        }

        /// <summary>
        /// Returns a subprocess's exit code for the caller to exit with, or -1 once this browser
        /// process has CEF initialized.
        /// </summary>
        public static int InitWebCore(
            string logFileName, string cachePath, IConfigurationServiceBase configurationService, string[] args)
        {
            CefRuntime.Load();

            var mainArgs = new CefMainArgs(args);
            var app = new PriderixCefApp(
                configurationService.GetProxyType(),
                configurationService.GetManualProxyAddress(),
                configurationService.GetManualProxyPort());

            // Any value other than -1 is the exit code of a subprocess that has already run here.
            int result = CefRuntime.ExecuteProcess(mainArgs, app);
            if (result != -1)
            {
                return result;
            }

            // A "--type=" argument marks a subprocess, so one that ExecuteProcess did not handle
            // is rejected rather than used to initialize the browser.
            if (args.Any(x => x.StartsWith("--type=")))
            {
                throw new InvalidOperationException("Invalid command line arguments passed.");
            }

            // Resources are looked up in the folder holding the entry assembly's file, and session
            // cookies are not kept in the cache path.
            var settings = new CefSettings
                           {
                               MultiThreadedMessageLoop = true,
                               LogSeverity = CefLogSeverity.Default,
                               LogFile = logFileName,
                               SingleProcess = false,
                               ResourcesDirPath = Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath),
                               CachePath = cachePath,
                               PersistSessionCookies = false
                           };

            // The same args and app are used, so the browser process receives the spell-check and
            // proxy switches from PriderixCefApp.
            CefRuntime.Initialize(mainArgs, settings, app);

            return -1;
        }

        public static void ShutdownWebCore()
        {
            CefRuntime.Shutdown();
        }

        /// <summary>
        /// The file moves only when the old file exists and the new one does not, so an existing
        /// new file is never overwritten and repeated calls do nothing.
        /// </summary>
        public static void MigrateLogFile(string oldFileName, string newFileName)
        {
            try
            {
                if (File.Exists(newFileName) || !File.Exists(oldFileName)) return;

                string dir = Path.GetDirectoryName(newFileName);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.Move(oldFileName, newFileName);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Directory.Move does not create missing parents of newDirectory; that failure, like any
        /// other, is swallowed.
        /// </summary>
        public static void MigrateDirectory(string oldDirectory, string newDirectory)
        {
            try
            {
                if (Directory.Exists(newDirectory) || !Directory.Exists(oldDirectory)) return;

                Directory.Move(oldDirectory, newDirectory);
            }
            catch { }
        }
    }
}
