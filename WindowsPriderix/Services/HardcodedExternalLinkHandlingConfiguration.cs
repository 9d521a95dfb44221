using System.Collections.Generic;
using WindowsPriderix.Services.Contracts;

namespace WindowsPriderix.Services
{
    /// <summary>
    /// The web client's sign-in pop-ups, which stay in the embedded browser.
    /// </summary>
    internal class HardcodedExternalLinkHandlingConfiguration : IExternalLinkHandlingConfiguration
    {
        public IEnumerable<string> GetHandledUrls()
        {
            return new[]
            {
                "accounts.google.com/o/oauth2",
                "www.facebook.com/dialog/oauth",
                "login.live.com/oauth20_authorize"
            };
        }
    }
}
