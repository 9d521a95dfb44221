/*
 * Exercises the program's Chromium start-up, its browser control and client, and ChildWindow on
 * the stub engine, where browser creation and page loads finish inside the call, so each assertion
 * can follow its action directly. Start-up results are read from the static CefRuntime.Settings
 * and CefCommandLine.Global, and because the stub's Initialize throws while Settings is still set,
 * the start-up theory ends every run with ShutdownWebCore in a finally block. Protected members of
 * the control, its client and the menu handler are reached by reflection through
 * TestSupport.Protected. PriderixController.OpenMail, the cookie stores and XDG_DATA_HOME are
 * process-wide and shared with other tests.
 */
using System;
using System.IO;
using System.Reflection;
using OutlookPriderixADX.Forms;
using Priderix.Controls;
using Priderix.Model;
using WindowsPriderix.Services;
using WindowsPriderix.Services.BrowserServices;
using Xilium.CefGlue;
using Xilium.CefGlue.WindowsForms;
using Xunit;

namespace Priderix.Tests
{
    /// <summary>
    /// Chromium start-up (Priderix.Model), the Chromium control and its client
    /// (Priderix.Controls), the Outlook child window (OutlookPriderixADX), on the engine's
    /// stand-in.
    /// </summary>
    public class ChromiumTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test and theory row, so every case
        /// starts from a fresh ConfigurationService and proxy settings from one row do not carry
        /// into the next.
        /// </summary>
        private readonly ConfigurationService configuration = new ConfigurationService(TestSupport.Log);

        /// <summary>
        /// Each call names a new GUID folder under the temp directory without creating it, so two
        /// calls with the same name give different paths.
        /// </summary>
        private static string TempPath(string name)
        {
            return Path.Combine(Path.GetTempPath(), "priderix-" + Guid.NewGuid().ToString("N"), name);
        }

        [Fact]
        public void SubProcessLaunchReturnsItsExitCode()
        {
            // With --type=renderer the stub's ExecuteProcess finds a process type and returns 0
            // without initializing, so InitWebCore is expected to hand that exit code back.
            Assert.Equal(0, XiliumBrowserService.InitWebCore(TempPath("CEF.log"), TempPath("Cache"), configuration, new[] { "--type=renderer" }));
        }

        /// <summary>
        /// The manual rows expect the port joined to the address with a colon, and port 0 to leave
        /// the address alone: proxy.local:8080 against proxy.local.
        /// </summary>
        [Theory]
        [InlineData(ProxyType.NoProxy, null, 0, "no-proxy-server", "")]
        [InlineData(ProxyType.AutoDetect, null, 0, "winhttp-proxy-resolver", "")]
        [InlineData(ProxyType.Manual, "proxy.local", 8080, "proxy-server", "proxy.local:8080")]
        [InlineData(ProxyType.Manual, "proxy.local", 0, "proxy-server", "proxy.local")]
        public void MainProcessStartsTheEngineWithTheProxySwitches(ProxyType proxyType, string address, int port, string expectedSwitch, string expectedValue)
        {
            configuration.SetProxyType(proxyType);
            configuration.SetManualProxyAddress(address);
            configuration.SetManualProxyPort(port);
            var cachePath = TempPath("Cache");
            try
            {
                // With no --type switch ExecuteProcess returns -1, the browser-process case, so
                // the engine must be initialized and its settings and command line become readable
                // below.
                Assert.Equal(-1, XiliumBrowserService.InitWebCore(TempPath("CEF.log"), cachePath, configuration, new string[0]));

                Assert.Equal(cachePath, CefRuntime.Settings.CachePath);
                Assert.True(CefCommandLine.Global.HasSwitch("disable-spell-checking"));
                Assert.True(CefCommandLine.Global.HasSwitch(expectedSwitch));
                Assert.Equal(expectedValue, CefCommandLine.Global.GetSwitchValue(expectedSwitch));
            }
            finally
            {
                XiliumBrowserService.ShutdownWebCore();
            }
        }

        [Fact]
        public void LogAndCacheMoveOnceAndNeverOverwrite()
        {
            var oldLog = TempPath("CEF.log");
            var newLog = TempPath("CEF.log");
            Directory.CreateDirectory(Path.GetDirectoryName(oldLog));
            File.WriteAllText(oldLog, "first");
            XiliumBrowserService.MigrateLogFile(oldLog, newLog);
            File.WriteAllText(oldLog, "second");
            // The second migration finds newLog already present: it must keep "first" and leave
            // the old file holding "second".
            XiliumBrowserService.MigrateLogFile(oldLog, newLog);

            Assert.Equal("first", File.ReadAllText(newLog));
            Assert.Equal("second", File.ReadAllText(oldLog));

            var oldCache = TempPath("PriderixCacheXl");
            var newCache = Path.Combine(Path.GetDirectoryName(newLog), "Cache");
            Directory.CreateDirectory(oldCache);
            File.WriteAllText(Path.Combine(oldCache, "first"), "");
            XiliumBrowserService.MigrateDirectory(oldCache, newCache);
            Directory.CreateDirectory(oldCache);
            // The old folder is made again, so this call meets an existing target and must neither
            // move nor delete the old one.
            XiliumBrowserService.MigrateDirectory(oldCache, newCache);

            Assert.True(File.Exists(Path.Combine(newCache, "first")));
            Assert.True(Directory.Exists(oldCache));
        }

        [Fact]
        public void AddressLoadedBeforeTheBrowserExistsIsLoadedOnceItDoes()
        {
            var webControl = new WebControlEx();
            webControl.LoadURL("https://win.tasks.example/app?mini=1");
            Assert.Null(webControl.Source);

            // Creating the handle runs the stub's OnHandleCreated, which builds the browser at
            // once, so the address queued before is expected to load now and set Source.
            webControl.CreateControl();

            Assert.True(webControl.IsLive);
            Assert.Equal(new Uri("https://win.tasks.example/app?mini=1"), webControl.Source);
        }

        [Fact]
        public void LoadOfAnAddressWithAnOutlookIdOpensTheMail()
        {
            string opened = null;
            PriderixController.OpenMail = id => opened = id;
            var webControl = TestSupport.LiveBrowser();

            webControl.LoadURL("https://win.tasks.example/app?outlook_id=AAMk-7");

            Assert.Equal("AAMk-7", opened);
        }

        [Fact]
        public void ScriptCallJoinsItsArguments()
        {
            var webControl = TestSupport.LiveBrowser();

            webControl.ExecuteJs("f", "a", "b");

            // The stub keeps the script instead of running it; "f(a, b);" means the arguments are
            // joined with a comma and a space, inserted unquoted, and the call ends with a
            // semicolon.
            Assert.Equal("f(a, b);", webControl.Browser.GetMainFrame().LastJavaScript);
        }

        [Fact]
        public void HandledPopupStaysAndAnotherGoesToTheExternalLinkListener()
        {
            var webControl = TestSupport.LiveBrowser();
            webControl.HandledExternalLinks = new[] { "accounts.google.com/o/oauth2" };
            webControl.LoadURL("https://win.tasks.example/app?mini=1");
            BrowserOpenExternalLinkEventArgs link = null;
            webControl.BrowserOpenExternalLink += (sender, e) => link = e;

            // A popup under a listed entry must report Handled false, so the window opens, and the
            // listener hears nothing; the entry has no scheme, yet the https address still matches
            // it.
            Assert.False(TestSupport.Popup(webControl, "https://accounts.google.com/o/oauth2/auth?client=1").Handled);
            Assert.Null(link);

            // Any other popup is kept from opening and passed to the listener with its target, and
            // with the page's current address as Source.
            Assert.True(TestSupport.Popup(webControl, "https://example.org/page").Handled);
            Assert.Equal(new Uri("https://example.org/page"), link.Url);
            Assert.Equal(new Uri("https://win.tasks.example/app?mini=1"), link.Source);
        }

        [Fact]
        public void CookieIsReadByName()
        {
            var store = CefCookieManager.Create(TestSupport.CookieStorePath, true, null);
            store.SetCookie("https://win.tasks.example/", new CefCookie { Name = "session", Value = "s-1" });
            store.SetCookie("https://win.tasks.example/", new CefCookie { Name = "theme", Value = "dark" });

            Assert.Equal("s-1", TestSupport.LiveBrowser().GetCookie("session").Result);

            // A user with no cookie at all, in a data folder of their own.
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempPath("no-cookies"));
            try
            {
                var none = TestSupport.LiveBrowser().GetCookie("session");
                // On an empty store the stub's VisitAllCookies never calls Visit and only releases
                // the visitor; the five-second Wait checks that the lookup still completes, with
                // null.
                Assert.True(none.Wait(5000));
                Assert.Null(none.Result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            }
        }

        [Fact]
        public void ContextMenuKeepsOnlyEditingCommandsWithNoSeparatorAtEitherEnd()
        {
            var model = new CefMenuModel();
            model.AddItem((int)CefMenuId.Back, "Back");
            model.AddSeparator();
            model.AddItem((int)CefMenuId.Undo, "Undo");
            model.AddSeparator();
            model.AddItem((int)CefMenuId.Paste, "Paste");
            model.AddItem((int)CefMenuId.ViewSource, "View source");
            model.AddSeparator();
            model.AddItem((int)CefMenuId.Print, "Print");

            // A client from a control whose handle was never created; OnBeforeContextMenu then
            // gets a null browser and frame, so the handler must work from the model alone.
            var client = TestSupport.Protected(typeof(CefWebBrowser), "CreateWebClient", new WebControlEx());
            var handler = TestSupport.Protected(client.GetType(), "GetContextMenuHandler", client);
            TestSupport.Protected(typeof(CefContextMenuHandler), "OnBeforeContextMenu", handler, null, null, new CefContextMenuParams(), model);

            // Expected trace: Back, View source and Print are removed, leaving separator, Undo,
            // separator, Paste, separator; dropping the separators at either end leaves Undo,
            // separator, Paste.
            Assert.Equal(3, model.Count);
            Assert.Equal((int)CefMenuId.Undo, model.GetCommandIdAt(0));
            Assert.Equal(CefMenuItemType.Separator, model.GetItemTypeAt(1));
            Assert.Equal((int)CefMenuId.Paste, model.GetCommandIdAt(2));
        }

        [Fact]
        public void OpenMailMessageFromThePageOpensTheMail()
        {
            string opened = null;
            PriderixController.OpenMail = id => opened = id;
            var message = CefProcessMessage.Create("OpenMailInOutlook");
            message.Arguments.SetString(0, "AAMk-8");

            var client = TestSupport.Protected(typeof(CefWebBrowser), "CreateWebClient", new WebControlEx());
            // The message comes from the renderer with the mail id as argument 0; true means the
            // client handled it.
            var handled = TestSupport.Protected(client.GetType(), "OnProcessMessageReceived", client, null, CefProcessId.Renderer, message);

            Assert.True((bool)handled);
            Assert.Equal("AAMk-8", opened);
        }

        [Fact]
        public void OutlookChildWindowCaptionFollowsThePageTitle()
        {
            var page = TempPath("page.html");
            Directory.CreateDirectory(Path.GetDirectoryName(page));
            File.WriteAllText(page, "<html><head><title>Task &amp; notes</title></head><body></body></html>");
            var window = new ChildWindow { Log = TestSupport.Log };

            // new Uri on an absolute path gives a file: address, which the stub titles from the
            // page's title tag, decoding &amp; to &.
            window.Source = new Uri(page);
            window.Show();

            Assert.Equal("Task & notes", window.Text);
            window.Close();
        }
    }
}
