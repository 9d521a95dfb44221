// Stand-in for the Chromium engine's Windows Forms control (Xilium.CefGlue.WindowsForms): it
// creates its browser once its window handle exists and hands the browser's callbacks to its On* methods.
// It draws nothing.
using System;
using System.Windows.Forms;

namespace Xilium.CefGlue.WindowsForms
{
    public class CefWebBrowser : Control
    {
        public CefBrowserSettings BrowserSettings { get; set; }

        public CefBrowser Browser { get; private set; }

        private CefWebClient _client;

        public string Address { get; private set; }

        public string Title { get; private set; }

        protected virtual CefWebClient CreateWebClient()
        {
            return new CefWebClient(this);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (Browser != null)
            {
                return;
            }
            // Unlike the library, where the browser is created asynchronously and Browser is set
            // later from the engine's after-created callback, this stub builds the browser, sets
            // Browser and calls OnBrowserAfterCreated before OnHandleCreated returns.
            _client = CreateWebClient();
            var browser = new CefBrowser();
            browser.LoadStart = frame => OnLoadStart(new LoadStartEventArgs(frame));
            browser.AddressChanged = frame =>
            {
                Address = frame.Url;
                OnAddressChanged(new AddressChangedEventArgs(frame, frame.Url));
            };
            browser.TitleChanged = title =>
            {
                Title = title;
                OnTitleChanged(new TitleChangedEventArgs(title));
            };
            browser.LoadEnd = frame => OnLoadEnd(new LoadEndEventArgs(frame));
            Browser = browser;
            OnBrowserAfterCreated(browser);
        }

        protected virtual void OnBrowserAfterCreated(CefBrowser browser)
        {
        }

        /// <summary>
        /// These On* methods are empty and the control declares no matching events, unlike the
        /// library's control, whose On* methods raise matching public events.
        /// </summary>
        protected virtual void OnLoadStart(LoadStartEventArgs e)
        {
        }

        protected virtual void OnAddressChanged(AddressChangedEventArgs e)
        {
        }

        protected virtual void OnTitleChanged(TitleChangedEventArgs e)
        {
        }

        protected virtual void OnLoadEnd(LoadEndEventArgs e)
        {
        }

        /// <summary>
        /// Called when a page opens a window; Handled keeps the window from opening.
        /// </summary>
        protected virtual void OnBeforePopup(BeforePopupEventArgs e)
        {
        }
    }

    /// <summary>
    /// The browser's client: the engine asks it for handlers and hands it messages from the
    /// renderer.
    /// </summary>
    public class CefWebClient
    {
        public CefWebClient(CefWebBrowser core)
        {
            Core = core;
        }

        protected CefWebBrowser Core { get; private set; }

        protected virtual bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message)
        {
            return false;
        }

        protected virtual CefContextMenuHandler GetContextMenuHandler()
        {
            return null;
        }
    }

    public sealed class LoadStartEventArgs : EventArgs
    {
        public LoadStartEventArgs(CefFrame frame)
        {
            Frame = frame;
        }

        public CefFrame Frame { get; private set; }
    }

    public sealed class LoadEndEventArgs : EventArgs
    {
        public LoadEndEventArgs(CefFrame frame)
        {
            Frame = frame;
        }

        public CefFrame Frame { get; private set; }
    }

    public sealed class AddressChangedEventArgs : EventArgs
    {
        public AddressChangedEventArgs(CefFrame frame, string address)
        {
            Frame = frame;
            Address = address;
        }

        public CefFrame Frame { get; private set; }

        public string Address { get; private set; }
    }

    public sealed class TitleChangedEventArgs : EventArgs
    {
        public TitleChangedEventArgs(string title)
        {
            Title = title;
        }

        public string Title { get; private set; }
    }

    public sealed class BeforePopupEventArgs : EventArgs
    {
        public BeforePopupEventArgs(CefFrame frame, string targetUrl)
        {
            Frame = frame;
            TargetUrl = targetUrl;
        }

        public CefFrame Frame { get; private set; }

        public string TargetUrl { get; private set; }

        public bool Handled { get; set; }
    }
}
