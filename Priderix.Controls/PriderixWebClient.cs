/*
 * Supplies the Chromium client callbacks for WebControlEx. It hands out the trimmed context menu
 * handler, and it answers "OpenMailInOutlook" process messages by passing their first string
 * argument to PriderixController.OpenMail.
 */
using System;
using Xilium.CefGlue;
using Xilium.CefGlue.WindowsForms;
using WindowsPriderix.Services;

namespace Priderix.Controls
{
    internal sealed class PriderixWebClient : CefWebClient
    {
        /// <summary>
        /// One handler is created per client and returned on every request.
        /// </summary>
        private CefContextMenuHandler _contextMenuHandler;
        public PriderixWebClient(CefWebBrowser core)
            : base(core)
        {
            _contextMenuHandler = new PriderixContextMenuHandler();
        }

        /// <summary>
        /// Returning true marks the message as handled; any other message name gets false.
        /// </summary>
        protected override bool OnProcessMessageReceived(CefBrowser browser, CefProcessId sourceProcess, CefProcessMessage message)
        {
            if (message.Name == "OpenMailInOutlook")
            {
                try
                {
                    // A message with no arguments, a null OpenMail delegate or an exception thrown
                    // by OpenMail is swallowed, yet the message still counts as handled.
                    if (message.Arguments.Count > 0)
                    {
                        var outlookId = message.Arguments.GetString(0);
                        if (PriderixController.OpenMail != null)
                        {
                            PriderixController.OpenMail(outlookId);
                        }
                    }
                }
                catch (Exception)
                {
                }
                return true;
            }
            return false;
        }

        protected override CefContextMenuHandler GetContextMenuHandler()
        {
            return _contextMenuHandler;  
        } 
    }
}
