/*
 * Contract for the main browser: startup and navigation, back history, cookies, zoom, focus and
 * context menu, plus events for address, title and update-count changes.
 */
using System;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using WindowsPriderix.Services.BrowserServices;

namespace WindowsPriderix.Services.Contracts
{
    public interface IBrowserService
    {
        event EventHandler<BrowserAddressChangesEventArgs> AddressChanged;        
		event EventHandler<UpdateCountChangedEventArgs> UpdateCountChanged;
        event EventHandler<BrowserTitleChangedEventArgs> TitleChanged;

        void Initialize(Uri startupUri);
        void Load(Uri resourceUri);
        void Reload();
        bool GetCanGoBack();
        void Back();
        /// <summary>
        /// The cookie lookup returns a task, in the same shape as GetCookie on IWebViewEx.
        /// </summary>
        Task<string> GetCookie(string key);
        void ClearCookies();
        void SetZoomLevel(double zoomLevel);
        void Focus();
        Uri GetLocation();
        Uri GetStartupUri();    
        void SetContextMenu(object contextMenu);
        bool Started { get; }
    }
}
