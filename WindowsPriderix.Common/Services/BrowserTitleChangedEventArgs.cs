/*
 * Carries the page title a browser reported, fixed at construction, to TitleChanged listeners.
 */
using System;

namespace WindowsPriderix.Services
{
    public class BrowserTitleChangedEventArgs : EventArgs
    {
        public string Title { get; private set; }
        public BrowserTitleChangedEventArgs(string title)
        {
            Title = title;
        }
    }
}
