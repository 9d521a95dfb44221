using System;

namespace WindowsPriderix.Services.BrowserServices
{
    public class BrowserBeginNavigationEventArgs : EventArgs
    {
        public Uri Url { get; private set; }
        public string FrameName { get; private set; }

        /// <summary>
        /// Set by a handler to stop the navigation.
        /// </summary>
        public bool Cancel { get; set; }

        public BrowserBeginNavigationEventArgs(string url, string frameName)
        {
            Url = new Uri(url);
            FrameName = frameName;
        }
    }
}
