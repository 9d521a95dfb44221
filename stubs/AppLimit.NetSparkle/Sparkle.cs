// Stand-in for the updater (AppLimit.NetSparkle): reads the appcast, compares the newest item's
// version with the program's, offers the install, runs the downloaded installer and calls
// Shutdown; each step is logged to LogFileName.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

namespace AppLimit.NetSparkle
{
    public class Sparkle
    {
        private static readonly XNamespace SparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);
        private readonly string _appcastUrl;
        private SynchronizationContext _context;

        public Sparkle(string appcastUrl)
        {
            _appcastUrl = appcastUrl;
        }

        public static string LogFileName { get; set; }

        /// <summary>
        /// Ends the program with the given exit code once the installer runs.
        /// </summary>
        public Action<int> Shutdown { get; set; }

        /// <summary>
        /// Checks in the background now (when asked) and then once a day.
        /// </summary>
        public void StartLoop(bool doInitialCheck)
        {
            _context = SynchronizationContext.Current;
            new Thread(() =>
            {
                for (var check = doInitialCheck; ; check = true)
                {
                    if (check && CheckForUpdate())
                    {
                        return;
                    }
                    Thread.Sleep(CheckInterval);
                }
            }) { IsBackground = true, Name = "Sparkle" }.Start();
        }

        /// <summary>
        /// True when an installer was started.
        /// </summary>
        private bool CheckForUpdate()
        {
            try
            {
                Log("Reading appcast " + _appcastUrl);
                XDocument appcast;
                using (var client = new WebClient())
                {
                    appcast = XDocument.Parse(client.DownloadString(_appcastUrl));
                }
                var newest = appcast.Descendants("enclosure")
                    .Select(e => new { Url = (string)e.Attribute("url"), Version = new Version((string)e.Attribute(SparkleNamespace + "version")) })
                    .OrderByDescending(e => e.Version)
                    .FirstOrDefault();
                var current = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
                if (newest == null || newest.Version <= current)
                {
                    Log("Version " + current + " is up to date");
                    return false;
                }
                Log("Version " + newest.Version + " is available, running " + current);
                if (MessageBox.Show("Version " + newest.Version + " is available. Install it now?", "Update available",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    Log("Update declined");
                    return false;
                }
                var installer = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(newest.Url).LocalPath));
                Log("Downloading " + newest.Url + " to " + installer);
                using (var client = new WebClient())
                {
                    client.DownloadFile(newest.Url, installer);
                }
                Log("Running installer " + installer);
                Process.Start(installer);
                Log("Shutting down for the update");
                if (_context != null)
                {
                    _context.Post(_ => Shutdown?.Invoke(0), null);
                }
                else
                {
                    Shutdown?.Invoke(0);
                }
                return true;
            }
            catch (Exception e)
            {
                Log("Update check failed: " + e.Message);
                return false;
            }
        }

        private static void Log(string message)
        {
            if (LogFileName != null)
            {
                File.AppendAllText(LogFileName, DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
            }
        }
    }
}
