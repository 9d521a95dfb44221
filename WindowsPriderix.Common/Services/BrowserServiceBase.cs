/*
 * Wraps an IWebViewEx browser control and turns its raw events into address and title events. It
 * also pushes mail items into the loaded page by calling page-side JavaScript functions with a
 * JSON argument. Initialize records the start-up URI, attaches the browser handlers and loads the
 * page. Navigation to mailto links goes to the system mail handler or is suppressed, and
 * new-window requests either open externally or in a child window made by the supplied factory.
 * Items added before the browser is live are held and delivered shortly after the next DOM-ready
 * event.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using WindowsPriderix.Services.BrowserServices;
using WindowsPriderix.Services.Contracts;

namespace WindowsPriderix.Services
{
    public class BrowserServiceBase : IBrowserService
    {
        /// <summary>
        /// The wrapped browser instance
        /// </summary>
        private IWebViewEx _browser;

        /// <summary>
        /// The URI used to load the entire web client
        /// </summary>
        private Uri _startupUri;

        /// <summary>
        /// Factory for child windows; when it is null, new-window requests are dropped.
        /// </summary>
        private readonly Func<IChildWindow> _getChildWindow;
        private readonly ILoggingService _loggingService;
        /// <summary>
        /// Holds the latest item passed to AddItem while the browser was not live. A newer one
        /// replaces it, and a successful AddItem clears it.
        /// </summary>
        private OutlookJson _outlookDataToProcess;

        #region Events

        public virtual event EventHandler<BrowserAddressChangesEventArgs> AddressChanged;           // raised when the browsing URI changes

        public event EventHandler<UpdateCountChangedEventArgs> UpdateCountChanged;     // raised when there is a new update count

        public virtual event EventHandler<BrowserTitleChangedEventArgs> TitleChanged;
        #endregion

        public BrowserServiceBase(IWebViewEx browser, ILoggingService loggingService,
            Func<IChildWindow> getChildWindow)
        {
            _loggingService = loggingService;
            _browser = browser;
            _getChildWindow = getChildWindow;
            // Gives the browser this service's logger unless one was already assigned.
            if (_browser.Log == null)
            {
                _browser.Log = _loggingService;
            }
            AutoOpenMailApp = true;
        }

        public bool Started => _browser.IsLive;

        public bool AutoOpenMailApp { get; set; }

        #region Initialization

        public Task<string> GetCookie(string key) => _browser.GetCookie(key);

        public void SetZoomLevel(double zoomLevel)
        {
            _browser.SetZoomLevel(zoomLevel);
        }

        public void Focus()
        {
            _browser.SetFocus();
        }

        public Uri GetStartupUri() => _startupUri;

        public void SetContextMenu(object contextMenu)
        {
            _browser.ContextMenu = contextMenu;
        }

        /// <summary>
        /// Starts the browser with the given start-up URI
        /// </summary>
        public void Initialize(Uri startupUri)
        {
            _startupUri = startupUri;

            _loggingService.LogInfo($"Initializing browser with start-up URI {startupUri.AbsoluteUri}");

            CreateBrowserInstance(startupUri);
        }

        private void CreateBrowserInstance(Uri startupUri)
        {
            _browser.BrowserTitleReceived += (s, e) => // Windows Title
            {
                TitleChanged?.Invoke(this, new BrowserTitleChangedEventArgs(_browser.Title));
            };
            _browser.BrowserOpenExternalLink += OnBrowserOpenExternalLink; // new tab links
            // For mailto links with AutoOpenMailApp on, hands the URI to the shell so the default
            // mail program opens it, and cancels the navigation. With it off, reloads the current
            // page address without cancelling.
            _browser.BrowserBeginNavigation += (s, e) =>
            {
                _loggingService.LogInfo("BrowserBeginNavigation Url {0} frame {1}", e.Url, e.FrameName);
                var uri = e.Url;
                if (IsMailToUri(uri))
                {
                    if (!AutoOpenMailApp)
                    {
                        _browser.LoadURL(_browser.Source.ToString());
                    }
                    else
                    {
                        Process.Start(uri.ToString());
                        e.Cancel = true;
                    }
                }
            };
            _browser.BrowserDomReady += (s, e) =>
            {
                _loggingService.LogInfo("BrowserDomReady {0}", _browser.Source.ToString());
                AddressChanged?.Invoke(this, new BrowserAddressChangesEventArgs(_browser.Source));

                //Outlook
                if (_outlookDataToProcess != null)
                {
                    // Waits one second on a pool thread, then runs the continuation on the
                    // synchronization context current in this handler;
                    // TaskScheduler.FromCurrentSynchronizationContext requires such a context to
                    // exist. The field is checked again because an AddItem call during that second
                    // may already have delivered and cleared it.
                    Task.Factory
                    .StartNew(() =>
                    {
                        Thread.Sleep(1000);
                    })
                    .ContinueWith(_ =>
                    {
                        if (_outlookDataToProcess != null)
                        {
                            AddItem(_outlookDataToProcess);
                        }
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }
            };

            Load(startupUri);
        }

        private bool IsMailToUri(Uri uri)
        {
            var scheme = uri.Scheme.ToLower();
            return scheme == "mailto";
        }

        /// <summary>
        /// Only http, https and mailto URIs may be handed to Process.Start; null and relative URIs
        /// are refused.
        /// </summary>
        private static bool IsExternalLinkScheme(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri)
            {
                return false;
            }
            var scheme = uri.Scheme.ToLowerInvariant();
            return scheme == Uri.UriSchemeHttp || scheme == Uri.UriSchemeHttps || scheme == Uri.UriSchemeMailto;
        }

        private void OnBrowserOpenExternalLink(object sender, BrowserOpenExternalLinkEventArgs e)
        {
            _loggingService.LogInfo("BrowserOpenExternalLink from {0} to {1}", e.Source, e.Url);
            var webEx = sender as IWebViewEx;
            if (webEx == null)
            {
                return;
            }
            if (!webEx.IsLive)
            {
                return;
            }
            if (_getChildWindow == null)
            {
                return;
            }
            var url = e.Url;
            // Because && binds tighter than ||, this reads: host is priderix.com, or host is win
            // or outlook with no query, or host is outside .priderix.com. For example,
            // win.priderix.com?id=5 fails all three and opens in a child window, while
            // win.priderix.com with no query, or example.org, opens externally.
            if (url.Host.Equals("priderix.com", StringComparison.InvariantCultureIgnoreCase) ||
                (url.Host.Equals("win.priderix.com", StringComparison.InvariantCultureIgnoreCase) ||
                url.Host.Equals("outlook.priderix.com", StringComparison.InvariantCultureIgnoreCase)) &&
                string.IsNullOrEmpty(url.Query) ||
                !url.Host.EndsWith(".priderix.com", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!IsExternalLinkScheme(url))
                {
                    _loggingService.LogInfo("BrowserOpenExternalLink ignored for scheme {0}", url.Scheme);
                    return;
                }
                Process.Start(e.Url.ToString());
                return;
            }
            var childWindow = _getChildWindow();
            // Pointing the child's new-window callback back at this method applies the same
            // routing to links opened from inside the child.
            childWindow.ShowCreatedWebView = OnBrowserOpenExternalLink;
            childWindow.Source = e.Url;
            childWindow.Log = _loggingService;
            childWindow.Show();
        }

        /// <summary>
        /// Loads a resource into the browser control
        /// </summary>
        public void Load(Uri resourceUri)
        {
            _browser.LoadURL(resourceUri.ToString());
        }

        /// <summary>
        /// Causes the current browser to reload
        /// </summary>
        public void Reload()
        {
            _browser.Reload();
        }

        /// <summary>
        /// Determines if the browser can navigate back
        /// </summary>
        /// <returns></returns>
        public bool GetCanGoBack()
        {
            return _browser.CanGoBack();
        }

        /// <summary>
        /// Causes the browser to navigate back
        /// </summary>
        public void Back()
        {
            _browser.GoBack();
        }

        #endregion

        #region Client-side Integration

        /// <summary>
        /// The base version only logs. Derived classes can override it to do the actual deleting.
        /// </summary>
        public virtual void ClearCookies()
        {
            _loggingService.LogInfo("Deleting all cookies");
        }

        /// <summary>
        /// Unlike AddItem, this does nothing when the browser is not live, so the item is not kept
        /// for later.
        /// </summary>
        public void ShowItem(OutlookJson outlookJson)
        {
            if (!_browser.IsLive)
            {
                return;
            }
            // The item is serialized to one JSON string and passed as the only argument of the
            // page function setOutlookEmail.
            object[] args = { JSONHelper.Serialize(outlookJson) };
            _loggingService.LogInfo("Send script (setOutlookEmail)");
            _browser.ExecuteJs("setOutlookEmail", args);
            _loggingService.LogInfo("Script completed");
        }

        public void AddItem(OutlookJson outlookJson)
        {
            if (!_browser.IsLive)
            {
                // Stored so the DOM-ready handler can deliver it once a page has loaded.
                _outlookDataToProcess = outlookJson;
                return;
            }
            object[] args = { JSONHelper.Serialize(outlookJson) };
            _loggingService.LogInfo("Send script(addOutlookEmail)");
            _browser.ExecuteJs("addOutlookEmail", args);
            _loggingService.LogInfo("Script completed");
            // Clearing the pending item stops the DOM-ready continuation from adding it a second
            // time.
            _outlookDataToProcess = null;
        }

        public Uri GetLocation() => _browser.Source;

        #endregion

        #region IDispose, cleanup, and GC

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases only the wrapped browser, and only on an explicit Dispose. This class has no
        /// finalizer of its own, so the GC.SuppressFinalize call matters only to subclasses that
        /// add one.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _browser != null)
            {
                _loggingService.LogInfo("Disposing browser");
                _browser.Dispose();
                _loggingService.LogInfo("Disposed browser");
            }
        }

        #endregion
    }
}
