/*
 * Checks the desktop ConfigurationService against the Settings.Default it wraps. It covers hot key
 * defaults and validation, window size fallback and position clamping, change events raised only
 * on a real change, and proxy, scaling and topmost values. It also covers the Run registry value
 * and which addresses may become the startup address. Several tests call Reload after setting
 * values, so assertions read what was saved to user.config. The last two tests send crash mail
 * through MailDomain's local SMTP listener and look up the parent of a process that has already
 * ended.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using WindowsPriderix.Helpers;
using WindowsPriderix.Properties;
using WindowsPriderix.Services;
using WindowsPriderix.Services.Contracts;
using Xunit;
using Keys = System.Windows.Forms.Keys;

namespace Priderix.Tests
{
    /// <summary>
    /// The desktop program's settings, hot keys and crash mail (WindowsPriderix), as the program uses them.
    /// </summary>
    public class DesktopTests
    {
        /// <summary>
        /// A fresh service per test; the settings behind it are process-wide, so tests that depend
        /// on a starting value set it first.
        /// </summary>
        private readonly ConfigurationService configuration = new ConfigurationService(TestSupport.Log);

        /// <summary>
        /// Drops what the process holds, so a value is read from user.config.
        /// </summary>
        private static void ReadSavedSettings()
        {
            // Reload drops unsaved in-memory changes, so the read-back assertions only pass if the
            // setters saved.
            Settings.Default.Reload();
        }

        [Fact]
        public void UnsetHotKeysReadAsTheDefaults()
        {
            // A modifier of 0 counts as unset, so the getters fall back to Control+Alt+T and
            // Control+Alt+A.
            Settings.Default.ShowHidePriderixHotKeyModifier = 0;
            Settings.Default.QuickAddTaskHotKeyModifier = 0;

            Assert.Equal("Control+Alt+T", configuration.GetShowHidePriderixHotKey().ToString());
            Assert.Equal("Control+Alt+A", configuration.GetQuickAddTaskHotKey().ToString());
        }

        [Fact]
        public void ValidHotKeyIsSavedAndAnnouncedAndAnInvalidOneDropped()
        {
            var changes = 0;
            configuration.QuickAddTaskHotKeyChanged += (sender, e) => changes++;

            // Control+Shift+K is saved and raises the event once; J without a modifier is
            // rejected, so the count stays 1 and the saved key stays Control+Shift+K.
            configuration.SetQuickAddTaskHotKey(new QuickAddTaskHotKey(KeyModifiers.Control | KeyModifiers.Shift, Keys.K));
            configuration.SetQuickAddTaskHotKey(new QuickAddTaskHotKey(KeyModifiers.None, Keys.J));
            ReadSavedSettings();

            Assert.Equal(1, changes);
            Assert.Equal("Control+Shift+K", configuration.GetQuickAddTaskHotKey().ToString());
        }

        [Fact]
        public void WindowSizeFallsBackAndPositionIsSavedClamped()
        {
            // A width and height of 0 fall back to 480 by 630.
            Settings.Default.WindowWidth = 0;
            Settings.Default.WindowHeight = 0;
            Assert.Equal(new Size(480, 630), configuration.GetWindowSize());

            // The left value of -8 is saved as 0, while 120 and the flag are kept as given.
            configuration.SetWindowPosition(Tuple.Create(-8.0, 120.0, true));
            ReadSavedSettings();

            Assert.Equal(Tuple.Create(0.0, 120.0, true), configuration.GetWindowPosition());
        }

        [Fact]
        public void CloseBehaviorIsSavedAndAnnouncedOnlyOnAChange()
        {
            // Sets a known starting value before subscribing, so this call is not counted.
            configuration.SetCloseBehavior(CloseBehavior.MinimizeToTray);
            var changes = 0;
            configuration.CloseBehaviorChanged += (sender, e) => changes++;

            // The first Exit is a change and raises the event; the repeated Exit raises nothing.
            configuration.SetCloseBehavior(CloseBehavior.Exit);
            configuration.SetCloseBehavior(CloseBehavior.Exit);
            ReadSavedSettings();

            Assert.Equal(1, changes);
            Assert.Equal(CloseBehavior.Exit, configuration.GetCloseBehavior());
        }

        [Fact]
        public void ProxyScalingAndAlwaysOnTopAreSavedAndReadBack()
        {
            // Each value is saved, survives Reload and reads back unchanged.
            configuration.SetProxyType(ProxyType.Manual);
            configuration.SetManualProxyAddress("proxy.local");
            configuration.SetManualProxyPort(3128);
            configuration.SetScalingFactor(0.25);
            configuration.SetIsAlwaysOnTop(true);
            ReadSavedSettings();

            Assert.Equal(ProxyType.Manual, configuration.GetProxyType());
            Assert.Equal("proxy.local", configuration.GetManualProxyAddress());
            Assert.Equal(3128, configuration.GetManualProxyPort());
            Assert.Equal(0.25, configuration.GetScalingFactor());
            Assert.True(configuration.GetIsAlwaysOnTop());
        }

        [Fact]
        public void RunAtStartUpWritesAndRemovesTheRunValue()
        {
            const string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            // Creates the Run key if the account lacks it, so OpenSubKey below finds it.
            Registry.CurrentUser.CreateSubKey(runKey).Dispose();

            configuration.SetRunAtWindowsStartup(true);
            Assert.True(configuration.GetRunAtWindowsStartup());
            using (var key = Registry.CurrentUser.OpenSubKey(runKey))
            {
                // The saved command line ends with the quoted program path followed by --startup.
                Assert.EndsWith("\" --startup", (string)key.GetValue("Priderix"));
            }

            // Turning the option off removes the Priderix value entirely rather than emptying it.
            configuration.SetRunAtWindowsStartup(false);
            Assert.False(configuration.GetRunAtWindowsStartup());
            using (var key = Registry.CurrentUser.OpenSubKey(runKey))
            {
                Assert.Null(key.GetValue("Priderix"));
            }
        }

        [Fact]
        public void OnlyAnAppAddressIsSavedAsTheStartUpAddress()
        {
            // Starting from no saved address, the current startup address, a foreign host and an
            // address carrying outlook_id are all refused, so the setting stays null.
            Settings.Default.StartupPriderixUri = null;
            configuration.SetStartupPriderixUri(configuration.GetStartupPriderixUri());
            configuration.SetStartupPriderixUri(new Uri("https://example.org/app"));
            configuration.SetStartupPriderixUri(new Uri("https://win.tasks.example/app?outlook_id=AAMk-3"));
            Assert.Null(Settings.Default.StartupPriderixUri);

            var appAddress = new Uri("https://win.tasks.example/app?mini=1#projects");
            // An app address on the service's host is saved whole, query and fragment included.
            configuration.SetStartupPriderixUri(appAddress);
            ReadSavedSettings();

            Assert.Equal(appAddress, Settings.Default.StartupPriderixUri);
        }

        [Fact]
        public void CrashMailGoesThroughTheConfiguredServerAndAFailureIsLogged()
        {
            // No listener is running yet, so the first send fails and the failure is logged with
            // the recipient.
            Assert.False(MailDomain.Send("crash-reports@mail.example", "Report 1", "broken"));
            Assert.Contains("Failed to send mail to crash-reports@mail.example", TestSupport.Log.GetLogDump());

            // The listener starts before the second send; the captured dialogue must show the
            // sender from the tests' config, the recipient and the subject.
            var received = MailDomain.ReceiveOne();
            Assert.True(MailDomain.Send("crash-reports@mail.example", "Report 2", "broken"));
            Assert.True(received.Wait(5000));
            Assert.Contains("MAIL FROM:<priderix-tests@mail.example>", received.Result);
            Assert.Contains("RCPT TO:<crash-reports@mail.example>", received.Result);
            Assert.Contains("Subject: Report 2", received.Result);
        }

        [Fact]
        public void ParentOfAProcessThatHasEndedIsNone()
        {
            // Starts true, which exits at once; once it has ended, no parent is found for its id.
            var ended = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("true") { UseShellExecute = false });
            ended.WaitForExit();

            Assert.Null(ApplicationRunningHelper.ParentProcessUtilities.GetParentProcess(ended.Id));
        }
    }
}
