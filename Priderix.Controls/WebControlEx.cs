/*
 * Wraps the Windows Forms Chromium browser control as an IWebViewEx. URL loads and zoom changes
 * requested before the native browser exists are stored and replayed in OnBrowserAfterCreated,
 * which also sets IsLive so that ExecuteJs starts working. Chromium load, address, title and
 * pop-up callbacks are raised as IWebViewEx events, marshalled to the UI thread with Invoke when
 * needed. Every load end and every address change also checks Source for a mail id and passes it
 * to PriderixController.OpenMail. GetCookie reads a single cookie through PriderixCookieVisitor
 * and returns it as a task.
 */
using Xilium.CefGlue.WindowsForms;

namespace Priderix.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using WindowsPriderix.Services;
    using WindowsPriderix.Services.Contracts;
    using WindowsPriderix.Services.BrowserServices;
    using Xilium.CefGlue;

    public class WebControlEx : CefWebBrowser, IWebViewEx
    {
        /// <summary>
        /// URL requested while Browser was null; it is replayed in OnBrowserAfterCreated and reset
        /// to empty by the next LoadURL that reaches a live browser.
        /// </summary>
        private string _delayLoad;

        /// <summary>
        /// Substrings of pop-up URLs that Chromium may open itself; callers can set the list but
        /// not read it back.
        /// </summary>
        public IEnumerable<string> HandledExternalLinks { private get; set; }


        public WebControlEx()
        {
            // These settings are assigned before the native browser is created and turn on
            // application cache and local storage.
            BrowserSettings = new CefBrowserSettings
            {
                ApplicationCache = CefState.Enabled
                , LocalStorage = CefState.Enabled
            };
        }

        protected override CefWebClient CreateWebClient()
        {
            // Routes client callbacks through PriderixWebClient, which trims the context menu and
            // handles the mail process message.
            return new PriderixWebClient(this);
        }

        #region IWebViewEx implementation
        object IWebViewEx.ContextMenu
        {
            get
            {
                return this.ContextMenu;
           }
            // The cast throws InvalidCastException for anything that is not a Windows Forms
            // ContextMenu.
            set { this.ContextMenu = (ContextMenu) value; }
        }
       

        public IntPtr NativeView
        {
            get
            {
                // No native view handle is exposed, and the setter ignores its value.
                return IntPtr.Zero;
            }
            set
            {

            }
        }

        public event EventHandler<BrowserBeginNavigationEventArgs> BrowserBeginNavigation;
        public event EventHandler BrowserDomReady;
        public event EventHandler<BrowserOpenExternalLinkEventArgs> BrowserOpenExternalLink;
        public event EventHandler<BrowserTitleChangedEventArgs> BrowserTitleReceived;

        protected override void OnLoadEnd(LoadEndEventArgs e)
        {
            base.OnLoadEnd(e);
            OnDomReady();
            // If a load ends on about:blank while a URL was last requested through LoadURL, that
            // URL is loaded again.
            if (this.Address == "about:blank" && !string.IsNullOrEmpty(_targetUrl))
            {
                LoadURL(_targetUrl);
            }
        }

        private void OnDomReady()
        {
            if (BrowserDomReady != null)
            {
                // Raised directly on the UI thread; from any other thread Invoke blocks until the
                // handlers have run on the UI thread.
                if (!InvokeRequired)
                {
                    BrowserDomReady(this, EventArgs.Empty);
                }
                else
                {
                    Invoke(BrowserDomReady, this, EventArgs.Empty);
                }
            }

            // Open the mail in Outlook if this is Priderix outlook url.
            string outlookId;
            // Runs after every load end and every address change, so the same id can reach
            // OpenMail more than once for one page.
            if (PriderixController.TryGetOutlookId(this.Source.ToString(), out outlookId))
            {
                if (PriderixController.OpenMail != null)
                {
                    PriderixController.OpenMail(outlookId);
                }
            }
        }

        protected override void OnAddressChanged(AddressChangedEventArgs e)
        {
            base.OnAddressChanged(e);
            OnDomReady();
        }

        /// <summary>
        /// Pop-ups matching any HandledExternalLinks substring stay inside Chromium; all others are
        /// cancelled here and go to BrowserOpenExternalLink, or to the shell when it has no listener.
        /// </summary>
        protected override void OnBeforePopup(BeforePopupEventArgs e)
        {
            base.OnBeforePopup(e);
            if (HandledExternalLinks != null && ( HandledExternalLinks.Any(x => e.TargetUrl.Contains(x))))
            {
                return;
            }
            e.Handled = true;
            Uri target;
            var openExternalLink = BrowserOpenExternalLink;
            // With a listener and an absolute URL the listener decides; a relative or malformed
            // URL falls through to the check below, which also rejects it, so nothing opens.
            if (openExternalLink != null && Uri.TryCreate(e.TargetUrl, UriKind.Absolute, out target))
            {
                var openExternalLinkEventArgs = new BrowserOpenExternalLinkEventArgs(target, Source);
                if (!InvokeRequired)
                {
                    openExternalLink(this, openExternalLinkEventArgs);
                }
                else
                {
                    Invoke(openExternalLink, this, openExternalLinkEventArgs);
                }
                return;
            }
            // Without a listener, only http, https and mailto URLs are handed to the shell through
            // Process.Start; a file: URL, for example, is dropped.
            if (Uri.TryCreate(e.TargetUrl, UriKind.Absolute, out target)
                && (target.Scheme == Uri.UriSchemeHttp
                    || target.Scheme == Uri.UriSchemeHttps
                    || target.Scheme == Uri.UriSchemeMailto))
            {
                Process.Start(target.AbsoluteUri);
            }
        }


        protected override void OnTitleChanged(TitleChangedEventArgs e)
        {
            base.OnTitleChanged(e);
            if (this.BrowserTitleReceived != null)
            {
                if (!this.InvokeRequired)
                {
                    BrowserTitleReceived(this, new BrowserTitleChangedEventArgs(e.Title));    
                }
                else
                {
                    this.Invoke(BrowserTitleReceived, this, new BrowserTitleChangedEventArgs(e.Title));
                }
                
            }
        }

        protected override void OnLoadStart(LoadStartEventArgs e)
        {
            base.OnLoadStart(e);
            if (this.BrowserBeginNavigation != null)
            {
                // Built from the URL and name of the frame that is loading.
                var beginNavigationEventArgs = new BrowserBeginNavigationEventArgs(e.Frame.Url, e.Frame.Name);
                if (!InvokeRequired)
                {
                    this.BrowserBeginNavigation(this, beginNavigationEventArgs);
                }
                else
                {
                    Invoke(this.BrowserBeginNavigation, this, beginNavigationEventArgs);
                }
             
                // Cancel is read after the handlers return, which Invoke guarantees because it is
                // synchronous. Cancelling navigates back instead of stopping the load.
                if (beginNavigationEventArgs.Cancel)
                {
                    GoBack();
                }
            }
        }
        #endregion

        /// <summary>
        /// Only ever set to true, once the native browser exists; until then ExecuteJs does
        /// nothing.
        /// </summary>
        public bool IsLive { get; private set; }

        public void GoBack()
        {
            // GoBack, GoForward, Reload and CanGoBack call Browser directly and expect it to have
            // been created.
            Browser.GoBack();
        }

        public void GoForward()
        {
            Browser.GoForward();
        }

        /// <summary>
        /// Replays deferred work in order: the pending URL first, then IsLive, then the stored zoom
        /// level.
        /// </summary>
        protected override void OnBrowserAfterCreated(CefBrowser browser)
        {
            base.OnBrowserAfterCreated(browser);

            if (!string.IsNullOrEmpty(_delayLoad))
            {
                LoadURL(_delayLoad);
            }
            IsLive = true;

            if (_delayedZoomLevel.HasValue)
            {
                SetZoomLevel(_delayedZoomLevel.Value);
            }
        }

        private string _targetUrl;

        public bool LoadURL(string url)
        {
            if (this.Browser == null)
            {
                // Only the latest URL is kept, and true is returned although nothing has loaded
                // yet.
                _delayLoad = url;
                return true;
            }
            
            // Any load in progress is stopped before the main frame navigates.
            Browser.StopLoad();

            Browser.GetMainFrame().LoadUrl(url);

            _delayLoad = string.Empty;
            // Remembered for the about:blank reload in OnLoadEnd.
            _targetUrl = url;
            return true;
        }

        public Uri Source
        {
            get
            {
                if (this.Address == null)
                    return null;
                // Throws UriFormatException when Address is not an absolute URI.
                return new Uri(this.Address);
            }
            set
            {
                // A null Source, as the designer sets, loads nothing.
                if (value != null)
                {
                    LoadURL(value.ToString());
                }
            }
        }

        public void Reload()
        {
            Browser.Reload();
        }

        public bool CanGoBack()
        {
            return Browser.CanGoBack;
        }


        /// <summary>
        /// Builds a call expression: ExecuteJs("f", 1, "a") runs f(1, a). Each argument is inserted
        /// as its ToString text, so strings appear without quotes unless the caller adds them.
        /// </summary>
        public void ExecuteJs(string js, params object[] args)
        {
            if (!IsLive)
                return;

            var frame = Browser.GetMainFrame();

            if (frame == null)
                return;

            var buffer = new StringBuilder();

            buffer.Append(js);
            buffer.Append("(");
            
            foreach (var arg in args)
            {
                buffer.AppendFormat("{0}, ", arg);
            }

            // Strips the ", " left after the last argument; with no arguments the script is just
            // js();
            if (args.Length > 0)
                buffer.Remove(buffer.Length - 2, 2);

            buffer.Append(");");

            frame.ExecuteJavaScript(buffer.ToString(), String.Empty, 0);
        }

        public ILoggingService Log { get; set; }

        /// <summary>
        /// The task completes when the visitor reports its last cookie, or none; if the store
        /// refuses the visit it fails instead.
        /// </summary>
        public Task<string> GetCookie(string key)
        {
            var taskCompletionSource = new TaskCompletionSource<string>();
            var cookieSelector = new Func<KeyValuePair<string, string>, bool>(x => x.Key == key);

            // Each call creates a cookie manager over the Priderix\Windows\Cache folder under
            // local application data.
            var store = CefCookieManager.Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Priderix\Windows\Cache"), true, null);

            var cookieVisitor = new PriderixCookieVisitor();
            cookieVisitor.VisitCompleted += cookies =>
            {
                // The dictionary holds each name once, so this yields that cookie's value, or null
                // when no cookie has the name.
                var result = cookies.Any(cookieSelector) ? cookies.First(cookieSelector).Value : null;
                taskCompletionSource.TrySetResult(result);
            };

            if (!store.VisitAllCookies(cookieVisitor))
            {
                taskCompletionSource.SetException(new InvalidOperationException("Cannot access cookie store"));
            }

            return taskCompletionSource.Task;
        }

        /// <summary>
        /// Zoom level requested while Browser was null; OnBrowserAfterCreated applies it through
        /// SetZoomLevel, which then clears it.
        /// </summary>
        private double? _delayedZoomLevel;

        public void SetZoomLevel(double zoomLevel)
        {
            if (Browser == null)
            {
                _delayedZoomLevel = zoomLevel;
            }
            else
            {
                Browser.GetHost().SetZoomLevel(zoomLevel);
                _delayedZoomLevel = null;
            }
        }

        public void SetFocus()
        {
            // Does nothing before the browser is created.
            if (Browser != null)
            {
                Browser.GetHost().SetFocus(true);
            }
        }

        string IWebViewEx.Title
        {
            get { return base.Title; }
        }
    }

    public class PriderixCookieVisitor : CefCookieVisitor
    {
        /// <summary>
        /// Created on the first Visit, so it stays null when the store had no cookies, which is
        /// what Dispose checks.
        /// </summary>
        IDictionary<string, string> Cookies { get; set; }

        protected override bool Visit(CefCookie cookie, int count, int total, out bool delete)
        {
            if (Cookies == null)
                Cookies = new Dictionary<string, string>();

            // A later cookie with the same name overwrites an earlier one, so cookies with equal
            // names from different domains or paths collapse into one entry.
            if (Cookies.ContainsKey(cookie.Name))
                Cookies[cookie.Name] = cookie.Value;
            else
                Cookies.Add(cookie.Name, cookie.Value);

            // count is zero-based: with a total of 3, completion is raised on the call with count
            // 2.
            if (count >= (total-1))
                OnVisitCompleted(Cookies);

            // Keeps every cookie and asks the store to continue with the next one.
            delete = false;
            return true;
        }

        /// <summary>
        /// The store never calls Visit when it holds no cookies, so the empty set is reported when
        /// the visitor is released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (Cookies == null)
                OnVisitCompleted(new Dictionary<string, string>());
            base.Dispose(disposing);
        }

        public event Action<IDictionary<string, string>> VisitCompleted;

        protected virtual void OnVisitCompleted(IDictionary<string, string> cookies)
        {
            // The delegate is copied first so that an unsubscribe between the null check and the
            // call cannot leave a null to invoke.
            Action<IDictionary<string, string>> handler = VisitCompleted;
            if (handler != null) handler(cookies);
        }
    }
}
