/*
 * Typed properties over ApplicationSettingsBase. Each property reads or writes the entry of its
 * own name through the indexer and casts it. The attributes make every entry user-scoped and
 * supply the default text used when the user has no saved value. Default is one shared instance
 * made synchronized for use from several threads. Changes stay in memory until the inherited Save
 * writes them.
 */
using System;
using System.Configuration;

namespace WindowsPriderix.Properties
{
    /// <summary>
    /// The user's settings, kept in user.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Built once with the class; every caller of Default shares this instance and its unsaved
        /// changes.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int ProxyType
        {
            // The indexer returns object, and the cast works because the settings system converts
            // stored and default text to the declared type. So "0" comes back as int 0 here, as
            // double 0.0 for WindowWidth, and "False" as false.
            get { return (int)this["ProxyType"]; }
            set { this["ProxyType"] = value; }
        }

        /// <summary>
        /// There is no default value, so until one is saved the getter gives null;
        /// StartupPriderixUri behaves the same way.
        /// </summary>
        [UserScopedSetting]
        public string ManualProxyAddress
        {
            get { return (string)this["ManualProxyAddress"]; }
            set { this["ManualProxyAddress"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int ManualProxyPort
        {
            get { return (int)this["ManualProxyPort"]; }
            set { this["ManualProxyPort"] = value; }
        }

        [UserScopedSetting]
        public Uri StartupPriderixUri
        {
            get { return (Uri)this["StartupPriderixUri"]; }
            set { this["StartupPriderixUri"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int ShowHidePriderixHotKeyModifier
        {
            get { return (int)this["ShowHidePriderixHotKeyModifier"]; }
            set { this["ShowHidePriderixHotKeyModifier"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int ShowHidePriderixHotKeyKey
        {
            get { return (int)this["ShowHidePriderixHotKeyKey"]; }
            set { this["ShowHidePriderixHotKeyKey"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int QuickAddTaskHotKeyModifier
        {
            get { return (int)this["QuickAddTaskHotKeyModifier"]; }
            set { this["QuickAddTaskHotKeyModifier"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int QuickAddTaskHotKeyKey
        {
            get { return (int)this["QuickAddTaskHotKeyKey"]; }
            set { this["QuickAddTaskHotKeyKey"] = value; }
        }

        /// <summary>
        /// The default 0 matches the first member, MinimizeToTray, of the enum named
        /// MinimizeBehavior; CloseBehavior's first member is also MinimizeToTray.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int MinimizeBehavior
        {
            get { return (int)this["MinimizeBehavior"]; }
            set { this["MinimizeBehavior"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int CloseBehavior
        {
            get { return (int)this["CloseBehavior"]; }
            set { this["CloseBehavior"] = value; }
        }

        /// <summary>
        /// Width, height, top and left all default to 0 until a window size and position are saved.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public double WindowWidth
        {
            get { return (double)this["WindowWidth"]; }
            set { this["WindowWidth"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double WindowHeight
        {
            get { return (double)this["WindowHeight"]; }
            set { this["WindowHeight"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double WindowTop
        {
            get { return (double)this["WindowTop"]; }
            set { this["WindowTop"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double WindowLeft
        {
            get { return (double)this["WindowLeft"]; }
            set { this["WindowLeft"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool WindowIsMaximized
        {
            get { return (bool)this["WindowIsMaximized"]; }
            set { this["WindowIsMaximized"] = value; }
        }

        /// <summary>
        /// -1: none chosen yet.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("-1")]
        public double ScalingFactor
        {
            get { return (double)this["ScalingFactor"]; }
            set { this["ScalingFactor"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsAlwaysOnTop
        {
            get { return (bool)this["IsAlwaysOnTop"]; }
            set { this["IsAlwaysOnTop"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool RunAtWindowsStartupMinimized
        {
            get { return (bool)this["RunAtWindowsStartupMinimized"]; }
            set { this["RunAtWindowsStartupMinimized"] = value; }
        }
    }
}
