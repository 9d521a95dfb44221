/*
 * Shows the About window: the label shows the running assembly's version, the icon comes from
 * App.PriderixIcon (set in the App constructor), and a clicked link opens its target through the
 * shell.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;

namespace WindowsPriderix
{
	/// <summary>
	/// Interaction logic for About.xaml
	/// </summary>
	public partial class About : Window
	{
		public About()
		{
			this.InitializeComponent();

		    this.VersionLabel.Content = this.GetType().Assembly.GetName().Version.ToString();
            this.Icon = App.PriderixIcon;
        }

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			Process.Start(((Hyperlink)sender).NavigateUri.ToString());
        }
	}
}
