/*
 * Exercises the shared core through live Chromium controls and real settings. It covers the
 * controller's navigation, logout and logged-in actions, outlook_id parsing and the safe folder.
 * It also covers the browser service's popup and mailto routing, mail queued before the browser
 * exists, exception reports and per-type handlers, and a write-then-read round trip on the process
 * link. Tests that need a controller build one through TestSupport, so a XiliumBrowserService sits
 * between the controller and the control. Tests run one at a time because settings, cookies and
 * the Chromium runtime are shared static state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using OutlookPriderixADX.Forms;
using Priderix.Model;
using WindowsPriderix;
using WindowsPriderix.Exceptions;
using WindowsPriderix.Services;
using Xilium.CefGlue;
using Xunit;

namespace Priderix.Tests
{
    /// <summary>
    /// The core library (WindowsPriderix.Common): controller, browser service, crash reports, process link.
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// xUnit creates a fresh instance for each test, so each test gets its own
        /// ConfigurationService on the shared test log; using TestSupport.Log here also runs
        /// TestSupport's static constructor first.
        /// </summary>
        private readonly ConfigurationService configuration = new ConfigurationService(TestSupport.Log);

        [Fact]
        public void ControllerStartsOnTheStartUpAddressAndGoesHome()
        {
            // Initialize needs a control whose browser already exists; the first assertion checks
            // that it loads the startup address, and Home then replaces it with the home address.
            var webControl = TestSupport.LiveBrowser();
            var controller = TestSupport.Controller(webControl, configuration);

            controller.Initialize();
            Assert.Equal(configuration.GetStartupPriderixUri(), webControl.Source);

            controller.Home();
            Assert.Equal(configuration.GetHomeUri(), webControl.Source);
        }

        [Fact]
        public void LogoutLoadsTheLogoutAddressWithTheCsrfCookie()
        {
            // Puts a csrf cookie with value token-1 in the store at CookieStorePath before the
            // controller starts; the test expects Logout to load exactly the address
            // GetLogoutPriderixUri builds from that value.
            CefCookieManager.Create(TestSupport.CookieStorePath, true, null)
                .SetCookie("https://win.tasks.example/", new CefCookie { Name = "csrf", Value = "token-1" });
            var webControl = TestSupport.LiveBrowser();
            var controller = TestSupport.Controller(webControl, configuration);
            controller.Initialize();

            controller.Logout();

            // The logout navigation is not finished when Logout returns, so the source is polled
            // for up to the default 5000 ms.
            Assert.True(TestSupport.WaitFor(() => webControl.Source == configuration.GetLogoutPriderixUri("token-1")));
        }

        [Fact]
        public void SyncAndQuickAddTaskActOnlyWhenLoggedIn()
        {
            var webControl = TestSupport.LiveBrowser();
            var controller = TestSupport.Controller(webControl, configuration);
            controller.Initialize();
            // Counts DOM-ready events so the test can tell whether a call actually loaded a page.
            var loads = 0;
            webControl.BrowserDomReady += (sender, e) => loads++;

            // On the startup address the controller is not logged in, so both calls return false
            // and nothing loads.
            Assert.False(controller.Sync());
            Assert.False(controller.OpenQuickAddTask());
            Assert.Equal(0, loads);

            // After Home the actions are allowed; the counter is reset so only loads caused by
            // Sync are counted.
            controller.Home();
            loads = 0;
            Assert.True(controller.Sync());
            Assert.NotEqual(0, loads);
            Assert.True(controller.OpenQuickAddTask());
            // Quick add moves the page to the #quick_add fragment and gives the browser host
            // keyboard focus.
            Assert.Equal("#quick_add", webControl.Source.Fragment);
            Assert.True(webControl.Browser.GetHost().HasFocus);
        }

        [Fact]
        public void OutlookIdIsReadFromTheQuery()
        {
            string outlookId;
            // The outlook_id value is percent-decoded, so AAMk%3D1 becomes AAMk=1, and other query
            // parameters such as mini do not get in the way.
            Assert.True(PriderixController.TryGetOutlookId("https://win.tasks.example/app?mini=1&outlook_id=AAMk%3D1", out outlookId));
            Assert.Equal("AAMk=1", outlookId);
            // An empty value fails, and so does a relative address without scheme or host even
            // though it carries outlook_id.
            Assert.False(PriderixController.TryGetOutlookId("https://win.tasks.example/app?outlook_id=", out outlookId));
            Assert.False(PriderixController.TryGetOutlookId("app?outlook_id=2", out outlookId));
        }

        [Fact]
        public void SafeFolderIsCreatedUnderTheApplicationId()
        {
            // ApplicationId was set to Tests by TestSupport's static constructor, so the expected
            // path is LocalApplicationData, then Priderix, then Tests, and the call must also
            // create it.
            var folder = PriderixController.GetSafeFolder();

            Assert.True(Directory.Exists(folder));
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priderix", "Tests"), folder);
        }

        [Fact]
        public void ServiceLinkWithAQueryOpensTheChildWindowWhoseLinksAreRouted()
        {
            var webControl = TestSupport.LiveBrowser();
            ChildWindow childWindow = null;
            // The factory stores each ChildWindow the service asks for, so the test sees whether a
            // popup built one and which was built last.
            var browserService = new XiliumBrowserService(webControl, TestSupport.Log, () => childWindow = new ChildWindow());
            browserService.Initialize(configuration.GetStartupPriderixUri());

            // A foreign host whose name only holds the service's domain goes to the system.
            TestSupport.ExpectOpened("mailto:team@mail.notpriderix.com");
            TestSupport.Popup(webControl, "mailto:team@mail.notpriderix.com");
            // No child window was built for the foreign address.
            Assert.Null(childWindow);
            Assert.True(TestSupport.Opened("mailto:team@mail.notpriderix.com"));

            var link = new Uri("https://win.priderix.com/tasks/7?view=full");
            // Handled tells the engine not to open its own popup; the service shows the link,
            // query included, in a ChildWindow that shares the test log.
            Assert.True(TestSupport.Popup(webControl, link.AbsoluteUri).Handled);

            Assert.NotNull(childWindow);
            Assert.True(childWindow.Visible);
            Assert.Equal(link, childWindow.Source);
            Assert.Same(TestSupport.Log, childWindow.Log);

            // A service link from the child window opens another one.
            var firstChildWindow = childWindow;
            // The child's private webControl field is read by reflection so a popup can be raised
            // from inside the child window.
            var childWebControl = (Controls.WebControlEx)typeof(ChildWindow).GetField("webControl", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(firstChildWindow);
            var next = new Uri("https://outlook.priderix.com/tasks/8?view=full");
            TestSupport.Popup(childWebControl, next.AbsoluteUri);
            // The child's popup goes through the same factory, so childWindow now refers to a
            // second window; both are closed at the end.
            Assert.NotSame(firstChildWindow, childWindow);
            Assert.Equal(next, childWindow.Source);
            firstChildWindow.Close();
            childWindow.Close();
        }

        [Fact]
        public void MailtoNavigationIsCancelledAndHandedToTheSystem()
        {
            var webControl = TestSupport.LiveBrowser();
            // A null child-window factory suffices because no popup is raised here.
            var browserService = new XiliumBrowserService(webControl, TestSupport.Log, null);
            browserService.Initialize(configuration.GetStartupPriderixUri());
            TestSupport.ExpectOpened("mailto:someone@mail.example");

            // Loading a mailto address leaves the page on the startup address and hands the
            // address to the opener prepared by ExpectOpened.
            browserService.Load(new Uri("mailto:someone@mail.example"));

            Assert.Equal(configuration.GetStartupPriderixUri(), webControl.Source);
            Assert.True(TestSupport.Opened("mailto:someone@mail.example"));
        }

        [Fact]
        public void MailAddedBeforeTheBrowserIsLiveIsSentOnceItIs()
        {
            // CreateControl is not called yet, so no browser exists when AddItem runs and the mail
            // has to wait until the control is created.
            var webControl = new Controls.WebControlEx();
            var browserService = new XiliumBrowserService(webControl, TestSupport.Log, null);
            browserService.Initialize(configuration.GetStartupPriderixUri());

            browserService.AddItem(new OutlookJson { OutlookId = "AAMk-9", Subject = "Plan" });
            webControl.CreateControl();

            // The item arrives as one addOutlookEmail call whose JSON uses the keys outlook_id and
            // subject.
            Assert.True(TestSupport.WaitFor(() => webControl.Browser.GetMainFrame().LastJavaScript != null));
            Assert.Equal("addOutlookEmail({\"outlook_id\":\"AAMk-9\",\"subject\":\"Plan\"});", webControl.Browser.GetMainFrame().LastJavaScript);

            // The load's two DOM-ready calls send it once, on this, the window's thread.
            TestSupport.WaitFor(() => false, 1500);
            // After waiting the full 1500 ms while pumping messages, exactly one Send script line
            // may be logged, tagged with the current thread's name or, failing that, its managed
            // id.
            var sent = TestSupport.Log.GetLogDump().Split('\n').Where(line => line.Contains("Send script(addOutlookEmail)"));
            Assert.Contains("[" + (Thread.CurrentThread.Name ?? Thread.CurrentThread.ManagedThreadId.ToString()) + "]", Assert.Single(sent));
        }

        [Fact]
        public void ExceptionReportHoldsTheExceptionTheRegisteredPartsAndTheHat()
        {
            // The report begins with its header and holds the exception text. It has three
            // numbered sections, for operating system, application and network, and ends with the
            // closing line and a newline.
            var report = new ExceptionReporter(new InvalidOperationException("broken state"), true).Report;

            Assert.StartsWith("*****Exception report", report);
            Assert.Contains("System.InvalidOperationException: broken state", report);
            Assert.Contains("--- Report #1 from Operating system ---", report);
            Assert.Contains("--- Report #2 from Application ---", report);
            Assert.Contains("--- Report #3 from Network ---", report);
            Assert.EndsWith("***** End report *****" + Environment.NewLine, report);
        }

        [Fact]
        public void UnhandledExceptionGoesToTheHandlerOfItsNearestRegisteredBaseType()
        {
            ExceptionDescription general = null, argument = null;
            // ArgumentNullException derives from ArgumentException, which is closer than
            // Exception, so only the ArgumentException handler may be called.
            UnhandledExceptionsReporter.AddIgnoredException<Exception>(d => { general = d; return false; });
            UnhandledExceptionsReporter.AddIgnoredException<ArgumentException>(d => { argument = d; return false; });
            try
            {
                var exception = new ArgumentNullException("value");
                // Calls the private static AppDomain handler by reflection with a null target;
                // false in the event args is the IsTerminating flag.
                TestSupport.Protected(typeof(UnhandledExceptionsReporter), "CurrentDomainExceptionHandler", null, this, new UnhandledExceptionEventArgs(exception, false));

                Assert.Null(general);
                Assert.Same(exception, argument.ExceptionObject);
                Assert.True(argument.Unhandled);
            }
            finally
            {
                // Registrations are static, so they are removed in finally even when an assertion
                // fails, keeping them out of later tests.
                UnhandledExceptionsReporter.RemoveIgnoredException<Exception>();
                UnhandledExceptionsReporter.RemoveIgnoredException<ArgumentException>();
            }
        }

        [Fact]
        public void WrittenIdReachesTheReader()
        {
            string received = null;
            // The handler is attached and reading started before Write, so the reader is listening
            // when the id is written.
            var connectivity = ProcessConnectivity.Instance;
            connectivity.DataRecived += (sender, e) => received = e.Data;
            connectivity.StartRead();

            connectivity.Write("AAMk-42");

            Assert.True(TestSupport.WaitFor(() => received == "AAMk-42"));
        }
    }
}
