/*
 * Supplies the application's fixed URIs and CSRF cookie name, with get/set pairs for the proxy
 * type, manual proxy address and port, and scaling factor.
 */
using System;
using System.Runtime.Versioning;

namespace WindowsPriderix.Services.Contracts
{    
    public interface IConfigurationServiceBase
    {
        Uri GetStartupPriderixUri();
        Uri GetErrorPageUri();
        Uri GetPriderixWebsiteUri();
        /// <summary>
        /// Unlike the other URI getters, this one takes the caller's CSRF token.
        /// </summary>
        Uri GetLogoutPriderixUri(string csrfToken);
        Uri GetHomeUri();
        string GetCsrfCookieName();
        ProxyType GetProxyType();
        void SetProxyType(ProxyType proxyType);
        string GetManualProxyAddress();
        void SetManualProxyAddress(string address);
        int GetManualProxyPort();
        void SetManualProxyPort(int port);
        double GetScalingFactor();
        void SetScalingFactor(double scalingFactor);
    }
}
