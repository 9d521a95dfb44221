using System;
using System.IO;
using System.Windows.Forms;
using OutlookPriderixADX.Forms;
using WindowsPriderix.Services;
using WindowsPriderix.Services.Contracts;

namespace OutlookChildWindow
{
    /// <summary>
    /// Does what the Outlook add-in does with its child window: opens it on a page, here a local
    /// HTML file given on the command line. With --close it prints the caption and closes.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: OutlookChildWindow.exe <page.html> [--close]");
                return 2;
            }
            PriderixController.ApplicationId = "Outlook";
            var window = new ChildWindow { Log = new LoggingService(typeof(Program)) };
            window.Source = new Uri(Path.GetFullPath(args[0]));
            window.Shown += (sender, e) =>
            {
                Console.WriteLine("Caption: " + window.Text);
                if (Array.IndexOf(args, "--close") > 0)
                {
                    window.BeginInvoke((Action)window.Close);
                }
            };
            ((IChildWindow)window).Show();
            Application.Run(window);
            return 0;
        }
    }
}
