/*
 * Adds the desktop window's state and behaviour to the base configuration contract. Each value has
 * a get and set pair, and each of the two hot keys also has its own change event.
 */
using System;
using System.Windows;

namespace WindowsPriderix.Services.Contracts
{
    /// <summary>
    /// The desktop program's settings: window, close behaviour, start-up and hot keys.
    /// </summary>
    public interface IConfigurationService : IConfigurationServiceBase
    {
        Size GetWindowSize();
        void SetWindowSize(Size windowSize);
        /// <summary>
        /// (Top, Left, IsMaximized).
        /// </summary>
        Tuple<double, double, bool> GetWindowPosition();
        /// <summary>
        /// Expects the same Top, Left, IsMaximized order that GetWindowPosition returns.
        /// </summary>
        void SetWindowPosition(Tuple<double, double, bool> position);
        bool GetIsAlwaysOnTop();
        void SetIsAlwaysOnTop(bool isAlwaysOnTop);
        CloseBehavior GetCloseBehavior();
        void SetCloseBehavior(CloseBehavior closeBehavior);
        bool GetRunAtWindowsStartup();
        void SetRunAtWindowsStartup(bool value);
        bool GetRunAtWindowsStartupMinimized();
        void SetRunAtWindowsStartupMinimized(bool value);
        HotKey GetShowHidePriderixHotKey();
        void SetShowHidePriderixHotKey(HotKey hotKey);
        HotKey GetQuickAddTaskHotKey();
        void SetQuickAddTaskHotKey(HotKey hotKey);
        event EventHandler ShowHidePriderixHotKeyChanged;
        event EventHandler QuickAddTaskHotKeyChanged;
    }
}
