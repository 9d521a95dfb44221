/*
 * Gives the HotKey base the name Quick Add Task and supplies its fallback combination. One
 * constructor takes the Windows Forms enums that ConfigurationService rebuilds from stored ints,
 * and the other takes the WPF input enums.
 */
using System.Windows.Input;
using WindowsPriderix.Services.Contracts;
using Key = System.Windows.Input.Key;
using Keys = System.Windows.Forms.Keys;

namespace WindowsPriderix.Services
{
    /// <summary>
    /// Global hot key for quick task entry; its default is Ctrl+Alt+A.
    /// </summary>
    internal class QuickAddTaskHotKey : HotKey
    {
        private const string HotKeyName = "Quick Add Task";

        public QuickAddTaskHotKey(KeyModifiers modifiers, Keys key) : base(HotKeyName, modifiers, key) { }
        public QuickAddTaskHotKey(ModifierKeys modifiers, Key key) : base(HotKeyName, modifiers, key) { }

        public static QuickAddTaskHotKey Default
        {
            get
            {
                // A new instance is returned on each read, so no caller can change a shared
                // default.
                return new QuickAddTaskHotKey(KeyModifiers.Control | KeyModifiers.Alt, Keys.A);
            }
        }
    }
}
