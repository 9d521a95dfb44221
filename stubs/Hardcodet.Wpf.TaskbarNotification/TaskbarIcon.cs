// Stand-in for the WPF tray icon (Hardcodet.Wpf.TaskbarNotification): the framework's Windows
// Forms NotifyIcon shows the icon and tooltip; a right click opens the element's ContextMenu.
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using Forms = System.Windows.Forms;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        private readonly Forms.NotifyIcon _notifyIcon = new Forms.NotifyIcon();

        public TaskbarIcon()
        {
            Visibility = Visibility.Collapsed;
            _notifyIcon.DoubleClick += (sender, e) => TrayMouseDoubleClick?.Invoke(this, new RoutedEventArgs());
            _notifyIcon.MouseUp += (sender, e) =>
            {
                if (e.Button == Forms.MouseButtons.Right && ContextMenu != null)
                {
                    ContextMenu.Placement = PlacementMode.MousePoint;
                    ContextMenu.IsOpen = true;
                }
            };
        }

        /// <summary>
        /// A plain event here, unlike the library's routed TrayMouseDoubleClick, so it does not
        /// route on to enclosing elements.
        /// </summary>
        public event RoutedEventHandler TrayMouseDoubleClick;

        public System.Drawing.Icon Icon
        {
            get { return _notifyIcon.Icon; }
            set
            {
                _notifyIcon.Icon = value;
                _notifyIcon.Visible = value != null;
            }
        }

        /// <summary>
        /// The tray shows at most 63 characters.
        /// </summary>
        public string ToolTipText
        {
            get { return _notifyIcon.Text; }
            set { _notifyIcon.Text = value != null && value.Length > 63 ? value.Substring(0, 63) : value; }
        }

        public void Dispose()
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
    }
}
