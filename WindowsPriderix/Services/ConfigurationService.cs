/*
 * Keeps the app's per-user preferences: fixed web addresses, proxy choice, two global hot keys,
 * close behaviour, window size and position, scaling, always-on-top and launch at Windows startup.
 * Most values live in Properties.Settings, which is written to user.config; setters assign the
 * property, then call SaveDefaultSettingsSafe, which clears read-only and hidden attributes on the
 * file before saving. The hot-key and close-behaviour setters then raise change events, and
 * listeners call the matching getter to read the new value. Launch at startup is kept in the
 * current user's Run registry key instead, compared against a quoted command built from the
 * running executable. EnsureConfigurationNotCorrupted deletes a user.config that fails to parse,
 * so later reads fall back to defaults.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using WindowsPriderix.Services.Contracts;
using Keys = System.Windows.Forms.Keys;

namespace WindowsPriderix.Services
{
    /// <summary>
    /// Stores user settings in Properties.Settings and the Windows Run registry key; every setter
    /// persists immediately through SaveDefaultSettingsSafe.
    /// </summary>
    internal class ConfigurationService : IConfigurationService
    {
        /// <summary>
        /// Opened under HKEY_CURRENT_USER, so only the signed-in user's startup list is read or
        /// changed; the getter opens it read-only and the setter opens it writable.
        /// </summary>
        private const string runRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private readonly ILoggingService loggingService;

        public ConfigurationService(ILoggingService loggingService)
        {
            this.loggingService = loggingService;
        }

        /// <summary>
        /// Built from a constant on every call rather than read from the saved StartupPriderixUri
        /// setting, so saving a start-up URI never changes what this returns.
        /// </summary>
        public Uri GetStartupPriderixUri()
        {
            return new Uri("https://win.tasks.example/main?mini=1&native_app=win");
        }
        public Uri GetHomeUri()
        {
            return new Uri("https://win.tasks.example/app?mini=1");
        }
        public string GetCsrfCookieName()
        {
            return "csrf";
        }

        public ProxyType GetProxyType()
        {
            // The stored int is cast straight to ProxyType; SetProxyType writes the same int form
            // back.
            return (ProxyType)Properties.Settings.Default.ProxyType;
        }
        public void SetProxyType(ProxyType proxyType)
        {
            Properties.Settings.Default.ProxyType = (int)proxyType;
            SaveDefaultSettingsSafe();
            loggingService.LogInfo("Proxy type changed to " + proxyType);
        }

        public string GetManualProxyAddress()
        {
            return Properties.Settings.Default.ManualProxyAddress;
        }
        public void SetManualProxyAddress(string address)
        {
            // Stored exactly as given, with no format check, and saved at once along with every
            // other user setting.
            Properties.Settings.Default.ManualProxyAddress = address;
            SaveDefaultSettingsSafe();
            loggingService.LogInfo("Proxy address changed to " + address);
        }

        public int GetManualProxyPort()
        {
            return Properties.Settings.Default.ManualProxyPort;
        }
        public void SetManualProxyPort(int port)
        {
            Properties.Settings.Default.ManualProxyPort = port;
            SaveDefaultSettingsSafe();
            loggingService.LogInfo("Proxy port changed to " + port);
        }

        /// <summary>
        /// Only a URI that differs from the fixed startup URI, contains "tasks.example/app"
        /// (case-insensitive) and yields no Outlook id is saved; a null URI or any other URI is
        /// silently ignored.
        /// </summary>
        public void SetStartupPriderixUri(Uri uri)
        {
            var startupUri = GetStartupPriderixUri();
            string outlookUid = string.Empty;

            if (uri != null)
            {
                if (startupUri == null || uri.AbsoluteUri != startupUri.AbsoluteUri)
                {
                    if (uri.AbsoluteUri.ToLower().Contains("tasks.example/app"))
                    {
                        if (!PriderixController.TryGetOutlookId(uri.ToString(), out outlookUid))
                        {
                            // The saved value ends up in
                            // Properties.Settings.Default.StartupPriderixUri;
                            // GetStartupPriderixUri above does not read it back.
                            Properties.Settings.Default.StartupPriderixUri = uri;
                            SaveDefaultSettingsSafe();
                            loggingService.LogInfo("Saved new start-up Priderix URI of " + uri.AbsoluteUri);
                        }
                    }
                }
            }
        }

        public Uri GetPriderixWebsiteUri()
        {
            return new Uri("https://win.tasks.example");
        }
        public Uri GetLogoutPriderixUri(string csrfToken)
        {
            // csrfToken is appended as-is after csrf=; for example a token abc gives a query
            // ending in csrf=abc, and a null token leaves the value empty.
            return new Uri("https://win.tasks.example/Users/logout?mini=1&csrf=" + csrfToken, UriKind.Absolute);
        }
        public Uri GetErrorPageUri()
        {
            // An empty Host with the file scheme gives a local file URI for Error.html inside the
            // application's base directory, not a network path.
            var uri = new UriBuilder()
            {
                Scheme = Uri.UriSchemeFile,
                Host = string.Empty,
                Path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Error.html")
            };

            return uri.Uri;
        }

        /// <summary>
        /// An invalid hot key is dropped without saving or raising the event, so subscribers only
        /// ever re-register valid combinations.
        /// </summary>
        public void SetShowHidePriderixHotKey(HotKey hotKey)
        {
            if (hotKey.IsValid)
            {
                // The combination is kept as two int settings, modifiers and key, which
                // GetShowHidePriderixHotKey reads back as a pair.
                Properties.Settings.Default.ShowHidePriderixHotKeyModifier = (int)hotKey.Modifiers;
                Properties.Settings.Default.ShowHidePriderixHotKeyKey = (int)hotKey.Key;
                SaveDefaultSettingsSafe();

                // Raised after the save, so a handler that calls the getter sees the new
                // combination.
                if (ShowHidePriderixHotKeyChanged != null)
                {
                    ShowHidePriderixHotKeyChanged(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Stored ints are converted back to enums without range checks; a combination that is not
        /// valid falls back to Ctrl+Alt+T.
        /// </summary>
        public HotKey GetShowHidePriderixHotKey()
        {
            var modifier = (KeyModifiers)Enum.ToObject(typeof(KeyModifiers), Properties.Settings.Default.ShowHidePriderixHotKeyModifier);
            var key = (Keys)Enum.ToObject(typeof(Keys), Properties.Settings.Default.ShowHidePriderixHotKeyKey);

            // A new object is built on every call, so callers never share the stored combination.
            var hotKey = new ShowHidePriderixHotKey(modifier, key);

            if (hotKey.IsValid) 
            {
                return hotKey;
            }

            // The fallback is returned without being written back, so an invalid stored pair stays
            // in settings and the default is rebuilt on each read.
            return ShowHidePriderixHotKey.Default;
        }

        public void SetQuickAddTaskHotKey(HotKey hotKey)
        {
            if (hotKey.IsValid)
            {
                // Uses its own pair of settings, so the two hot keys are stored independently of
                // each other.
                Properties.Settings.Default.QuickAddTaskHotKeyModifier = (int)hotKey.Modifiers;
                Properties.Settings.Default.QuickAddTaskHotKeyKey = (int)hotKey.Key;
                SaveDefaultSettingsSafe();

                if (QuickAddTaskHotKeyChanged != null)
                {
                    // Handlers run synchronously on the calling thread before this setter returns.
                    QuickAddTaskHotKeyChanged(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Same fallback rule as the show/hide key, with Ctrl+Alt+A as the default.
        /// </summary>
        public HotKey GetQuickAddTaskHotKey()
        {
            var modifier = (KeyModifiers)Enum.ToObject(typeof(KeyModifiers), Properties.Settings.Default.QuickAddTaskHotKeyModifier);
            var key = (Keys)Enum.ToObject(typeof(Keys), Properties.Settings.Default.QuickAddTaskHotKeyKey);

            var hotKey = new QuickAddTaskHotKey(modifier, key);

            if (hotKey.IsValid) 
            {
                return hotKey;
            }

            return QuickAddTaskHotKey.Default;
        }

        [Obsolete]
        private MinimizeBehavior GetMinimizeBehavior()
        {
            return (MinimizeBehavior)Enum.ToObject(typeof(MinimizeBehavior), Properties.Settings.Default.MinimizeBehavior);
        }
        [Obsolete]
        private void SetMinimizeBehavior(MinimizeBehavior minimizeBehavior)
        {
            // Comparing first means an unchanged value causes neither a save nor a
            // MinimizeBehaviorChanged event.
            if (GetMinimizeBehavior() != minimizeBehavior)
            {
                Properties.Settings.Default.MinimizeBehavior = (int)minimizeBehavior;
                SaveDefaultSettingsSafe();

                loggingService.LogInfo("Saved minimize behavior as " + minimizeBehavior.ToString());

                if (MinimizeBehaviorChanged != null)
                {
                    MinimizeBehaviorChanged(this, EventArgs.Empty);
                }
            }
        }

        public CloseBehavior GetCloseBehavior()
        {
            return (CloseBehavior)Enum.ToObject(typeof(CloseBehavior), Properties.Settings.Default.CloseBehavior);
        }
        /// <summary>
        /// Saves and raises CloseBehaviorChanged only when the value actually changes, so repeated
        /// sets do not re-notify listeners.
        /// </summary>
        public void SetCloseBehavior(CloseBehavior closeBehavior)
        {
            // The comparison goes through GetCloseBehavior, so it uses the same int-to-enum
            // conversion that readers see.
            if (GetCloseBehavior() != closeBehavior)
            {
                Properties.Settings.Default.CloseBehavior = (int)closeBehavior;
                SaveDefaultSettingsSafe();

                loggingService.LogInfo("Saved close behavior as " + closeBehavior.ToString());

                if (CloseBehaviorChanged != null)
                {
                    CloseBehaviorChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Unset settings read as 0 by 0 or Size.Empty; either falls back to a 480 by 630 window.
        /// </summary>
        public Size GetWindowSize()
        {
            // Example: stored 0 by 0 equals zeroSize and yields 480 by 630; stored 800 by 600 is
            // returned unchanged.
            var windowSize = new Size(Properties.Settings.Default.WindowWidth, Properties.Settings.Default.WindowHeight);
            var zeroSize = new Size(0, 0);

            // Size.Empty is WPF's special size with negative-infinity dimensions, distinct from 0
            // by 0, so both are tested.
            if (windowSize != zeroSize && windowSize != Size.Empty)
            {
                return windowSize;
            }

            return new Size(480, 630);
        }
        public void SetWindowSize(Size windowSize)
        {
            // Height and width are assigned first and written by a single Save call.
            Properties.Settings.Default.WindowHeight = windowSize.Height;
            Properties.Settings.Default.WindowWidth = windowSize.Width;
            SaveDefaultSettingsSafe();
            loggingService.LogInfo("Saved window size as " + windowSize);
        }

        /// <summary>
        /// Item1 is top and Item2 is left; negative offsets are clamped to 0 before saving, while
        /// the log shows the unclamped values.
        /// </summary>
        public void SetWindowPosition(Tuple<double, double, bool> position)
        {
            // Example: top -8, left 1200, maximised true is saved as 0, 1200, true.
            Properties.Settings.Default.WindowTop = position.Item1 > 0 ? position.Item1 : 0;
            Properties.Settings.Default.WindowLeft = position.Item2 > 0 ? position.Item2 : 0;
            Properties.Settings.Default.WindowIsMaximized = position.Item3;
            SaveDefaultSettingsSafe();
            loggingService.LogInfo($"Saved window position at: top: {position.Item1}; left: {position.Item2}; isMaximized: {position.Item3}");
        }
        public Tuple<double, double, bool> GetWindowPosition()
        {
            // Values come back in the same order as SetWindowPosition takes them, top, left,
            // maximised, already clamped when they were saved.
            return new Tuple<double, double, bool>(Properties.Settings.Default.WindowTop, Properties.Settings.Default.WindowLeft, Properties.Settings.Default.WindowIsMaximized);
        }

        /// <summary>
        /// Clears read-only and hidden attributes on user.config first, since either can make Save
        /// fail; errors are logged and never thrown, so a failed save leaves the in-memory value
        /// changed.
        /// </summary>
        internal void SaveDefaultSettingsSafe()
        {
            try
            {
                // PerUserRoamingAndLocal opens the per-user local configuration, the user.config
                // file that holds user-scoped settings.
                var currentconfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                // HasFile is false before anything has been saved, so only a warning is logged and
                // the Save below creates the file.
                if (currentconfig.HasFile)
                {
                    var fileInfo = new FileInfo(currentconfig.FilePath);

                    // Each helper catches its own exceptions, so a failure to clear read-only
                    // still lets the hidden attribute be cleared.
                    EnsureFileNotReadOnly(fileInfo, currentconfig);
                    EnsureFileUnhidden(fileInfo, currentconfig);
                }
                else
                {
                    loggingService.LogWarn($"user.config wasn't found at {currentconfig.FilePath}.");
                }
            }
            catch (ConfigurationErrorsException ex)
            {
                // Only ConfigurationErrorsException is caught here; any other exception from this
                // block leaves SaveDefaultSettingsSafe before Save is attempted.
                loggingService.LogException(ex, "Error while loading configuration.");
            }

            // Save runs even when the attribute fixes failed.
            try
            {
                loggingService.LogInfo("Saving changes to user.config.");
                // Save writes every user-scoped setting, not just the one the caller changed.
                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                loggingService.LogException(ex, "Eror while saving changes to user.config");
            }
        }
        /// <summary>
        /// Opening the configuration only tests whether it parses; on a parse error the named file
        /// is deleted so defaults load next time. With no file name, or when the delete fails, the
        /// exception is rethrown.
        /// </summary>
        internal void EnsureConfigurationNotCorrupted()
        {
            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch (ConfigurationErrorsException ex)
            {
                loggingService.LogException(ex, "Error while reading user.config");

                if (string.IsNullOrEmpty(ex.Filename))
                {
                    // A bare throw rethrows the original parse error with its stack trace intact.
                    throw;
                }

                try
                {
                    loggingService.LogInfo("Deleting corrupted user.config");
                    // File.Delete does not throw when the file is already gone from an existing
                    // folder, so that case is logged as deleted.
                    File.Delete(ex.Filename);
                    loggingService.LogInfo("Corrupted user.config deleted");
                }
                catch (Exception ex1)
                {
                    loggingService.LogException(ex1, "Can't delete corrupted user.config");
                    // This rethrows the delete failure, ex1, not the original parse error.
                    throw;
                }
            }
        }

        private void EnsureFileUnhidden(FileInfo fileInfo, System.Configuration.Configuration config)
        {
            try
            {
                // A bitwise test on the flags; other attributes such as Archive are kept when the
                // hidden bit is cleared.
                if ((fileInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    loggingService.LogWarn($"user.config at {config.FilePath} is hidden, trying to unhide it.");

                    FileAttributes attributes = fileInfo.Attributes;
                    attributes &= ~FileAttributes.Hidden;
                    // Written through the path with the computed flags, whereas
                    // EnsureFileNotReadOnly changes the file through the FileInfo property.
                    File.SetAttributes(config.FilePath, attributes);

                    loggingService.LogInfo($"user.config at {config.FilePath} has been unhidden.");
                }
            }
            catch (Exception ex)
            {
                loggingService.LogException(ex, $"Error while unhiding user.config.");
            }
        }
        private void EnsureFileNotReadOnly(FileInfo fileInfo, System.Configuration.Configuration config)
        {
            try
            {
                if (fileInfo.IsReadOnly)
                {
                    loggingService.LogWarn($"user.config at {config.FilePath} is read-only, trying to make it writable.");
                    // Setting IsReadOnly on the FileInfo changes the file's attribute on disk
                    // immediately.
                    fileInfo.IsReadOnly = false;
                    loggingService.LogInfo($"user.config at {config.FilePath} set to writable.");
                }
            }
            catch (Exception ex)
            {
                loggingService.LogException(ex, "Error while making user.config writeable.");
            }
        }

        public double GetScalingFactor()
        {
            // Returned as stored with no fallback, unlike the window size, so a stored 0 comes
            // back as 0.
            return Properties.Settings.Default.ScalingFactor;
        }
        public void SetScalingFactor(double scalingFactor)
        {
            Properties.Settings.Default.ScalingFactor = scalingFactor;
            SaveDefaultSettingsSafe();
        }

        public void SetIsAlwaysOnTop(bool isAlwaysOnTop)
        {
            Properties.Settings.Default.IsAlwaysOnTop = isAlwaysOnTop;
            SaveDefaultSettingsSafe();
        }
        public bool GetIsAlwaysOnTop()
        {
            return Properties.Settings.Default.IsAlwaysOnTop;
        }

        public bool GetRunAtWindowsStartupMinimized()
        {
            // Only the settings flag is read here; the Run registry value is handled separately by
            // GetRunAtWindowsStartup.
            return Properties.Settings.Default.RunAtWindowsStartupMinimized;
        }
        public void SetRunAtWindowsStartupMinimized(bool value)
        {
            Properties.Settings.Default.RunAtWindowsStartupMinimized = value;
            SaveDefaultSettingsSafe();
        }

        /// <summary>
        /// Startup is reported as on only when the Run value exactly matches the current
        /// executable's command, so a moved executable reads as off; any registry error also reads
        /// as off.
        /// </summary>
        public bool GetRunAtWindowsStartup()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(runRegistryKey, false))
                {
                    // A missing value gives null, which never equals the built command, so startup
                    // reads as off.
                    var currentValue = key.GetValue("Priderix", null) as string;
                    // String equality is ordinal and case-sensitive, so a stored path that differs
                    // only in letter case also reads as off.
                    return GetStartupCommand() == currentValue;
                }
            }
            catch (Exception ex) {
                loggingService.LogException(ex, @"Failed to get SOFTWARE\Microsoft\Windows\CurrentVersion\Run=\Priderix registry key.");
                return false;
            }
        }

        /// <summary>
        /// Turning it off tolerates a missing value; failures are logged, not thrown.
        /// </summary>
        public void SetRunAtWindowsStartup(bool value)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(runRegistryKey, true))
                {
                    if(value)
                    {
                        var startupCommand = GetStartupCommand();
                        // Overwrites whatever command the Priderix value held before with one
                        // pointing at the running executable.
                        key.SetValue("Priderix", startupCommand);
                    }
                    else
                    {
                        key.DeleteValue("Priderix", false);
                    }
                }
            }
            catch (Exception ex)
            {
                loggingService.LogException(ex, @"Failed to set SOFTWARE\Microsoft\Windows\CurrentVersion\Run\Priderix registry key.");
            }
        }

        /// <summary>
        /// The path is quoted so spaces survive, and --startup marks a launch from the Run key,
        /// e.g. "C:\App\Priderix.exe" --startup.
        /// </summary>
        private static string GetStartupCommand()
        {
            // MainModule.FileName is the full path of the running process's executable, so the
            // command follows wherever the app runs from.
            var executablePath = Process.GetCurrentProcess().MainModule.FileName;
            return "\"" + executablePath + "\" --startup";
        }

        /// <summary>
        /// Carries no data; listeners call GetShowHidePriderixHotKey to learn the new combination.
        /// </summary>
        public event EventHandler ShowHidePriderixHotKeyChanged;
        public event EventHandler QuickAddTaskHotKeyChanged;
        /// <summary>
        /// Raised only from the private SetMinimizeBehavior.
        /// </summary>
        public event EventHandler MinimizeBehaviorChanged;
        public event EventHandler CloseBehaviorChanged;
    }
}
