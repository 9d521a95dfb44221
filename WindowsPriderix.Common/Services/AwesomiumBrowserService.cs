/*
 * Wraps an Awesomium web view behind the browser service interface, re-raising its title and
 * DOM-ready notifications as the service's own events and choosing where external links open.
 * Initialize records the start-up URI, subscribes the view's handlers and then loads that URI. The
 * static InitializeWebCore sets up the shared web core beforehand, and Dispose shuts it down.
 * Links open either in the system browser or in a child window whose created views come back
 * through the same routing.
 */
using System;
using System.Diagnostics;
using System.IO;
using WindowsPriderix.Services.Contracts;
using Awesomium.Core;

namespace WindowsPriderix.Services
{
    public class AwesomiumBrowserService : IBrowserService, IDisposable
    {
        /// <summary>
        /// Factory for child windows; when it is null, external links are dropped instead of
        /// opened.
        /// </summary>
        readonly Func<IChildWindow> _getChildWindow;

        readonly ILoggingService _loggingService;
        IWebViewEx _browser;
        /// <summary>
        /// Set only by Initialize, so GetStartupUri returns null before then.
        /// </summary>
        Uri _startupUri;

        public AwesomiumBrowserService(IWebViewEx browser, ILoggingService loggingService, Func<IChildWindow> getChildWindow)
        {
            _loggingService = loggingService;
            _browser = browser;
            _getChildWindow = getChildWindow;
        }

        #region IBrowserService Members
        public event EventHandler<BrowserAddressChangesEventArgs> AddressChanged;
        public event EventHandler<UpdateCountChangedEventArgs> UpdateCountChanged;
        public event EventHandler<BrowserTitleChangedEventArgs> TitleChanged;

        public bool Started
        {
            get { return _browser.IsLive; }
        }

        public Uri GetStartupUri()
        {
            return _startupUri;
        }

        public void SetContextMenu(object contextMenu)
        {
            _browser.ContextMenu = contextMenu;
        }

        public void Initialize(Uri startupUri)
        {
            _startupUri = startupUri;
            _loggingService.LogInfo("Initializing browser with start-up URI " + startupUri.AbsoluteUri);
            CreateBrowserInstance(startupUri);
        }
        #endregion

        /// <summary>
        /// Configures the process-wide web core once. A call while it is already running returns
        /// without applying the new cache folder. Cache and cookies persist under cacheFolder
        /// inside the safe folder.
        /// </summary>
        public static void InitializeWebCore(string cacheFolder)
        {
            if (WebCore.IsRunning)
            {
                return;
            }
            var safeFolder = PriderixController.GetSafeFolder();
            var cachePath = Path.Combine(safeFolder, cacheFolder);
            var config = new WebCoreConfig
            {ProxyConfigScript = "auto", SaveCacheAndCookies = true, UserDataPath = cachePath, LogLevel = LogLevel.Verbose};
            WebCore.Initialize(config);
        }

        void CreateBrowserInstance(Uri startupUri)
        {
            var browser = _browser;

            // Handlers are attached before Load so that the first navigation's events reach them.
            browser.TitleReceived += (s, e) =>
                                    {
                                        if (TitleChanged != null)
                                            TitleChanged(this, new BrowserTitleChangedEventArgs(_browser.Title));
                                    };
            browser.OpenExternalLink += OnOpenExternalLink;
            browser.BeginNavigation +=
                (s, e) =>
                    {
                        _loggingService.LogInfo("BeginNavigation Url {0} frame {1}", e.Url, e.FrameName);
                        var uri = new Uri(e.Url);
                        // mailto URLs go to the shell's default handler; this handler does not
                        // cancel the navigation itself.
                        if (uri.Scheme.ToLower() == "mailto")
                        {
                            Process.Start(uri.ToString());
                        }
                    };
            browser.DomReady +=
                (s, e) =>
                    {
                        // AddressChanged fires with the view's current Source once the DOM is
                        // ready, not when navigation begins.
                        _loggingService.LogInfo("DomReady {0}", _browser.Source.ToString());
                        if (AddressChanged != null)
                            AddressChanged(this, new BrowserAddressChangesEventArgs(_browser.Source));
                    };
            Load(startupUri);
        }

        /// <summary>
        /// Child windows get this same handler, so links opened from a child follow the same rules.
        /// </summary>
        void OnOpenExternalLink(object sender, OpenExternalLinkEventArgs e)
        {
            _loggingService.LogInfo("OpenExternalLink from {0} to {1}", e.Source, e.Url);
            var browser = sender as IWebViewEx;
            if (browser == null)
                return;
            if (!browser.IsLive)
                return;
            if (_getChildWindow == null)
                return;

            var uri = new Uri(e.Url);

            // && binds tighter than ||. A link therefore leaves the app for the bare domain, for
            // the win and outlook subdomains when there is no query, and for any host not ending
            // in .priderix.com. Example: win.priderix.com/x?id=1 and other.priderix.com open in a
            // child window, while example.org goes to the system browser.
            if (uri.Host.Equals("priderix.com", StringComparison.InvariantCultureIgnoreCase) || 
                ((uri.Host.Equals("win.priderix.com", StringComparison.InvariantCultureIgnoreCase) ||
                uri.Host.Equals("outlook.priderix.com", StringComparison.InvariantCultureIgnoreCase)) &&
                string.IsNullOrEmpty(uri.Query) ||
                !uri.Host.EndsWith(".priderix.com", StringComparison.InvariantCultureIgnoreCase)))
            {
                // Only http, https and mailto are passed to the system browser; other schemes are
                // logged and dropped.
                if (!IsSystemBrowserScheme(uri))
                {
                    _loggingService.LogInfo("Not opening link with scheme {0}", uri.Scheme);
                    return;
                }
                Process.Start(uri.AbsoluteUri);
                return;
            }
            var childWindow = _getChildWindow();
            childWindow.ShowCreatedWebView = OnOpenExternalLink;
            childWindow.Source = new Uri(e.Url);
            childWindow.Show();
        }

        static bool IsSystemBrowserScheme(Uri uri)
        {
            return string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(uri.Scheme, Uri.UriSchemeMailto, StringComparison.OrdinalIgnoreCase);
        }

        #region IBrowserService Members
        public void Load(Uri resourceUri)
        {
            _browser.LoadURL(resourceUri.ToString());
        }

        public void Reload()
        {
            _browser.Reload();
        }

        public bool GetCanGoBack()
        {
            // Back is possible only when the history holds at least one earlier entry.
            return _browser.HistoryBackCount > 0;
        }

        public void Back()
        {
            _browser.GoBack();
        }


        public void ClearCookies()
        {
            _loggingService.LogInfo("Deleting all cookies");
            // Clears cookies in the shared web core, which affects every view and not only this
            // one.
            WebCore.ClearCookies();
        }

        public Uri GetLocation()
        {
            return _browser.Source;
        }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Disposing the view also shuts down the shared web core for the whole process.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _browser != null)
            {
                _loggingService.LogInfo("Disposing browser");
                _browser.Dispose();
                if (WebCore.IsRunning)
                {
                    WebCore.Shutdown();
                }
                _loggingService.LogInfo("Disposed browser");
            }
        }
    }
}
