/*
 * Lets WPF windows use the Windows Forms browser control Priderix.Controls.WebControlEx. The
 * control is created with this host and set as its Child, and most IWebViewEx members, events
 * included, pass straight through to it. Three do more than pass through: Resize copies the host's
 * laid-out size onto the control, ClearFocus reaches the browser host beneath it, and ContextMenu
 * uses the WPF host's own menu.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms.Integration;
using WindowsPriderix.Services;
using WindowsPriderix.Services.BrowserServices;
using WindowsPriderix.Services.Contracts;

namespace Priderix.Windows.Controls
{
    /// <summary>
    /// WPF host of the Windows Forms Chromium control: every IWebViewEx member is the control's.
    /// </summary>
    public class WebControlEx : WindowsFormsHost, IWebViewEx
    {
        /// <summary>
        /// One instance per host, never replaced, so every forwarded member acts on the same
        /// control.
        /// </summary>
        private readonly Priderix.Controls.WebControlEx _browser = new Priderix.Controls.WebControlEx();

        public WebControlEx()
        {
            // Until Child is set, the Windows Forms control is not placed inside the host and none
            // of it shows.
            Child = _browser;
        }

        /// <summary>
        /// Write-only: the list is handed to the hosted control and cannot be read back through
        /// this host.
        /// </summary>
        public IEnumerable<string> HandledExternalLinks
        {
            set { _browser.HandledExternalLinks = value; }
        }

        /// <summary>
        /// Sizes the hosted control to this host's size.
        /// </summary>
        public void Resize()
        {
            // WPF sizes are doubles and the cast drops the fraction, so an ActualWidth of 640.6
            // gives 640. Before the host has been laid out, both values are 0.
            _browser.Width = (int)ActualWidth;
            _browser.Height = (int)ActualHeight;
        }

        /// <summary>
        /// Takes the keyboard focus away from the browser.
        /// </summary>
        public void ClearFocus()
        {
            // When Browser is null, the call does nothing instead of throwing.
            if (_browser.Browser != null)
            {
                _browser.Browser.GetHost().SetFocus(false);
            }
        }

        /// <summary>
        /// Not forwarded: the setter casts the value to a WPF ContextMenu and sets this host's
        /// menu. Any other type throws InvalidCastException, and null clears the menu.
        /// </summary>
        object IWebViewEx.ContextMenu
        {
            get { return ContextMenu; }
            set { ContextMenu = (System.Windows.Controls.ContextMenu)value; }
        }

        public IntPtr NativeView
        {
            get { return _browser.NativeView; }
            set { _browser.NativeView = value; }
        }

        /// <summary>
        /// Handlers go straight onto the hosted control's event and are removed from it there, so
        /// this host keeps no handler list.
        /// </summary>
        public event EventHandler<BrowserBeginNavigationEventArgs> BrowserBeginNavigation
        {
            add { _browser.BrowserBeginNavigation += value; }
            remove { _browser.BrowserBeginNavigation -= value; }
        }

        public event EventHandler BrowserDomReady
        {
            add { _browser.BrowserDomReady += value; }
            remove { _browser.BrowserDomReady -= value; }
        }

        public event EventHandler<BrowserOpenExternalLinkEventArgs> BrowserOpenExternalLink
        {
            add { _browser.BrowserOpenExternalLink += value; }
            remove { _browser.BrowserOpenExternalLink -= value; }
        }

        public event EventHandler<BrowserTitleChangedEventArgs> BrowserTitleReceived
        {
            add { _browser.BrowserTitleReceived += value; }
            remove { _browser.BrowserTitleReceived -= value; }
        }

        public bool IsLive
        {
            get { return _browser.IsLive; }
        }

        public void GoBack()
        {
            _browser.GoBack();
        }

        public void GoForward()
        {
            _browser.GoForward();
        }

        public bool LoadURL(string url)
        {
            return _browser.LoadURL(url);
        }

        public Uri Source
        {
            get { return _browser.Source; }
            set { _browser.Source = value; }
        }

        public string Title
        {
            // The cast calls the hosted control's IWebViewEx implementation of Title.
            get { return ((IWebViewEx)_browser).Title; }
        }

        public void Reload()
        {
            _browser.Reload();
        }

        public bool CanGoBack()
        {
            return _browser.CanGoBack();
        }

        public void ExecuteJs(string js, params object[] args)
        {
            _browser.ExecuteJs(js, args);
        }

        public ILoggingService Log
        {
            get { return _browser.Log; }
            set { _browser.Log = value; }
        }

        public Task<string> GetCookie(string key)
        {
            return _browser.GetCookie(key);
        }

        public void SetZoomLevel(double zoomLevel)
        {
            _browser.SetZoomLevel(zoomLevel);
        }

        public void SetFocus()
        {
            _browser.SetFocus();
        }
    }
}
