/*
 * Hosts a web control in a window and acts as a thin pass-through to it: setting Source pushes the
 * new address into the control, and the control's external-link events are relayed to whatever
 * handler is stored in ShowCreatedWebView. Log reads and writes the control's own logging service.
 * Closing the window disposes the control.
 */
using System;
using System.Windows;
using WindowsPriderix.Services.BrowserServices;
using WindowsPriderix.Services.Contracts;

namespace Priderix.Windows.Windows
{
    public partial class ChildWindow : IChildWindow
    {
        public ChildWindow()
        {
            InitializeComponent();
            // The subscription must follow InitializeComponent, because that call creates the
            // control declared in markup; before it the field is null.
            webControl.BrowserOpenExternalLink += webControl_ShowCreatedWebView;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Releases the control only after the window's own close handling has run.
            webControl.Dispose();
        }

        public Uri Source
        {
            // Returns the last value assigned here, not the address the control may since have
            // navigated to.
            get { return GetValue(SourceProperty) as Uri; }
            set { SetValue(SourceProperty, value); }
        }

        /// <summary>
        /// The change callback only fires when the value actually changes, so assigning an equal
        /// Uri a second time does not set the control's Source again.
        /// </summary>
        public static readonly DependencyProperty SourceProperty
            = DependencyProperty.Register(
                "Source",
                typeof(Uri),
                typeof(ChildWindow),
                new UIPropertyMetadata(null, (d, e) => ((ChildWindow)d).webControl.Source = (Uri)e.NewValue));

        /// <summary>
        /// Read-only registration: only code holding this key, through the internal setter, can
        /// assign the value, which starts as IntPtr.Zero.
        /// </summary>
        private static readonly DependencyPropertyKey NativeViewPropertyKey =
            DependencyProperty.RegisterReadOnly("NativeView", typeof(IntPtr), typeof(ChildWindow),
                new FrameworkPropertyMetadata(IntPtr.Zero));

        public IntPtr NativeView
        {
            get { return (IntPtr)GetValue(NativeViewProperty); }
            internal set { SetValue(NativeViewPropertyKey, value); }
        }

        public static readonly DependencyProperty NativeViewProperty = NativeViewPropertyKey.DependencyProperty;

        /// <summary>
        /// Storing the handler as a dependency property lets it be bound or set from markup; it has
        /// no default, so it is null until assigned.
        /// </summary>
        public static readonly DependencyProperty ShowCreatedWebViewProperty = DependencyProperty.Register("ShowCreatedWebView",
                typeof(EventHandler<BrowserOpenExternalLinkEventArgs>),
                typeof(ChildWindow));

        public EventHandler<BrowserOpenExternalLinkEventArgs> ShowCreatedWebView
        {
            get { return (EventHandler<BrowserOpenExternalLinkEventArgs>)GetValue(ShowCreatedWebViewProperty); }
            set { SetValue(ShowCreatedWebViewProperty, value); }
        }

        void webControl_ShowCreatedWebView(object sender, BrowserOpenExternalLinkEventArgs e)
        {
            // With no handler assigned the event is dropped; otherwise the control, as the
            // original sender, is passed through unchanged.
            if (ShowCreatedWebView != null) ShowCreatedWebView(sender, e);
        }

        public ILoggingService Log
        {
            get { return webControl.Log; }
            set { webControl.Log = value; }
        }
    }
}
