/*
 * Carries a changed browser address to event handlers; Url is set once, in the constructor.
 */
using System;

namespace WindowsPriderix.Services.BrowserServices
{
    public class BrowserAddressChangesEventArgs : EventArgs
    {
        public Uri Url { get; private set; }

        public BrowserAddressChangesEventArgs(Uri url)
        {
            Url = url;
        }
    }
}
