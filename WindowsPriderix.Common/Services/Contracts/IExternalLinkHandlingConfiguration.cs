/*
 * Supplies the URL strings that external-link handling treats as handled.
 */
using System.Collections.Generic;

namespace WindowsPriderix.Services.Contracts
{
    public interface IExternalLinkHandlingConfiguration
    {
		IEnumerable<string> GetHandledUrls();
    }
}
