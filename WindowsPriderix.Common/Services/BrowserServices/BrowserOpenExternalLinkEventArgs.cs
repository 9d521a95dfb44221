/*
 * Hands event handlers two addresses, Url and Source, set only in the constructor and read-only
 * after that.
 */
using System;

namespace WindowsPriderix.Services.BrowserServices
{
    public class BrowserOpenExternalLinkEventArgs : EventArgs
    {
        public Uri Url { get; private set; }
        public Uri Source { get; private set; }

        public BrowserOpenExternalLinkEventArgs(Uri url, Uri source)
        {
            Url = url;
            Source = source;
        }
    }
}
