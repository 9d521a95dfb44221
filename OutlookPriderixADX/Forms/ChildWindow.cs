/*
 * Hosts one docked browser control in a form and exposes it through IChildWindow. Source and Log
 * pass straight through to the control. Link-open requests from the control are re-raised through
 * the ShowCreatedWebView delegate, and page titles become the window caption.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Priderix.Controls;
using WindowsPriderix.Services.BrowserServices;
using WindowsPriderix.Services.Contracts;

namespace OutlookPriderixADX.Forms
{
    public class ChildWindow : Form, IChildWindow
    {
        private IContainer components;
        private WebControlEx webControl;

        public ChildWindow()
        {
            // This must run first, because webControl is null until InitializeComponent creates it
            // and the subscriptions below would throw.
            InitializeComponent();
            webControl.BrowserOpenExternalLink += webControl_ShowCreatedWebView;
            // The caption stays "ChildWindow" until the page reports its first title.
            webControl.BrowserTitleReceived += (_, e) => { Text = e.Title; };
        }

        /// <summary>
        /// Forwards a new args object that copies the request's Url and Source.
        /// </summary>
        private void webControl_ShowCreatedWebView(object sender, BrowserOpenExternalLinkEventArgs e)
        {
            // With no handler assigned the link request is dropped. The sender passed on is the
            // web control, not this window.
            if (ShowCreatedWebView != null) ShowCreatedWebView(sender, new BrowserOpenExternalLinkEventArgs(e.Url, e.Source));
        }

        /// <summary>
        /// Starts null, as InitializeComponent sets it.
        /// </summary>
        public Uri Source
        {
            get { return webControl.Source; }
            set { webControl.Source = value; }
        }

        /// <summary>
        /// A settable delegate rather than an event, so assigning replaces any handler set before.
        /// </summary>
        public EventHandler<BrowserOpenExternalLinkEventArgs> ShowCreatedWebView { get; set; }

        /// <summary>
        /// Starts null, as InitializeComponent sets it. Assigning it here replaces the control's
        /// logger.
        /// </summary>
        public ILoggingService Log
        {
            get { return webControl.Log; }
            set { webControl.Log = value; }
        }

        /// <summary>
        /// webControl sits in Controls, so base.Dispose disposes it along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///     Required method for Designer support - do not modify
        ///     the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChildWindow));
            this.webControl = new WebControlEx();
            this.SuspendLayout();
            var browserSettings = new Xilium.CefGlue.CefBrowserSettings();
            browserSettings.ApplicationCache = Xilium.CefGlue.CefState.Enabled;
            browserSettings.CaretBrowsing = Xilium.CefGlue.CefState.Default;
            browserSettings.CursiveFontFamily = "";
            browserSettings.Databases = Xilium.CefGlue.CefState.Default;
            browserSettings.DefaultEncoding = "";
            browserSettings.DefaultFixedFontSize = 0;
            browserSettings.DefaultFontSize = 0;
            browserSettings.FantasyFontFamily = "";
            browserSettings.FileAccessFromFileUrls = Xilium.CefGlue.CefState.Default;
            browserSettings.FixedFontFamily = "";
            browserSettings.ImageLoading = Xilium.CefGlue.CefState.Default;
            browserSettings.ImageShrinkStandaloneToFit = Xilium.CefGlue.CefState.Default;
            browserSettings.Java = Xilium.CefGlue.CefState.Default;
            browserSettings.JavaScript = Xilium.CefGlue.CefState.Default;
            browserSettings.JavaScriptAccessClipboard = Xilium.CefGlue.CefState.Default;
            browserSettings.JavaScriptCloseWindows = Xilium.CefGlue.CefState.Default;
            browserSettings.JavaScriptDomPaste = Xilium.CefGlue.CefState.Default;
            browserSettings.JavaScriptOpenWindows = Xilium.CefGlue.CefState.Default;
            browserSettings.LocalStorage = Xilium.CefGlue.CefState.Enabled;
            browserSettings.MinimumFontSize = 0;
            browserSettings.MinimumLogicalFontSize = 0;
            browserSettings.Plugins = Xilium.CefGlue.CefState.Default;
            browserSettings.RemoteFonts = Xilium.CefGlue.CefState.Default;
            browserSettings.SansSerifFontFamily = "";
            browserSettings.SerifFontFamily = "";
            browserSettings.StandardFontFamily = "";
            browserSettings.TabToLinks = Xilium.CefGlue.CefState.Default;
            browserSettings.TextAreaResize = Xilium.CefGlue.CefState.Default;
            browserSettings.UniversalAccessFromFileUrls = Xilium.CefGlue.CefState.Default;
            browserSettings.WebGL = Xilium.CefGlue.CefState.Default;
            browserSettings.WebSecurity = Xilium.CefGlue.CefState.Default;
            browserSettings.WindowlessFrameRate = 0;
            this.webControl.BrowserSettings = browserSettings;
            this.webControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webControl.Location = new System.Drawing.Point(0, 0);
            this.webControl.Log = null;
            this.webControl.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.webControl.Name = "webControl";
            this.webControl.Source = null;
            this.webControl.Size = new System.Drawing.Size(855, 631);
            this.webControl.TabIndex = 0;
            //
            // ChildWindow
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(855, 631);
            this.Controls.Add(this.webControl);
            this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.Name = "ChildWindow";
            this.Text = "ChildWindow";
            this.ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// Opens the window modelessly through Form.Show.
        /// </summary>
        void IChildWindow.Show()
        {
            // This is an explicit implementation, so callers reach it only through an IChildWindow
            // reference.
            Show();
        }
    }
}
