/*
 * Declares the user32 and gdi32 calls used for windows, messages, hot keys and screen DPI, with
 * the constants passed to them. Three wrappers add logic. The window long-value pair picks the 32-
 * or 64-bit export by pointer size, and the scaling factor divides the desktop's horizontal DPI by
 * 96.
 */
using System;
using System.Runtime.InteropServices;
using WindowsPriderix.Services.Contracts;

namespace WindowsPriderix.Helpers
{
    internal static class NativeConstants
    {
        /// <summary>
        /// The window style bit for the maximize button; it is read and changed through GWL_STYLE
        /// with the long-value wrappers.
        /// </summary>
        public const int WS_MAXIMIZEBOX = 0x00010000;
        /// <summary>
        /// WM_HOTKEY: the message a window receives when a key registered with RegisterHotKey is
        /// pressed.
        /// </summary>
        public const int WM_HOTKEY_MSG_ID = 0x0312;
    }

    internal static class NativeMethods
    {
        /// <summary>
        /// GetDeviceCaps index for the horizontal pixels per logical inch.
        /// </summary>
        private const int LOGPIXELSX = 88;

        /// <summary>
        /// Optional: when null, GetWindowsScalingFactor just skips its log line.
        /// </summary>
        public static ILoggingService LoggingService { get; set; }

        public enum WindowLongFlags
        {
            /// <summary>
            /// Index of the window style among the window's long values.
            /// </summary>
            GWL_STYLE = -16
        }

        /// <summary>
        /// Values for ShowWindow's command argument.
        /// </summary>
        public enum WindowShowStyle
        {
            Hide = 0,
            Show = 5,
            Restore = 9
        }

        /// <summary>
        /// The same string gives the same message number in every process of the session, so
        /// processes can post it to each other's windows.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, int modifiers, int virtualKey);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, WindowShowStyle showStyle);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong32(HandleRef hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(HandleRef hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong32(HandleRef hWnd, int index, int newLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(HandleRef hWnd, int index, IntPtr newLong);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hDC, int index);

        /// <summary>
        /// user32 exports GetWindowLongPtr only for 64-bit processes.
        /// </summary>
        public static IntPtr GetWindowLongPtr(HandleRef hWnd, WindowLongFlags index)
        {
            // On 32-bit, the int that GetWindowLong returns is widened into an IntPtr, so callers
            // handle one type either way.
            return IntPtr.Size > 4 ? GetWindowLongPtr64(hWnd, (int)index) : new IntPtr(GetWindowLong32(hWnd, (int)index));
        }

        public static IntPtr SetWindowLongPtr(HandleRef hWnd, WindowLongFlags index, IntPtr newLong)
        {
            return IntPtr.Size > 4 ? SetWindowLongPtr64(hWnd, (int)index, newLong) : new IntPtr(SetWindowLong32(hWnd, (int)index, newLong.ToInt32()));
        }

        /// <summary>
        /// The screen's scaling, 1 at 100% and 1.25 at 125%.
        /// </summary>
        public static double GetWindowsScalingFactor()
        {
            IntPtr desktop = GetDC(IntPtr.Zero);
            try
            {
                // 96 DPI is 100%, so 120 gives 1.25 and 144 gives 1.5. Dividing by 96.0 keeps the
                // result fractional, where int division of 120 by 96 would give 1.
                var scalingFactor = GetDeviceCaps(desktop, LOGPIXELSX) / 96.0;
                LoggingService?.LogInfo("Windows scaling factor is {0}", scalingFactor);
                return scalingFactor;
            }
            finally
            {
                // Released in finally, so the screen DC is returned even if logging throws. It is
                // released against the same zero handle that GetDC was given.
                ReleaseDC(IntPtr.Zero, desktop);
            }
        }
    }
}
