/*
 * Starts the desktop host in one of two roles chosen by the command line. An argument starting
 * with "--type=" marks a browser-engine subprocess, which only initializes the web core and
 * returns. Any other launch tests a named mutex. The first holder moves old logs and cache into
 * the safe folder, initializes the web core, builds the App (logging, configuration, crash
 * reporting, updates, icon) and runs the main window. Later launches hand off to
 * ApplicationRunningHelper. The static services are set in Main and the App constructor and read
 * by the crash handler and the windows.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AppLimit.NetSparkle;
using Drawing = System.Drawing;
using Priderix.Model;
using WindowsPriderix.Exceptions;
using WindowsPriderix.Helpers;
using WindowsPriderix.Properties;
using WindowsPriderix.Services;
using WindowsPriderix.Services.Contracts;
using Xilium.CefGlue;
using UnhandledExceptionsReporter = WindowsPriderix.Exceptions.UnhandledExceptionsReporter;

namespace WindowsPriderix
{
    public class App : System.Windows.Application
    {
        private const string PriderixRunningDetectionMutexName = "Priderix-Host-2";
        internal static ILoggingService loggingService;
        internal static IConfigurationService configurationService;
        internal static IExternalLinkHandlingConfiguration externalLinkHandlingConfiguration;

        private Sparkle _sparkle;

        /// <summary>
        /// True only for a launch with "--startup" when configuration asks for a minimized start;
        /// Main then hides the main window before Run.
        /// </summary>
        public bool StartMinimized
        {
            get;
            private set;
        }

        /// <summary>
        /// Must run after Main assigns loggingService, because NotifyException logs through it with
        /// no null check. A failed configuration-corruption check is shown to the user but does not
        /// stop startup.
        /// </summary>
        public App(bool startup)
        {
            NativeMethods.LoggingService = new LoggingService(typeof(NativeMethods));
            configurationService = new ConfigurationService(new LoggingService(typeof(ConfigurationService)));

            ErrorMessageReporter.RegistredSources.Add(new AssemblyReportSource(System.Reflection.Assembly.GetExecutingAssembly()));
            UnhandledExceptionsReporter.AddIgnoredException(typeof(Exception), NotifyException);
            UnhandledExceptionsReporter.ExceptionHandlersRegistred = true;

            externalLinkHandlingConfiguration = new HardcodedExternalLinkHandlingConfiguration();

            try
            {
                ((ConfigurationService)configurationService).EnsureConfigurationNotCorrupted();
            }
            catch(Exception e)
            {
                NotifyException(new ExceptionDescription(e));
            }
            // The Shutdown delegate passes any exit request from the updater, with its exit code,
            // to the WPF application; doInitialCheck makes the first check happen at once.
            _sparkle = new Sparkle("https://updates.appcast.example/static/native_apps/win_app.xml")
            {
                Shutdown = (exitCode) =>
                {
                    Application.Current.Shutdown(exitCode);
                }
            };
            _sparkle.StartLoop(doInitialCheck: true);

            // About reads this static icon, so windows that use it must be built after this
            // constructor.
            PriderixIcon = Imaging.CreateBitmapSourceFromHIcon(WindowsPriderix.Properties.Resources.priderix.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            
            StartMinimized = startup && configurationService.GetRunAtWindowsStartupMinimized();
        }

        /// <summary>
        /// Asks the user whether to send the crash report and mails it on yes; any failure inside,
        /// including the send, is logged rather than rethrown. It returns false on every path.
        /// </summary>
        private static bool NotifyException(ExceptionDescription exd)
        {
            try
            {
                string report = ExceptionReporter.GetReport(exd, true);
                    
                if (System.Windows.MessageBox.Show("Priderix has crashed. Please click yes to send us a report about the crash. It can help us fix it as soon as we can. We’re sorry for the inconvenience.", "Priderix has crashed", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    if (new EmailHelper().Send("crash-reports@mail.example", "Windows priderix exception report", report))
                    {
                        loggingService.LogInfo("Exception report was sent");
                    }
                }
            }
            catch (Exception e)
            {
                loggingService.LogException(e, "Exception while trying to swnd notidication");
            }
            return false;
        }

        public bool IsStartupMode { get; set; }

        /// <summary>
        /// Starts the mail client executable when no process with either name is found. It then
        /// writes the id through ProcessConnectivity even when the client was already open. Errors
        /// are logged when a logger exists and never propagate.
        /// </summary>
        public static void TryOpenOutlook(string outlookId)
        {
            try
            { 
                Process[] outlookExeProcesses = Process.GetProcessesByName("outlook.exe");
                Process[] outlookProcesses = Process.GetProcessesByName("outlook");
                if (outlookExeProcesses.Length == 0 && outlookProcesses.Length == 0)
                {
                    Process.Start("outlook.exe");
                }

                ProcessConnectivity.Instance.Write(outlookId);
            }
            catch(Exception e)
            {
                if (loggingService != null)
                {
                    loggingService.LogException(e, "Error while trying to go to outlook");
                }
            }
        }

        public static ImageSource PriderixIcon;

        [STAThread]
        public static int Main(String[] args)
        {
            PriderixController.ApplicationId = "Windows";

            string root = PriderixController.GetSafeFolder();

            // Last-resort handler: writes one timestamped line to Crash.log, replacing any earlier
            // content, and swallows its own errors so writing the log cannot raise a second
            // failure.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                try
                {
                    File.WriteAllText(Path.Combine(root, @".\Crash.log"), DateTime.Now.ToString("s") + "|" + e.ExceptionObject.ToString());
                }
                catch
                {
                }
            };
            Sparkle.LogFileName = Path.Combine(root, "NetSparkle.log");

            loggingService = new LoggingService(typeof(App));

            // Subprocess launches skip the mutex and window setup but use the same log and cache
            // paths as the main launch.
            if (args.Any(x => x.StartsWith("--type=")))
            {
                var cacheFolder = Path.Combine(root, "Cache");
                var result = XiliumBrowserService.InitWebCore(Path.Combine(root, @"CEF.log"), cacheFolder, new ConfigurationService(new LoggingService(typeof(ConfigurationService))), args);
                // Any result other than -1 becomes the exit code; -1 falls through to return 0.
                if(result != -1)
                {
                    return result;
                }
            }
            else
            {
                // The using block holds the mutex handle for the whole run, so later launches keep
                // seeing it until this copy leaves Main.
                using (Mutex singleton = new Mutex(true, PriderixRunningDetectionMutexName))
                {
                    // A zero timeout makes this a non-blocking test: it fails at once while
                    // another copy holds the mutex.
                    if (singleton.WaitOne(0, false))
                    {
                        try
                        {
                            var localAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                            var oldLog = Path.Combine(localAppDataFolder, @"Priderix\CEF.log");
                            var newLog = Path.Combine(root, @"CEF.log");
                            XiliumBrowserService.MigrateLogFile(oldLog, newLog);

                            var oldCacheFolder = Path.Combine(localAppDataFolder, "PriderixCacheXl");
                            var cacheFolder = Path.Combine(root, "Cache");
                            XiliumBrowserService.MigrateDirectory(oldCacheFolder, cacheFolder);

                            var result = XiliumBrowserService.InitWebCore(Path.Combine(root, @"CEF.log"), cacheFolder, new ConfigurationService(new LoggingService(typeof(ConfigurationService))), args);
                            if (result != -1)
                            {
                                return result;
                            }
                        }
                        catch (Exception initException)
                        {
                            System.Windows.MessageBox.Show(initException.Message);
                            return 1;
                        }

                        PriderixController.OpenMail = TryOpenOutlook;

                        App app = new App(args.Contains("--startup"));

                        try
                        {
                            Main m = new Main(configurationService, externalLinkHandlingConfiguration);

                            app.MainWindow = m;

                            if (app.StartMinimized)
                            {
                                m.WindowState = WindowState.Minimized;
                                m.Visibility = Visibility.Hidden;
                            }
                            app.Run(m);
                        }
                        catch (Win32Exception w32EX)
                        {
                            NotifyException(new ExceptionDescription(w32EX));
                        }
                        catch (Exception ex)
                        {
                            NotifyException(new ExceptionDescription(ex));
                        }

                        // Reached after Run returns or after a reported error, so the web engine
                        // is shut down on both paths.
                        CefRuntime.Shutdown();
                    }
                    else
                    {
                        // Another copy holds the mutex: surface its window and exit with 0
                        // whatever AlreadyRunning returns.
                        ApplicationRunningHelper.AlreadyRunning();

                        return 0;
                    }
                }
            }
            
            return 0;
        }
    }
}
