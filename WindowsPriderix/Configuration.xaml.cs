/*
 * Backs the settings window, binding itself as its own DataContext and writing each change
 * straight into the injected configuration service. The constructor loads stored values into the
 * backing fields, so loading neither writes anything back nor raises any event. After that, the
 * property setters persist changes made through bindings, and the scaling and always-on-top
 * changes are also announced through events. Hot keys are captured by key-up handlers on two text
 * boxes. Both share one routine that checks the key combination and then calls back to build and
 * store the specific hot key type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WindowsPriderix.Services;
using WindowsPriderix.Services.Contracts;

namespace WindowsPriderix
{
    /// <summary>
    /// Interaction logic for Configuration.xaml
    /// </summary>
    public partial class Configuration : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Scaling offset used when the chosen level is the default KeyValuePair, for example when
        /// nothing is selected. It equals the key of the "100% (default)" entry.
        /// </summary>
        private const int DefaultScalingLevel = 0;

        private readonly IConfigurationService configuration;
        private readonly ILoggingService loggingService;

        /// <summary>
        /// Set by the window-level preview key handlers so that hot key capture can add the Windows
        /// modifier to the combination.
        /// </summary>
        private bool isWindowsKeyPressed;
        private KeyValuePair<double, string> selectedScalingLevel;
        private bool isAlwaysOnTop;
        private bool runAtWindowsStartup;
        private bool runAtWindowsStartupMinimized;
        private ProxyType selectedProxyType;
        private string proxyAddress;
        private string proxyPort;

        /// <summary>
        /// Each key is an offset from normal size, where key k is labelled (100 + 100k)%. For
        /// example, 0.5 is 150% and -0.25 is 75%. The list keeps its declared order, so 75% and 50%
        /// come last.
        /// </summary>
        public List<KeyValuePair<double, string>> AvailableScalingLevels { get; private set; }
        public KeyValuePair<double, string> SelectedScalingLevel
        {
            get { return selectedScalingLevel; }
            set
            {
                selectedScalingLevel = value;
                // A default pair (key 0, null label) is different from the real 100% entry, whose
                // label is not null. Both still resolve to an offset of 0.
                var newScalingLevel = !selectedScalingLevel.Equals(default(KeyValuePair<double, string>)) ? selectedScalingLevel.Key : DefaultScalingLevel;
                configuration.SetScalingFactor(newScalingLevel);
                OnScalingLevelChanged(newScalingLevel);
            }
        }
        public bool IsAlwaysOnTop
        {
            get { return isAlwaysOnTop; }
            set
            {
                isAlwaysOnTop = value;
                configuration.SetIsAlwaysOnTop(value);
                OnIsAlwaysOnTopChanged(value);
            }
        }
        public bool RunAtWindowsStartup
        {
            get { return runAtWindowsStartup; }
            set
            {
                // Returns early on an unchanged value, so re-binding the same state neither writes
                // to the configuration nor raises PropertyChanged.
                if (runAtWindowsStartup == value)
                {
                    return;
                }

                // The configuration is written before the field. If the write throws, the property
                // keeps reporting the old state.
                configuration.SetRunAtWindowsStartup(value);
                runAtWindowsStartup = value;
                OnPropertyChanged("RunAtWindowsStartup");
            }
        }
        public bool RunAtWindowsStartupMinimized
        {
            get { return runAtWindowsStartupMinimized; }
            set
            {
                if (runAtWindowsStartupMinimized == value)
                {
                    return;
                }

                configuration.SetRunAtWindowsStartupMinimized(value);
                runAtWindowsStartupMinimized = value;
                OnPropertyChanged("RunAtWindowsStartupMinimized");
            }
        }
        public ProxyType SelectedProxyType
        {
            get { return selectedProxyType; }
            set
            {
                selectedProxyType = value;
                configuration.SetProxyType(value);
                OnPropertyChanged("SelectedProxyType");
            }
        }
        public string ProxyAddress
        {
            get { return proxyAddress; }
            set
            {
                proxyAddress = value;
                // An empty string is stored as null rather than "".
                var valueToSet = !string.IsNullOrEmpty(value) ? value : null;
                configuration.SetManualProxyAddress(valueToSet);
            }
        }
        public string ProxyPort
        {
            get { return proxyPort; }
            set
            {
                proxyPort = value;

                // Clearing the box stores port 0. The TryParse below then fails on the empty
                // string, so 0 stays. Text that is not empty but is not a number, such as "80a",
                // leaves the stored port unchanged.
                if (string.IsNullOrEmpty(proxyPort))
                {
                    configuration.SetManualProxyPort(0);
                }

                int parsedPort;
                if (int.TryParse(value, out parsedPort))
                {
                    configuration.SetManualProxyPort(parsedPort);
                }
            }
        }

        public event Action<double> ScalingLevelChanged;
        public event Action<bool> IsAlwaysOnTopChanged;

        public Configuration(IConfigurationService configuration, ILoggingService loggingService)
        {
            this.configuration = configuration;
            this.loggingService = loggingService;
            InitializeComponent();

            ShowHideTextBox.Text = configuration.GetShowHidePriderixHotKey().ToString();

            QuickAddTaskTextBox.Text = configuration.GetQuickAddTaskHotKey().ToString();

            CloseBehaviorComboBox.SelectedIndex = (int) configuration.GetCloseBehavior();

            Icon = App.PriderixIcon;

            AvailableScalingLevels = new List<KeyValuePair<double, string>>
                {
                    new KeyValuePair<double, string>(0, "100% (default)"),
                    new KeyValuePair<double, string>(0.25, "125%"),
                    new KeyValuePair<double, string>(0.5, "150%"),
                    new KeyValuePair<double, string>(0.75, "175%"),
                    new KeyValuePair<double, string>(1, "200%"),
                    new KeyValuePair<double, string>(2, "300%"),
                    new KeyValuePair<double, string>(3, "400%"),
                    new KeyValuePair<double, string>(4, "500%"),
                    new KeyValuePair<double, string>(5, "600%"),
                    new KeyValuePair<double, string>(-0.25, "75%"),
                    new KeyValuePair<double, string>(-0.5, "50%")
                };

            // Matches the stored factor with a 0.01 tolerance instead of exact equality. A stored
            // 0.249 selects "125%", and a factor with no near match falls back to the first entry,
            // 100%.
            var initialScalingLevel = (from level in AvailableScalingLevels
                where Math.Abs(level.Key - configuration.GetScalingFactor()) < 0.01
                select level).FirstOrDefault();

            // Assigns the fields rather than the properties, so that loading does not write values
            // back or fire ScalingLevelChanged or IsAlwaysOnTopChanged.
            selectedScalingLevel = !initialScalingLevel.Equals(default(KeyValuePair<double, string>))
                ? initialScalingLevel
                : AvailableScalingLevels.First();

            isAlwaysOnTop = configuration.GetIsAlwaysOnTop();
            runAtWindowsStartup = configuration.GetRunAtWindowsStartup();
            runAtWindowsStartupMinimized = configuration.GetRunAtWindowsStartupMinimized();
            selectedProxyType = configuration.GetProxyType();

            proxyAddress = configuration.GetManualProxyAddress();
            proxyPort = configuration.GetManualProxyPort().ToString();
            // Set last so the bindings' first read sees every loaded field. None of these fields
            // raised PropertyChanged during loading.
            DataContext = this;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.LWin || e.Key == Key.RWin)
            {
                isWindowsKeyPressed = true;
            }
        }

        protected override void OnPreviewKeyUp(KeyEventArgs e)
        {
            base.OnPreviewKeyUp(e);
            if (e.Key == Key.LWin || e.Key == Key.RWin)
            {
                isWindowsKeyPressed = false;
            }
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            // If the window loses focus while a Windows key is held, its key-up goes to another
            // window, for example when the Start menu opens. Without this reset the flag would
            // stay set and add Windows to later hot keys.
            isWindowsKeyPressed = false;
        }

        /// <summary>
        /// Runs on key-up of the main key while the modifiers are still held. For Win+Shift+T,
        /// releasing T gives modifier Shift|Windows and key T. The callback builds and persists the
        /// concrete hot key, and this method then shows it and logs it.
        /// </summary>
        private void TextBox_PreviewKeyUp(TextBox previewTextBox, KeyEventArgs e, Func<ModifierKeys, Key, HotKey> setHotKey)
        {
            // Marked handled before any early return, so the event stops routing in every case,
            // including rejected combinations.
            e.Handled = true;
            var modifier = Keyboard.Modifiers;
            if (isWindowsKeyPressed)
            {
                modifier |= ModifierKeys.Windows;
            }

            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey. For
            // Ctrl+Alt+P, the key becomes P.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Make sure they don't set a modifier as the key itself
            if (key == Key.LeftShift || key == Key.RightShift ||
                key == Key.LeftCtrl || key == Key.RightCtrl ||
                key == Key.LeftAlt || key == Key.RightAlt ||
                key == Key.LWin || key == Key.RWin)
            {
                return;
            }

            // Make sure they at least set a modifier
            if (modifier == ModifierKeys.None)
            {
                return;
            }

            // Only reached with a non-modifier key and at least one modifier. Storing the hot key
            // is left to the callback.
            var newHotKey = setHotKey(modifier, key);

            previewTextBox.Text = newHotKey.ToString();
            loggingService.LogInfo("Saved hot key {0} configuration with combination {1}", newHotKey.Name, newHotKey.ToString());
        }

        private void ShowHideTextBox_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            TextBox_PreviewKeyUp((TextBox) sender, e, (modifier, key) =>
                {
                    // Typed as the base HotKey so that the shared routine can read its Name and
                    // text.
                    HotKey newHotKey = new ShowHidePriderixHotKey(modifier, key);
                    configuration.SetShowHidePriderixHotKey(newHotKey);
                    return newHotKey;
                });
        }

        private void QuickAddTaskTextBox_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            TextBox_PreviewKeyUp((TextBox) sender, e, (modifier, key) =>
                {
                    HotKey newHotKey = new QuickAddTaskHotKey(modifier, key);
                    configuration.SetQuickAddTaskHotKey(newHotKey);
                    return newHotKey;
                });
        }

        /// <summary>
        /// Highlights the box while it has focus. LostFocus below sets it back to white.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox) sender).Background = new SolidColorBrush(Color.FromRgb(255, 255, 204));
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox) sender).Background = new SolidColorBrush(Colors.White);
        }

        private void CloseBehaviorComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Turns the combo box index directly into the enum value. The items must stay in the
            // same order as CloseBehavior's underlying values, or the wrong behavior is saved.
            var selectedItem = (CloseBehavior) Enum.ToObject(typeof(CloseBehavior), CloseBehaviorComboBox.SelectedIndex);
            configuration.SetCloseBehavior(selectedItem);
        }

        protected virtual void OnScalingLevelChanged(double newScalingLevel)
        {
            // Copies the delegate before the null check, so that an unsubscription between the
            // check and the call cannot leave a null to invoke.
            Action<double> handler = ScalingLevelChanged;
            if (handler != null) handler(newScalingLevel);
        }

        protected virtual void OnIsAlwaysOnTopChanged(bool isAlwaysOnTopNewValue)
        {
            Action<bool> handler = IsAlwaysOnTopChanged;
            if (handler != null) handler(isAlwaysOnTopNewValue);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Only the startup and proxy type setters call this. The scaling and always-on-top setters
        /// report through their own events instead.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        private void RestartApp(object sender, RoutedEventArgs e)
        {
            // Restarting is handed to the shared helper, and this window keeps no state about it.
            ApplicationRunningHelper.RestartApp();
        }
    }
}
