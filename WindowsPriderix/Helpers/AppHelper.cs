/*
 * Wraps Win32 calls for the application's main window: it strips the maximize box from the window
 * style, registers global hot keys and routes their messages to callbacks, and hides, shows and
 * activates the window. Each hot key is registered against the main window handle under a random
 * id. A handler on the thread message preprocess event matches incoming hot key messages by that
 * id. The returned subscription carries the id and the handler instance, and RemoveWindowHotKey
 * needs both to undo registration and subscription. Every method reads application.MainWindow, so
 * it must already be set.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using WindowsPriderix.Services;
using WindowsPriderix.Services.Contracts;

namespace WindowsPriderix.Helpers
{
    internal class AppHelper
    {
        /// <summary>
        /// Static, so hot key ids are drawn from one sequence shared by every AppHelper instance.
        /// </summary>
        private static readonly Random randomNumberGenerator = new Random();
        private readonly System.Windows.Application application;
        private readonly ILoggingService loggingService;

        private IntPtr originalParent = IntPtr.Zero;

        public AppHelper(System.Windows.Application application, ILoggingService loggingService)
        {
            this.application = application;
            this.loggingService = loggingService;
        }

        public void DisableWindowMaximizeButton()
        {
            // HandleRef pairs the handle with the application object so that object stays
            // reachable until the native calls finish.
            var windowHandle = new HandleRef(application, new WindowInteropHelper(application.MainWindow).Handle);
            var currentStyle = NativeMethods.GetWindowLongPtr(windowHandle, NativeMethods.WindowLongFlags.GWL_STYLE);
            // Clears only the maximize-box bit, keeps every other style bit, and the result is
            // written back.
            var newStyle = new IntPtr(currentStyle.ToInt64() & ~NativeConstants.WS_MAXIMIZEBOX);
            NativeMethods.SetWindowLongPtr(windowHandle, NativeMethods.WindowLongFlags.GWL_STYLE, newStyle);
        }
        
        public HotKeySubscription SetWindowHotKey(HotKey hotKey, Action hotKeyPressed)
        {
            IntPtr applicationHandle = new WindowInteropHelper(application.MainWindow).Handle;
            // This id ties a WM_HOTKEY message back to this subscription, because the message's
            // wParam carries the id given to RegisterHotKey.
            var keyId = randomNumberGenerator.Next();

            // The handler is attached and the subscription returned whether or not registration
            // succeeds; only the log entry differs.
            if (NativeMethods.RegisterHotKey(applicationHandle, keyId, (int)hotKey.Modifiers, (int)hotKey.Key))
            {
                loggingService.LogInfo("Registered hot key {0} with combination {1} and key {2}", hotKey.Name, hotKey.ToString(), keyId);
            }
            else
            {
                loggingService.LogError("Failed to register hot key {0} with combination {1} and key {2}, key combination already used", hotKey.Name, hotKey.ToString(), keyId);
            }

            // Runs for each message on the UI thread before dispatch; messages already marked
            // handled are skipped, and handled is set only for this subscription's id, so other
            // hot keys pass through to their own handlers.
            ThreadMessageEventHandler messageProcessor = (ref MSG msg, ref bool handled) =>
            {
                if (!handled && msg.message == NativeConstants.WM_HOTKEY_MSG_ID)
                {
                    if (msg.wParam.ToInt32() == keyId)
                    {
                        loggingService.LogInfo("Hot key {0} with combination {1} pressed", hotKey.Name, hotKey.ToString());
                        hotKeyPressed();
                        handled = true;
                    }
                }
            };

            ComponentDispatcher.ThreadPreprocessMessage += messageProcessor;

            return new HotKeySubscription
            {
                HotKey = hotKey,
                Id = keyId,
                MessageProcessor = messageProcessor
            };
        }
        public void RemoveWindowHotKey(HotKeySubscription subscription)
        {
            IntPtr applicationHandle = new WindowInteropHelper(application.MainWindow).Handle;
            NativeMethods.UnregisterHotKey(applicationHandle, subscription.Id);
            // Removal needs the same delegate instance that was added, which is why the
            // subscription stores it.
            ComponentDispatcher.ThreadPreprocessMessage -= subscription.MessageProcessor;
            loggingService.LogInfo("Unregistered hot key {0} with combination {1} and key {2}", subscription.HotKey.Name, subscription.HotKey.ToString(), subscription.Id.ToString());
        }

        public void HideWindow(bool hideOnlyWithWin32 = false)
        {
            application.MainWindow.Visibility = Visibility.Hidden;
            application.MainWindow.WindowState = WindowState.Minimized;

            IntPtr mainWindowHandle = new WindowInteropHelper(application.MainWindow).Handle;
            NativeMethods.ShowWindow(mainWindowHandle, NativeMethods.WindowShowStyle.Hide);
        }
        public void ShowWindow()
        {
            loggingService.LogInfo("Showing window");
            var main = (Main)application.MainWindow;
            // A window whose state is not yet initialized is set to activate when shown before
            // that state is set up.
            if (!main.WindowStateInitialized)
            {
                main.ShowActivated = true;
                main.InitializeWindowState();
            }

            application.MainWindow.Visibility = Visibility.Visible;

            IntPtr mainWindowHandle = new WindowInteropHelper(application.MainWindow).Handle;
            // A minimized window is restored rather than just shown, so it comes back at its
            // former size.
            var showStyle = application.MainWindow.WindowState == WindowState.Minimized ? NativeMethods.WindowShowStyle.Restore : NativeMethods.WindowShowStyle.Show;
            NativeMethods.ShowWindow(mainWindowHandle, showStyle);
            application.MainWindow.Show();
            application.MainWindow.UpdateLayout();

            if (!application.MainWindow.Activate())
            {
                loggingService.LogError("[App.ShowWindow] Unable to activate window");
            }
        }

        public Stream GetApplicationIconStream()
        {
            return Application.GetResourceStream(new Uri(@"/Priderix;component/priderix.ico", UriKind.Relative)).Stream;
        }

        public bool ApplicationShowing
        {
            get
            {
                // True only when the window is both visible and not minimized.
                return application.MainWindow.WindowState != WindowState.Minimized && application.MainWindow.Visibility == Visibility.Visible;
            }
        }

        public class HotKeySubscription
        {
            public HotKey HotKey { get; set; }
            public int Id { get; set; }
            public ThreadMessageEventHandler MessageProcessor { get; set; }
        }
    }
}
