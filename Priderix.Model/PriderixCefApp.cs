/*
 * Passes the proxy settings into Chromium's command line as a CEF application object. The proxy
 * type, address and port are fixed at construction. When CEF processes the command line for the
 * main browser process, it turns off spell checking and appends the proxy switch for that type.
 * Subprocesses get no extra switches.
 */
using System;
using WindowsPriderix.Services;
using Xilium.CefGlue;

namespace Priderix.Model
{
    public class PriderixCefApp : CefApp
    {
        private readonly ProxyType proxyType;
        private readonly string proxyAddress;
        private readonly int proxyPort;

        public PriderixCefApp(ProxyType proxyType, string proxyAddress, int proxyPort)
        {
            this.proxyType = proxyType;
            this.proxyAddress = proxyAddress;
            this.proxyPort = proxyPort;
        }

        /// <summary>
        /// CEF calls this before it parses the command line; an empty processType marks the browser
        /// process, while renderer and other subprocesses carry a type and are left as they are.
        /// </summary>
        protected override void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
            if (String.IsNullOrEmpty(processType)) // Detecting main browser process
            {
                // Disabling spell checking.
                commandLine.AppendSwitch("disable-spell-checking");

                // Executing proxy configuration
                ConfigureProxy(commandLine);
            }
        }

        private void ConfigureProxy(CefCommandLine commandLine)
        {
            switch (proxyType)
            {
                case ProxyType.NoProxy:
                    { commandLine.AppendSwitch("no-proxy-server"); break; }
                case ProxyType.AutoDetect:
                    { commandLine.AppendSwitch("winhttp-proxy-resolver"); break; }
                case ProxyType.Manual:
                    {
                        // Manual mode with an empty address appends no switch at all, so
                        // Chromium's default proxy handling stays in effect.
                        if (!String.IsNullOrEmpty(proxyAddress))
                        {
                            // The port is appended only when positive: "host" with 8080 gives
                            // "host:8080", while "host" with 0 or a negative port gives just
                            // "host".
                            string proxyAndPort = proxyPort > 0
                                ? String.Format("{0}:{1}", proxyAddress, proxyPort)
                                : proxyAddress;
                            commandLine.AppendSwitch("proxy-server", proxyAndPort);
                        }
                        break;
                    }
                // Any proxy type value outside the three handled cases throws here, during
                // command-line processing.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
