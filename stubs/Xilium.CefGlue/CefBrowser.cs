// Stand-in for the Chromium engine's browser, host and frame (Xilium.CefGlue): a load renders
// nothing and runs no script; it raises the load, address and title callbacks and keeps history.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace Xilium.CefGlue
{
    public enum CefState
    {
        Default,
        Enabled,
        Disabled
    }

    public sealed class CefBrowserSettings
    {
        public CefState ApplicationCache { get; set; }
        public CefState CaretBrowsing { get; set; }
        public string CursiveFontFamily { get; set; }
        public CefState Databases { get; set; }
        public string DefaultEncoding { get; set; }
        public int DefaultFixedFontSize { get; set; }
        public int DefaultFontSize { get; set; }
        public string FantasyFontFamily { get; set; }
        public CefState FileAccessFromFileUrls { get; set; }
        public string FixedFontFamily { get; set; }
        public CefState ImageLoading { get; set; }
        public CefState ImageShrinkStandaloneToFit { get; set; }
        public CefState Java { get; set; }
        public CefState JavaScript { get; set; }
        public CefState JavaScriptAccessClipboard { get; set; }
        public CefState JavaScriptCloseWindows { get; set; }
        public CefState JavaScriptDomPaste { get; set; }
        public CefState JavaScriptOpenWindows { get; set; }
        public CefState LocalStorage { get; set; }
        public int MinimumFontSize { get; set; }
        public int MinimumLogicalFontSize { get; set; }
        public CefState Plugins { get; set; }
        public CefState RemoteFonts { get; set; }
        public string SansSerifFontFamily { get; set; }
        public string SerifFontFamily { get; set; }
        public string StandardFontFamily { get; set; }
        public CefState TabToLinks { get; set; }
        public CefState TextAreaResize { get; set; }
        public CefState UniversalAccessFromFileUrls { get; set; }
        public CefState WebGL { get; set; }
        public CefState WebSecurity { get; set; }
        public int WindowlessFrameRate { get; set; }
    }

    public sealed class CefBrowser
    {
        private readonly List<string> _history = new List<string>();
        private readonly CefFrame _mainFrame;
        private readonly CefBrowserHost _host;
        private int _index = -1;
        private int _navigation;

        internal CefBrowser()
        {
            _mainFrame = new CefFrame(this);
            _host = new CefBrowserHost();
        }

        internal Action<CefFrame> LoadStart;
        internal Action<CefFrame> AddressChanged;
        internal Action<string> TitleChanged;
        internal Action<CefFrame> LoadEnd;

        public bool CanGoBack
        {
            get { return _index > 0; }
        }

        public bool CanGoForward
        {
            get { return _index < _history.Count - 1; }
        }

        public CefFrame GetMainFrame()
        {
            return _mainFrame;
        }

        public CefBrowserHost GetHost()
        {
            return _host;
        }

        /// <summary>
        /// Drops a load whose callbacks have not finished.
        /// </summary>
        public void StopLoad()
        {
            _navigation++;
        }

        public void GoBack()
        {
            StopLoad();
            if (CanGoBack)
            {
                Navigate(_history[_index - 1], _index - 1);
            }
        }

        public void GoForward()
        {
            StopLoad();
            if (CanGoForward)
            {
                Navigate(_history[_index + 1], _index + 1);
            }
        }

        public void Reload()
        {
            if (_index >= 0)
            {
                Navigate(_history[_index], _index);
            }
        }

        /// <summary>
        /// historyIndex -1 adds the address after the current entry, dropping the forward ones.
        /// </summary>
        internal void Navigate(string url, int historyIndex)
        {
            // Unlike the engine, which loads on its own threads and reports later, each load here
            // runs to its end inside the call, so LoadStart, AddressChanged, TitleChanged and
            // LoadEnd have all run before LoadUrl, GoBack, GoForward or Reload returns.
            var navigation = ++_navigation;
            _mainFrame.Url = url;
            LoadStart?.Invoke(_mainFrame);
            if (navigation != _navigation)
            {
                return;
            }
            if (historyIndex < 0)
            {
                _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                _history.Add(url);
                historyIndex = _history.Count - 1;
            }
            _index = historyIndex;
            AddressChanged?.Invoke(_mainFrame);
            TitleChanged?.Invoke(ReadTitle(url));
            LoadEnd?.Invoke(_mainFrame);
        }

        /// <summary>
        /// A local page's title is its &lt;title&gt;; any other page is titled by its address.
        /// </summary>
        private static string ReadTitle(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.IsFile && File.Exists(uri.LocalPath))
            {
                var match = Regex.Match(File.ReadAllText(uri.LocalPath), "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (match.Success)
                {
                    return WebUtility.HtmlDecode(match.Groups[1].Value.Trim());
                }
            }
            return url;
        }
    }

    public sealed class CefBrowserHost
    {
        private double _zoomLevel;

        public bool HasFocus { get; private set; }

        /// <summary>
        /// The level is only stored and read back; nothing is rescaled, whereas the engine zooms
        /// the page.
        /// </summary>
        public void SetZoomLevel(double zoomLevel)
        {
            _zoomLevel = zoomLevel;
        }

        public double GetZoomLevel()
        {
            return _zoomLevel;
        }

        /// <summary>
        /// Only records the flag; the engine would move keyboard focus into or out of the browser.
        /// </summary>
        public void SetFocus(bool focus)
        {
            HasFocus = focus;
        }
    }

    public sealed class CefFrame
    {
        private readonly CefBrowser _browser;

        internal CefFrame(CefBrowser browser)
        {
            _browser = browser;
            Name = string.Empty;
        }

        public string Url { get; internal set; }

        public string Name { get; private set; }

        /// <summary>
        /// The stand-in runs no script: it keeps the last one it was given.
        /// </summary>
        public string LastJavaScript { get; private set; }

        public void LoadUrl(string url)
        {
            _browser.Navigate(url, -1);
        }

        public void ExecuteJavaScript(string code, string url, int line)
        {
            LastJavaScript = code;
        }
    }
}
