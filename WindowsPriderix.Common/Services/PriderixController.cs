using System;
using System.Diagnostics;
using System.IO;
using WindowsPriderix.Services.Contracts;

namespace WindowsPriderix.Services
{
    /// <summary>
    /// What the program's menus and hot keys ask of the web client, over the browser service.
    /// </summary>
    public class PriderixController
    {
        private const string OutlookIdParameter = "outlook_id";

        private readonly IBrowserService _browserService;
        private readonly IConfigurationServiceBase _configurationService;
        private readonly ILoggingService _loggingService;

        /// <summary>
        /// Names the program's own folder under LocalApplicationData\Priderix.
        /// </summary>
        public static string ApplicationId { get; set; }

        /// <summary>
        /// Opens a mail, by its Outlook id, in the mail program.
        /// </summary>
        public static Action<string> OpenMail { get; set; }

        public PriderixController(IBrowserService browserService, IConfigurationServiceBase configurationService, ILoggingService loggingService)
        {
            _browserService = browserService;
            _configurationService = configurationService;
            _loggingService = loggingService;
        }

        public event EventHandler<BrowserTitleChangedEventArgs> TitleChanged
        {
            add { _browserService.TitleChanged += value; }
            remove { _browserService.TitleChanged -= value; }
        }

        public event EventHandler<UpdateCountChangedEventArgs> UpdateCountChanged
        {
            add { _browserService.UpdateCountChanged += value; }
            remove { _browserService.UpdateCountChanged -= value; }
        }

        /// <summary>
        /// LocalApplicationData\Priderix\ApplicationId, created when missing.
        /// </summary>
        public static string GetSafeFolder()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priderix", ApplicationId);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// True when url is absolute and its query holds a non-empty outlook_id.
        /// </summary>
        public static bool TryGetOutlookId(string url, out string outlookId)
        {
            outlookId = null;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return false;
            }
            foreach (var parameter in uri.Query.TrimStart('?').Split('&'))
            {
                var pair = parameter.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0] == OutlookIdParameter && pair[1].Length > 0)
                {
                    outlookId = Uri.UnescapeDataString(pair[1].Replace('+', ' '));
                    return true;
                }
            }
            return false;
        }

        public void Initialize()
        {
            _browserService.Initialize(_configurationService.GetStartupPriderixUri());
        }

        public void SetScalingLevel(double scalingLevel)
        {
            _browserService.SetZoomLevel(scalingLevel);
        }

        public void Home()
        {
            _browserService.Load(_configurationService.GetHomeUri());
        }

        public void Reload()
        {
            _browserService.Reload();
        }

        public void Back()
        {
            _browserService.Back();
        }

        public bool CanGoBack()
        {
            return _browserService.GetCanGoBack();
        }

        public void SetContextMenu(object contextMenu)
        {
            _browserService.SetContextMenu(contextMenu);
        }

        public void OpenPriderixWebsite()
        {
            Process.Start(_configurationService.GetPriderixWebsiteUri().ToString());
        }

        /// <summary>
        /// Loads the logout address with the value of the CSRF cookie.
        /// </summary>
        public async void Logout()
        {
            try
            {
                var csrfToken = await _browserService.GetCookie(_configurationService.GetCsrfCookieName());
                _browserService.Load(_configurationService.GetLogoutPriderixUri(csrfToken));
            }
            catch (Exception e)
            {
                _loggingService.LogException(e, "Logout failed");
            }
        }

        /// <summary>
        /// Reloads the web client; false when not logged in.
        /// </summary>
        public bool Sync()
        {
            if (!IsLoggedIn())
            {
                return false;
            }
            _browserService.Reload();
            return true;
        }

        /// <summary>
        /// Opens the web client's quick add; false when not logged in.
        /// </summary>
        public bool OpenQuickAddTask()
        {
            if (!IsLoggedIn())
            {
                return false;
            }
            _browserService.Load(new UriBuilder(_configurationService.GetHomeUri()) { Fragment = "quick_add" }.Uri);
            _browserService.Focus();
            return true;
        }

        /// <summary>
        /// Logged in means the browser is at the home address: same scheme, host and path.
        /// </summary>
        private bool IsLoggedIn()
        {
            var location = _browserService.GetLocation();
            var home = _configurationService.GetHomeUri();
            return location != null && location.IsAbsoluteUri
                && string.Equals(location.Scheme, home.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(location.Host, home.Host, StringComparison.OrdinalIgnoreCase)
                && location.AbsolutePath == home.AbsolutePath;
        }
    }
}
