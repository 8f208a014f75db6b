/*
 * A MainForm as Program.Main makes it, on its own UI thread under Xvfb, driven through its toolbar,
 * its status screen's buttons and its tray menu, on a test's own copy of the stand-in folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace LibredooDesktop.Tests
{
    public class WindowTests
    {
        [Fact]
        public void StoppedEngineOffersDockerDesktopThenGoesOn()
        {
            string stopped = Path.Combine(Stack.Stubs, "engine-stopped");
            File.WriteAllText(stopped, "");
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(Stack.Stubs, "programfiles"));
            try
            {
                using (var stack = new Stack())
                using (var window = new Window(stack.Root))
                {
                    window.Until("Docker is not running");
                    Stack.Until(() => window.Buttons.SequenceEqual(new[] { "Start Docker Desktop", "Try again" }), 10, "both buttons show");
                    Stack.Until(() => !window.On(() => window.Toolbar("Start").Enabled || window.Toolbar("Back up now").Enabled || window.Toolbar("Stop Libredoo").Enabled), 10, "the actions are off");
                    window.Click("Start Docker Desktop");
                    Stack.Until(() => !File.Exists(stopped), 10, "Docker Desktop starts the engine");
                    window.Click("Try again");
                    window.Page("Libredoo - Setup");
                    Assert.True(window.On(() => window.Toolbar("Start").Enabled));
                }
            }
            finally
            {
                File.Delete(stopped);
            }
        }

        [Fact]
        public void FailLineFromInstallerStopsSetup()
        {
            using (var stack = new Stack())
            {
                File.WriteAllText(Path.Combine(stack.Root, "install.ps1"), "'[OK] Docker is running.'\n'[FAIL] Could not write .env.'\n");
                using (var window = new Window(stack.Root))
                {
                    window.Until("Setup did not finish");
                    Assert.Equal(new[] { "Try again" }, window.Buttons);
                }
            }
        }

        [Fact]
        public void StopFromToolbarThenStartShowsTheWebApp()
        {
            using (var stack = new Stack())
            using (var window = new Window(stack.Root))
            {
                window.Page("Libredoo - Setup");
                // The installer's lines moved the bar all the way.
                Assert.Equal(100, window.On(() => window.Form.Controls.OfType<Panel>().Single().Controls.OfType<ProgressBar>().Single().Value));
                stack.PostDatabase();
                window.On(() => { window.Toolbar("Stop Libredoo").PerformClick(); return 0; });
                window.Until("Libredoo is stopped", 30);
                Assert.Null(Stack.Get(stack.WizardUrl));
                window.On(() => { window.Toolbar("Start").PerformClick(); return 0; });
                window.Page("Libredoo - Odoo");
                Assert.Equal(stack.OdooWeb, window.On(() => window.Form.Controls.OfType<WebView2>().Single().CoreWebView2.Source));
            }
        }

        [Fact]
        public void BackupFromTrayWritesAnArchiveAndComesBack()
        {
            using (var stack = new Stack())
            using (var window = new Window(stack.Root))
            {
                window.Page("Libredoo - Setup");
                window.Tray("Back up now");
                window.Until("Backup finished", 60);
                Assert.Contains("Open backups folder", window.Buttons);
                Assert.Single(Directory.GetFiles(Path.Combine(stack.Root, "backups")));
                window.Page("Libredoo - Setup");
            }
        }

        [Fact]
        public void TrayShowsTheWindowAndQuitLeavesTheServicesRunning()
        {
            using (var stack = new Stack())
            using (var window = new Window(stack.Root))
            {
                window.Page("Libredoo - Setup");
                window.On(() => { window.Form.Hide(); return 0; });
                window.Tray("Show Libredoo");
                Assert.True(window.On(() => window.Form.Visible));
                window.Tray("Quit (leaves Libredoo running)");
                Stack.Until(() => window.Form.IsDisposed, 10, "the window closes");
                Assert.NotNull(Stack.Get(stack.WizardUrl));
            }
        }
    }
}
