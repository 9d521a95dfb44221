/*
 * Contract for a secondary window: the URI it shows, a settable handler for created web views, and
 * a logger.
 */
using System;
using WindowsPriderix.Services.BrowserServices;

namespace WindowsPriderix.Services.Contracts
{
    public interface IChildWindow
    {
        Uri Source { get; set; }
        void Show();
        EventHandler<BrowserOpenExternalLinkEventArgs> ShowCreatedWebView { get; set; }
        ILoggingService Log { get; set; }
    }
}
