/*
 * Extends the web control with its own NativeView property and a context-menu bridge for
 * IWebViewEx. It also hooks left-button releases over links, handing recognised Outlook
 * identifiers to a shared connection after making sure an Outlook process is running.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Awesomium.Core;
using Awesomium.Windows.Controls;
using WindowsPriderix.Services;
using WindowsPriderix.Services.Contracts;

namespace WindowsPriderix
{
    public class WebControlEx : WebControl, IWebViewEx
    {
        /// <summary>
        /// Declared with new, so it hides any NativeView property on the base control and is
        /// registered separately for this type.
        /// </summary>
        public new static readonly DependencyProperty NativeViewProperty =
            DependencyProperty.Register(
            "NativeView",
            typeof(IntPtr),
            typeof(WebControlEx),
            new PropertyMetadata(IntPtr.Zero));

        public IntPtr NativeView
        {
            get { return (IntPtr)GetValue(NativeViewProperty); }
            set { SetValue(NativeViewProperty, value); }
        }

        object IWebViewEx.ContextMenu
        {
            get
            {
                return ContextMenu;
            }
            set
            {
                // A value that is not a WPF ContextMenu makes this cast throw; null passes
                // through.
                ContextMenu = (System.Windows.Controls.ContextMenu) value;
            }
        }

        protected override void OnMouseUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            // TargetURL holds the link under the pointer, so this only proceeds when a link is
            // clicked with the left button.
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left || string.IsNullOrEmpty(TargetURL))
                return;

            string outlookId;
            if (!PriderixController.TryGetOutlookId(TargetURL, out outlookId)) return;

            try
            {
                // Outlook is started only when neither process-name lookup finds a running
                // process.
                if (Process.GetProcessesByName("outlook.exe").Length == 0 && Process.GetProcessesByName("outlook").Length == 0)
                {
                    Process.Start("outlook.exe");
                }

                // The identifier is written even when Outlook was just started.
                ProcessConnectivity.Instance.Write(outlookId);
            }
            catch (Exception ex)
            {
                // A failure to start or reach Outlook is logged and not rethrown, so the mouse
                // event still completes.
                App.loggingService.LogException(ex, "Error while trying to go to outlook");
            }
        }
    }
}
