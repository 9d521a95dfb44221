using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Priderix.Model;
using WindowsPriderix.Services;
using WindowsPriderix.Services.Contracts;
using Xilium.CefGlue;
using Xilium.CefGlue.WindowsForms;
using Xunit;

// The parts share static state (settings, the controller's OpenMail, the Chromium runtime).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Priderix.Tests
{
    internal static class TestSupport
    {
        private static readonly string OpenedLog;
        private static readonly string Bin;

        static TestSupport()
        {
            PriderixController.ApplicationId = "Tests";
            Log = new LoggingService(typeof(TestSupport));
            Bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "priderix-tests-" + Process.GetCurrentProcess().Id)).FullName;
            OpenedLog = Path.Combine(Bin, "opened.log");
            Environment.SetEnvironmentVariable("PATH", Bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public static ILoggingService Log { get; private set; }

        /// <summary>
        /// Mono's Process.Start of an address runs the program of that name on PATH: this one
        /// records that it ran.
        /// </summary>
        public static void ExpectOpened(string address)
        {
            var opener = Path.Combine(Bin, address);
            File.WriteAllText(opener, "#!/bin/sh\necho \"$(basename \"$0\")\" >> '" + OpenedLog + "'\n");
            Process.Start(new ProcessStartInfo("chmod", "+x \"" + opener + "\"") { UseShellExecute = false }).WaitForExit();
        }

        /// <summary>
        /// Waits until the system was asked to open the address.
        /// </summary>
        public static bool Opened(string address)
        {
            return WaitFor(() => File.Exists(OpenedLog) && File.ReadAllLines(OpenedLog).Contains(address));
        }

        public static bool WaitFor(Func<bool> condition, int timeout = 5000)
        {
            for (var waited = 0; waited < timeout; waited += 50)
            {
                if (condition())
                {
                    return true;
                }
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>
        /// A Chromium control whose browser exists.
        /// </summary>
        public static Controls.WebControlEx LiveBrowser()
        {
            var webControl = new Controls.WebControlEx();
            webControl.CreateControl();
            Assert.NotEqual(IntPtr.Zero, webControl.Handle);
            return webControl;
        }

        /// <summary>
        /// The engine's call when the page opens a window.
        /// </summary>
        public static BeforePopupEventArgs Popup(CefWebBrowser webControl, string targetUrl)
        {
            var e = new BeforePopupEventArgs(webControl.Browser.GetMainFrame(), targetUrl);
            Protected(typeof(CefWebBrowser), "OnBeforePopup", webControl, e);
            return e;
        }

        public static object Protected(Type type, string method, object target, params object[] args)
        {
            return type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(target, args);
        }

        public static string CookieStorePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Priderix\Windows\Cache"); }
        }

        /// <summary>
        /// The browser service and controller, as the main window joins them.
        /// </summary>
        public static PriderixController Controller(IWebViewEx webControl, IConfigurationServiceBase configuration, Func<IChildWindow> childWindow = null)
        {
            var browserService = new XiliumBrowserService(webControl, Log, childWindow);
            return new PriderixController(browserService, configuration, Log);
        }
    }
}
