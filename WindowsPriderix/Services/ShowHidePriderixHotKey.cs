/*
 * Gives the HotKey base the name Show/Hide Priderix and supplies its fallback combination.
 * ConfigurationService builds it from the Windows Forms enums when reading settings, and the WPF
 * overload accepts ModifierKeys and Key instead.
 */
using WindowsPriderix.Services.Contracts;
using Key = System.Windows.Input.Key;
using Keys = System.Windows.Forms.Keys;

namespace WindowsPriderix.Services
{
    /// <summary>
    /// Global hot key that toggles the main window; its default is Ctrl+Alt+T.
    /// </summary>
    internal class ShowHidePriderixHotKey : HotKey
    {
        private const string HotKeyName = "Show/Hide Priderix";

        public ShowHidePriderixHotKey(KeyModifiers modifiers, Keys key) : base(HotKeyName, modifiers, key) { }
        public ShowHidePriderixHotKey(System.Windows.Input.ModifierKeys modifiers, Key key) : base(HotKeyName, modifiers, key) { }

        public static ShowHidePriderixHotKey Default
        {
            get
            {
                // A new instance is created each time, so callers never share or alter one default
                // object.
                return new ShowHidePriderixHotKey(KeyModifiers.Control | KeyModifiers.Alt, Keys.T);
            }
        }
    }
}
