/*
 * Hosts the main window around an embedded browser control and hands navigation, sync, quick-add,
 * logout and scaling to a PriderixController built in the constructor. The constructor subscribes
 * to the controller's title and update-count events, and both feed UpdateTitle, which builds the
 * window title and tray tooltip. Window size, position, maximized state, scaling and topmost are
 * read from the configuration service when the window opens and loads, and written back on resize
 * and close. Tray and window menu handlers, global hot keys registered in SourceInitialized, and a
 * window message from another instance all reach the show/hide logic through the shared AppHelper.
 * Closing either hides the window to the tray or lets it close, depending on the configured close
 * behavior and on whether Quit was chosen.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using Priderix.Model;
using Priderix.Windows.Controls;
using Priderix.Windows.Windows;
using WindowsPriderix.Helpers;
using WindowsPriderix.Services;
using WindowsPriderix.Services.BrowserServices;
using WindowsPriderix.Services.Contracts;
using Application = System.Windows.Application;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace WindowsPriderix
{
    public partial class Main : IDisposable
    {
        /// <summary>
        /// Only configurationService is checked for null, and that check runs before any control is
        /// created.
        /// </summary>
        public Main( IConfigurationService configurationService, IExternalLinkHandlingConfiguration externalLinkHandlingConfiguration )
        {
            if( configurationService == null )
            {
                throw new ArgumentNullException( "configurationService" );
            }
            this.configurationService = configurationService;

            // InitializeComponent must run first because it creates webControl and TaskbarIcon,
            // which the following lines use.
            InitializeComponent( );
            // The browser service gets a factory and calls it for a fresh ChildWindow each time it
            // needs one.
            XiliumBrowserService browserService = new XiliumBrowserService( webControl, loggingService,
                                                                            ( ) => new ChildWindow( ) );
            priderixController = new PriderixController( browserService, configurationService, App.loggingService );

            // When the app starts minimized, the stored size and position are not applied here.
            // WindowStateInitialized then stays false, so Window_Closing saves no position unless
            // InitializeWindowState runs later.
            if(!( (App) Application.Current).StartMinimized ) {
                InitializeWindowState( );
            }

            webControl.HandledExternalLinks = externalLinkHandlingConfiguration.GetHandledUrls( );

            webControl.Resize( );
            webControl.Focus( );

            TaskbarIcon.Icon = WindowsPriderix.Properties.Resources.priderix;
            priderixController.TitleChanged += ( sender, e ) =>
                                              {
                                                  string newTitle = e.Title;
                                                  // An empty or "about:blank" page title falls back to
                                                  // the plain name; any other title gets the suffix
                                                  // once, so "Inbox" becomes "Inbox: Priderix" and a
                                                  // title already ending in "Priderix" is left as is.
                                                  if( string.IsNullOrEmpty( newTitle ) || newTitle == @"about:blank" )
                                                  {
                                                      newTitle = "Priderix";
                                                  }
                                                  else if( !newTitle.EndsWith( "Priderix" ) )
                                                  {
                                                      newTitle += ": Priderix";
                                                  }
                                                  title = newTitle;
                                                  UpdateTitle( );
                                              };

            priderixController.UpdateCountChanged += ( sender, e ) =>
                                                    {
                                                        updateCount = e.UpdateCount;
                                                        UpdateTitle( );
                                                    };

            // If ProcessConnectivity.Instance throws, _conn is left null and the window is still
            // built.
            try {
                _conn = ProcessConnectivity.Instance;
            }
            catch( Exception e ) {
                _conn = null;
            }

            Icon = App.PriderixIcon;
        }

        internal bool WindowStateInitialized { get; private set;}

        /// <summary>
        /// Restores the stored size, position and maximized flag. Any exception is only written to
        /// the console and leaves WindowStateInitialized false, so Window_Closing will not
        /// overwrite the stored position.
        /// </summary>
        internal void InitializeWindowState() {
            try {
                // Set previous size and maximize button state
                var size = configurationService.GetWindowSize( );
                Height = size.Height;
                Width = size.Width;
                loggingService.LogInfo( "Window size set to " + size );

                // maxLeft keeps the whole window width on the virtual screen, while maxTop uses
                // the full height, so only the top edge is checked vertically. For example, a
                // virtual width of 1920 and a Width of 800 give maxLeft 1120, so a stored Left of
                // 1200 sends the window to 0,0.
                double maxLeft = SystemParameters.VirtualScreenWidth - Width;
                double maxTop = SystemParameters.VirtualScreenHeight;
                loggingService.LogInfo( string.Format( "User's screen size : MaxLeft:{0}; MaxTop:{1}", maxLeft, maxTop ) );

                // Set previous position
                var tuple = configurationService.GetWindowPosition( );
                // The tuple is (Top, Left, maximized), the same order Window_Closing stores. If
                // either coordinate is out of range, both are reset.
                if( (tuple.Item2 <= maxLeft) && (tuple.Item1 <= maxTop) ) {
                    Top = tuple.Item1;
                    Left = tuple.Item2;
                }
                else {
                    Top = 0;
                    Left = 0;
                }

                if( tuple.Item3 ) {
                    WindowState = WindowState.Maximized;
                }

                WindowStateInitialized = true;
            }
            catch( Exception e ) {
                Console.WriteLine( e );
            }
        }

        /// <summary>
        /// Adds the update count to the current base title. The assignment is queued on the
        /// window's dispatcher, so the event handlers in the constructor can call this from any
        /// thread.
        /// </summary>
        private void UpdateTitle( )
        {
            string text = title;
            // A positive count is prefixed, so 3 updates on "Inbox: Priderix" gives "(3) Inbox:
            // Priderix".
            if( this.updateCount > 0 )
            {
                text = "(" + this.updateCount + ") " + text;
            }
            this.Dispatcher.BeginInvoke(
                (Action)( ( ) =>
                          {
                              Title = text;
                              TaskbarIcon.ToolTipText = text;
                          } ) );
        }

        /// <summary>
        /// Sizes the WebControlEx hosted in a WindowsFormsHost to webControl's actual size,
        /// truncated to whole pixels. It returns without effect when the sender is not a host or
        /// the host's child is not that control.
        /// </summary>
        private void OnClipChange( object sender, string propertyName, object value )
        {
            var windowsFormHost = sender as WindowsFormsHost;
            if( windowsFormHost == null )
                return;
            var winFormsControl = windowsFormHost.Child as Priderix.Controls.WebControlEx;
            if( winFormsControl == null )
                return;

            winFormsControl.Width = (int) webControl.ActualWidth;
            winFormsControl.Height = (int) webControl.ActualHeight;
        }

        /// <summary>
        /// Builds a Region from an ellipse that fills webControl's actual bounds, truncated to
        /// integer pixels.
        /// </summary>
        private Region CreateClipRegion( )
        {
            GraphicsPath mainPath = new GraphicsPath( );
            mainPath.StartFigure( );
            mainPath.AddEllipse( new Rectangle( 0, 0, (int) webControl.ActualWidth, (int) webControl.ActualHeight ) );
            mainPath.CloseFigure( );
            return new Region( mainPath );
        }

        private void Window_StateChanged( object sender, EventArgs e ) {
            loggingService.LogInfo( "[MainWindow.StateChanged] " + WindowState );
        }

        /// <summary>
        /// The controller is initialized before any scaling level is applied to it.
        /// </summary>
        private void Window_Loaded( object sender, RoutedEventArgs e )
        {
            priderixController.Initialize( );

            double scalingFactor = configurationService.GetScalingFactor();
            // A stored factor below -0.99 means none has been chosen yet, so one is detected,
            // stored and applied.
            if ( scalingFactor < -0.99 )
            {
                ConfigureScalingFactor(configurationService, loggingService);
                scalingFactor = configurationService.GetScalingFactor();
            }
            // After detection the factor is read again. If it is still below -0.99, for example
            // because detection threw and nothing was stored, no level is applied, but the value
            // is still logged.
            if(scalingFactor > -0.99)
            {
                priderixController.SetScalingLevel(scalingFactor);
            }

            loggingService.LogInfo("Scaling set to " + scalingFactor);

            Topmost = configurationService.GetIsAlwaysOnTop();
        }

        /// <summary>
        /// Focus is queued on the dispatcher rather than set directly. Activation also clears
        /// trayActionPending, which the Home, Sync, Reload and Logout handlers set.
        /// </summary>
        private void Window_Activated( object sender, EventArgs e )
        {
            this.Dispatcher.BeginInvoke(
                (Action)( ( ) =>
                          {
                              webControl.Focus( );
                          } ) );
            trayActionPending = false;
        }

        private void Window_Deactivated( object sender, EventArgs e )
        {
            webControl.ClearFocus();
        }

        /// <summary>
        /// The position is saved first on every close attempt once the window state has been
        /// initialized, including Quit. On Quit the method returns before the close-behavior check,
        /// so the window really closes. Otherwise, MinimizeToTray cancels the close and hides the
        /// window.
        /// </summary>
        private void Window_Closing( object sender, System.ComponentModel.CancelEventArgs e )
        {
            if( WindowStateInitialized ) {
                configurationService.SetWindowPosition( new Tuple<double, double, bool>( Top, Left, WindowState == WindowState.Maximized ) );
            }
            if(applicationShutdownRequested)
            {
               return;
            }

            loggingService.LogInfo( "[Main] Window close requested" ); 
            if( configurationService.GetCloseBehavior( ) == CloseBehavior.MinimizeToTray )
            { 
                e.Cancel = true;
                helper.HideWindow(false);
            }
        }

        /// <summary>
        /// The window handle exists by this point, and the class background brush, the hot keys and
        /// the message hook all need it.
        /// </summary>
        private void Window_SourceInitialized( object sender, EventArgs e )
        {
            // make background of window white!
            SetClassLong(new WindowInteropHelper(this).EnsureHandle(), GCL_HBRBACKGROUND, CreateSolidBrush(0xFFFFFF));

            RegisterHotKeys( );

            // Another instance posts PriderixShowMessage to bring this window forward; only that
            // message is marked handled and all others pass through.
            HwndSourceHook hook = (IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                                  {
                                      if( msg == ApplicationRunningHelper.PriderixShowMessage )
                                      {
                                          helper.ShowWindow();
                                          handled = true;
                                      }
                                      return IntPtr.Zero;
                                  };
            HwndSource source = PresentationSource.FromVisual( this ) as HwndSource;

            source.AddHook( hook );


            // The window menu comes from this window's resources and is handed to the controller,
            // which decides where it appears.
            ContextMenu menu = (ContextMenu) Resources["WindowMenu"];
            priderixController.SetContextMenu(menu);
        }

        /// <summary>
        /// Size is stored only in the Normal state, and only after a real previous size, which
        /// skips the initial 0x0 layout pass. This keeps a maximized or minimized size from
        /// replacing the stored normal size. The browser control is resized on every change.
        /// </summary>
        private void Window_SizeChanged( object sender, SizeChangedEventArgs e )
        {
            if( e.PreviousSize != new Size( 0, 0 ) )
            {
                if( e.PreviousSize != Size.Empty )
                {
                    if( WindowState == WindowState.Normal )
                    {
                        configurationService.SetWindowSize( e.NewSize );
                    }
                }
            }

            webControl.Resize( );
        }

        private void MenuItem_ShowHide_Click( object sender, RoutedEventArgs e )
        {
            loggingService.LogInfo( "[Main] ShowHide clicked" );
            // Passing true makes the menu and tray double-click a plain flip between showing and
            // hidden.
            ToggleWindowVisibility(true);
        }

        private void MenuItem_QuickAddTask_Click( object sender, RoutedEventArgs e )
        {
            loggingService.LogInfo( "[Main] QuickAddTask clicked" );
            QuickAddTask( );
        }

        private void MenuItem_Configuration_Click( object sender, RoutedEventArgs e )
        {
            loggingService.LogInfo( "[Main] Configuration clicked" );

            // The configuration dialog is modal and owned by this window. Its events apply scaling
            // and always-on-top immediately, while the dialog is still open.
            var configWindow = new Configuration( configurationService, new LoggingService( typeof( Configuration ) ) ) {Owner = this};

            configWindow.ScalingLevelChanged += (newValue) => priderixController.SetScalingLevel(newValue);
            configWindow.IsAlwaysOnTopChanged += (newValue) => Topmost = newValue;
            configWindow.ShowDialog();
        }

        private void MenuItem_Home_Click( object sender, RoutedEventArgs e )
        {
            trayActionPending = true;
            priderixController.Home( );
        }

        private void MenuItem_Sync_Click( object sender, RoutedEventArgs e )
        {
            loggingService.LogInfo( "[Main] Sync clicked" );
            trayActionPending = true;

            // The window is shown before syncing so the result is visible. A false result from
            // Sync is reported as not logged in.
            if(!helper.ApplicationShowing) {
               helper.ShowWindow();
            }

            if( !priderixController.Sync( ) )
            {
                MessageBox.Show( this, @"Cannot Sync because you are not logged in.", "Cannot Sync",
                                 MessageBoxButton.OK, MessageBoxImage.Asterisk );
            }
        }

        private void MenuItem_Reload_Click( object sender, RoutedEventArgs e )
        {
            loggingService.LogInfo( "[Main] Reload clicked" );
            trayActionPending = true;
            priderixController.Reload( );
        }

        private void MenuItem_OpenPriderix_Click( object sender, RoutedEventArgs e )
        {
            loggingService.LogInfo("[Main] OpenPriderix clicked");
            priderixController.OpenPriderixWebsite( );
        }

        private void MenuItem_About_Click( object sender, RoutedEventArgs e )
        {
            About about = new About( );
            about.ShowDialog( );
        }

        private void MenuItem_Logout_Click( object sender, RoutedEventArgs e )
        {
            trayActionPending = true;
            loggingService.LogInfo( "[Main] Logout clicked" );
            priderixController.Logout( );
        }

        private void MenuItem_Quit_Click( object sender, RoutedEventArgs e )
        {
            loggingService.LogInfo( "[Main] Quit clicked" );
            applicationShutdownRequested = true;
            Close();
        }

        private void TaskbarIcon_TrayMouseDoubleClick( object sender, RoutedEventArgs e )
        {
            MenuItem_ShowHide_Click( sender, e );
        }

        private void MenuItem_Back_Click( object sender, RoutedEventArgs e )
        {
            loggingService.LogInfo( "[Main] Back clicked" );
            priderixController.Back( );
        }

     
        /// <summary>
        /// Finds the Back item by index 0, so it must stay first in WindowMenu. Its enabled state
        /// is refreshed from CanGoBack each time the menu's visibility changes.
        /// </summary>
        private void WindowMenu_IsVisibleChanged( object sender, DependencyPropertyChangedEventArgs e )
        {
            ContextMenu menu = (ContextMenu) Resources["WindowMenu"];
            MenuItem backItem = (MenuItem) menu.Items[0];
            backItem.IsEnabled = priderixController.CanGoBack( );
        }

        /// <summary>
        /// A 64-bit process (IntPtr.Size 8) calls SetClassLongPtr. A 32-bit process calls
        /// SetClassLong and passes the handle value as a 32-bit unsigned integer.
        /// </summary>
        private static IntPtr SetClassLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            if (IntPtr.Size > 4)
                return SetClassLongPtr64(hWnd, nIndex, dwNewLong);
            else
                return new IntPtr(SetClassLongPtr32(hWnd, nIndex, unchecked((uint)dwNewLong.ToInt32())));
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetClassLong")]
        private static extern uint SetClassLongPtr32(IntPtr hWnd, int nIndex, uint dwNewLong);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetClassLongPtr")]
        private static extern IntPtr SetClassLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetSysColorBrush")]
        private static extern IntPtr GetSysColorBrush(int nIndex);
        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "CreateSolidBrush")]
        private static extern IntPtr CreateSolidBrush(uint crColor);

        private readonly PriderixController priderixController;
        private readonly IConfigurationService configurationService;
        readonly ILoggingService loggingService = new LoggingService(typeof(Main));
        /// <summary>
        /// The shared helper that tracks whether the application is showing and that shows, hides
        /// and registers hot keys.
        /// </summary>
        internal readonly AppHelper helper = new AppHelper(Application.Current, new LoggingService(typeof(AppHelper)));
        /// <summary>
        /// The last update count reported by the controller. Only a positive value adds a prefix to
        /// the title.
        /// </summary>
        private int updateCount;
        /// <summary>
        /// The base title before the count prefix. The TitleChanged handler replaces it.
        /// </summary>
        private string title = "Priderix";
        private ProcessConnectivity _conn;
        /// <summary>
        /// The Win32 class-info index for the background brush, used with SetClassLong.
        /// </summary>
        private const int GCL_HBRBACKGROUND = -10;
        private const int COLOR_WINDOW = 5;

        /// <summary>
        /// Set only by Quit, so Window_Closing lets the close go ahead instead of hiding to the
        /// tray.
        /// </summary>
        private bool applicationShutdownRequested;
        private bool trayActionPending;
        /// <summary>
        /// Stores the Windows scaling factor minus 1, clamped at 0. A returned 1.25 stores 0.25,
        /// and 1.0 or less stores 0. On failure the exception is logged and nothing is stored.
        /// </summary>
        private void ConfigureScalingFactor(IConfigurationService configurationService, ILoggingService loggingService)
        {
            try
            {
                var systemScalingFactor = NativeMethods.GetWindowsScalingFactor() - 1; // minus 1     

                var scalingFactor = systemScalingFactor >0 ? systemScalingFactor : 0;
                configurationService.SetScalingFactor(scalingFactor);
            }
            catch (Exception e)
            {
                loggingService.LogException(e, "Can't autodetect DPI scaling.");
            }
        }

        /// <summary>
        /// Shows and activates the window before opening quick-add, so the dialog appears in front.
        /// A false result is reported as not logged in.
        /// </summary>
        private void QuickAddTask( )
        {
            if(!helper.ApplicationShowing) {
               helper.ShowWindow();
            }
            Activate();

            if(!priderixController.OpenQuickAddTask()) {
                MessageBox.Show(this, @"Cannot Quick Add a task because you are not logged in.", "Cannot Quick Add Task", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }


        /// <summary>
        /// Tray menu items 0 and 1 must be Show/Hide and Quick Add Task, because their headers are
        /// found by index and show the current key. Each subscription is held in a local that the
        /// change handler captures. The handler removes the old registration, registers the new
        /// key, replaces the local and updates the header.
        /// </summary>
        private void RegisterHotKeys()
        {
            ContextMenu trayContextMenu = (ContextMenu) Resources["TrayMenu"];

            // Setup show/hide hotkey
            var showHidePriderix = configurationService.GetShowHidePriderixHotKey();
            // The hot key passes false, so pressing it brings an inactive window forward instead
            // of hiding it.
            var showHidePriderixHotKeySubscription = helper.SetWindowHotKey(showHidePriderix, () => ToggleWindowVisibility(false));
            var showHideMenuItem = (MenuItem) trayContextMenu.Items[0];
            showHideMenuItem.Header = "Show/Hide (" + showHidePriderix + ")";

            configurationService.ShowHidePriderixHotKeyChanged += (_1, _2) =>
                                                                {
                                                                    helper.RemoveWindowHotKey(showHidePriderixHotKeySubscription);
                                                                    var newValue = configurationService.GetShowHidePriderixHotKey();
                                                                    showHidePriderixHotKeySubscription = helper.SetWindowHotKey(newValue, () => ToggleWindowVisibility(false));
                                                                    showHideMenuItem.Header = "Show/Hide (" + newValue + ")";
                                                                };

            // Setup QuickAddTask hotkey
            var quickAddTask = configurationService.GetQuickAddTaskHotKey();
            var quickAddTaskHotKeySubscription = helper.SetWindowHotKey(quickAddTask, QuickAddTask);
            var quickAddTaskMenuItem = (MenuItem) trayContextMenu.Items[1];
            quickAddTaskMenuItem.Header = "Quick Add Task (" + quickAddTask + ")";

            configurationService.QuickAddTaskHotKeyChanged += (_1, _2) =>
                                                            {
                                                                helper.RemoveWindowHotKey(quickAddTaskHotKeySubscription);
                                                                var newValue = configurationService.GetQuickAddTaskHotKey();
                                                                quickAddTaskHotKeySubscription = helper.SetWindowHotKey( newValue, () => QuickAddTask() );
                                                                quickAddTaskMenuItem.Header = "Quick Add Task (" + newValue + ")";
                                                            };
        }

        /// <summary>
        /// With true, the choice follows only ApplicationShowing. The helper is toggled, and show,
        /// computed from the state before that toggle, repeats the same action below. With false,
        /// only a window that is showing and active gets hidden. A visible window behind another
        /// application is brought forward.
        /// </summary>
        private void ToggleWindowVisibility(bool minimizeWhenInactive)
        {
            bool show;

            if (minimizeWhenInactive)
            {
                show = !this.helper.ApplicationShowing;
                if (helper.ApplicationShowing)
                {
                    helper.HideWindow(false);
                }
                else
                {
                    helper.ShowWindow();
                }
            }
            else
            {
                var inactive = !IsActive;
                show = inactive || !this.helper.ApplicationShowing;
            }

            if (show)
            {
                helper.ShowWindow();
            }
            else
            {
                helper.HideWindow(false);
            }
        }
        /// <summary>
        /// Disposes the tray icon and nulls it, so later calls do nothing.
        /// </summary>
        public void Dispose( )
        {
            if( TaskbarIcon != null )
            {
                TaskbarIcon.Dispose( );
                TaskbarIcon = null;
            }
        }
    }
}
