/*
 * Contract for an embedded web view: navigation, reload and history, script execution, cookies,
 * zoom and focus, native handle and context menu, and navigation, DOM-ready, external-link and
 * title events. It is disposable.
 */
using System;
using System.Threading.Tasks;
using WindowsPriderix.Services.BrowserServices;

namespace WindowsPriderix.Services.Contracts
{
    public interface IWebViewEx : IDisposable
    {
        object ContextMenu { get; set; }
        IntPtr NativeView { get; set; }
        event EventHandler<BrowserBeginNavigationEventArgs> BrowserBeginNavigation;
        event EventHandler BrowserDomReady;
        event EventHandler<BrowserOpenExternalLinkEventArgs> BrowserOpenExternalLink;
        /// <summary>
        /// Uses the same event-args type as TitleChanged on IBrowserService.
        /// </summary>
        event EventHandler<BrowserTitleChangedEventArgs> BrowserTitleReceived;
        bool IsLive { get; }
		void GoBack();
		void GoForward();
		bool LoadURL(string url);
        Uri Source { get; set; }
        string Title { get; }
        void Reload();
        bool CanGoBack();
        void ExecuteJs(string js, params object[] args);
        ILoggingService Log { get; set; }
        Task<string> GetCookie(string key);
        void SetZoomLevel(double zoomLevel);
        void SetFocus();
    }
}
