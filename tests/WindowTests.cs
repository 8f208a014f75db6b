/*
 * A MainForm as Program.Main makes it, under Xvfb, driven through its toolbar, its status screen's
 * buttons and its tray menu, on a test's own copy of the stand-in folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace LibredooDesktop.Tests
{
    /// <summary>
    /// Each test runs a window over its own Stack; because tests share the process environment and
    /// the stubs folder, each one that changes PATH, XDG_DATA_HOME or the Stopped file puts it back
    /// in finally.
    /// </summary>
    public class WindowTests
    {
        private static readonly string Stopped = Path.Combine(Stack.Stubs, "engine-stopped");

        [Fact]
        public void DockerMissingThenStoppedKeepsActionsOffUntilItRuns()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(Stack.Stubs, "programfiles"));
            try
            {
                using (var stack = new Stack())
                {
                    // Only cmd.exe is found: docker is not installed.
                    string cmdOnly = Path.Combine(stack.Root, "cmd-only");
                    Directory.CreateDirectory(cmdOnly);
                    File.Copy(Path.Combine(Stack.Stubs, "bin", "cmd.exe"), Path.Combine(cmdOnly, "cmd.exe"));
                    Environment.SetEnvironmentVariable("PATH", cmdOnly + ":/usr/bin:/bin");
                    using (var window = new Window(stack.Root))
                    {
                        // Until matches the start of the heading-then-text screen, so the heading
                        // alone is enough here.
                        window.Until("Libredoo needs Docker Desktop");
                        Stack.Until(() => window.Buttons.SequenceEqual(new[] { "Download Docker Desktop", "Try again" }), 10, "both buttons show");
                        // PATH is restored so docker is found again, but the Stopped file makes
                        // its engine count as not running.
                        Environment.SetEnvironmentVariable("PATH", path);
                        File.WriteAllText(Stopped, "");
                        window.Click("Try again");
                        window.Until("Docker is not running");
                        Stack.Until(() => window.Buttons.SequenceEqual(new[] { "Start Docker Desktop", "Try again" }), 10, "both buttons show");
                        // All three toolbar actions are read in one call on the UI thread and must
                        // all be off while the engine is stopped.
                        Assert.False(window.On(() => window.Toolbar("Start").Enabled || window.Toolbar("Back up now").Enabled || window.Toolbar("Stop Libredoo").Enabled));
                        window.Click("Start Docker Desktop");
                        // Clicking Start Docker Desktop must remove the Stopped file within 10 s
                        // before Try again can find the engine running.
                        Stack.Until(() => !File.Exists(Stopped), 10, "Docker Desktop starts the engine");
                        window.Click("Try again");
                        // With nothing installed in Root, the page expected next is titled
                        // Libredoo - Setup.
                        window.Page("Libredoo - Setup");
                        Assert.True(window.On(() => window.Toolbar("Start").Enabled && window.Toolbar("Back up now").Enabled && window.Toolbar("Stop Libredoo").Enabled));
                    }
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                File.Delete(Stopped);
            }
        }

        [Fact]
        public void InstallerFailLineOrExitCodeStopsSetup()
        {
            using (var stack = new Stack())
            {
                string install = Path.Combine(stack.Root, "install.ps1");
                // Two PowerShell string expressions, each written out as a line; the script has no
                // exit statement, so only the [FAIL] line can stop setup here.
                File.WriteAllText(install, "'[OK] Docker is running.'\n'[FAIL] Could not write .env.'\n");
                using (var window = new Window(stack.Root))
                {
                    window.Until("Setup did not finish");
                    Assert.Equal(new[] { "Try again" }, window.Buttons);
                    // Now there is no [FAIL] line but an exit code of 3; the screen must show the
                    // heading followed on the next line by the exit code message.
                    File.WriteAllText(install, "'Interrupted.'\nexit 3\n");
                    window.Click("Try again");
                    window.Until("Setup did not finish\nThe installer stopped (exit 3)");
                }
            }
        }

        [Fact]
        public void LaterLaunchWhoseComposeFailsCannotStart()
        {
            using (var stack = new Stack())
            {
                // Installed makes this a later launch; with docker-compose.yml deleted, compose
                // has no file to start from.
                stack.Installed();
                File.Delete(Path.Combine(stack.Root, "docker-compose.yml"));
                using (var window = new Window(stack.Root))
                {
                    window.Until("Could not start Libredoo");
                }
            }
        }

        [Fact]
        public void WebViewThatCouldNotStartStartsOnTryAgain()
        {
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            try
            {
                using (var stack = new Stack())
                {
                    // Mono's local application data follows XDG_DATA_HOME: under a file, the web
                    // view's data folder cannot be made.
                    string file = Path.Combine(stack.Root, "file");
                    File.WriteAllText(file, "");
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", file);
                    using (var window = new Window(stack.Root))
                    {
                        window.Until("Web view could not start");
                        // Restored before Try again, so the second attempt can make its data
                        // folder.
                        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                        window.Click("Try again");
                        window.Page("Libredoo - Setup");
                    }
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            }
        }

        [Fact]
        public void StopFromToolbarThenStartShowsTheWebApp()
        {
            try
            {
                using (var stack = new Stack())
                using (var window = new Window(stack.Root))
                {
                    window.Page("Libredoo - Setup");
                    // The installer's lines moved the bar all the way.
                    Assert.Equal(100, window.On(() => window.Status.Controls.OfType<ProgressBar>().Single().Value));
                    // Makes the acme database so that, after the stop and start below, the page
                    // shown is the web app, titled Libredoo - Odoo.
                    stack.PostDatabase();
                    // First the stop command cannot be started at all; CannotStart waits for the
                    // actions to come back and restores PATH.
                    window.CannotStart(() => window.Press("Stop Libredoo"));
                    // Then the stop runs with the engine stopped and must report failure within 30
                    // s.
                    File.WriteAllText(Stopped, "");
                    window.Press("Stop Libredoo");
                    window.Until("Stop failed", 30);
                    File.Delete(Stopped);
                    window.Press("Stop Libredoo");
                    window.Until("Libredoo is stopped", 30);
                    // Get returns null when nothing answers, so this checks the wizard's service
                    // is down after the stop.
                    Assert.Null(Stack.Get(stack.WizardUrl));
                    window.Press("Start");
                    window.Page("Libredoo - Odoo");
                    Assert.Equal(stack.OdooWeb, window.On(() => window.Form.Controls.OfType<WebView2>().Single().CoreWebView2.Source));
                }
            }
            finally
            {
                File.Delete(Stopped);
            }
        }

        [Fact]
        public void BackupFromTrayWritesAnArchiveAndComesBack()
        {
            try
            {
                using (var stack = new Stack())
                using (var window = new Window(stack.Root))
                {
                    window.Page("Libredoo - Setup");
                    // The same three attempts as the stop test: the command cannot start, then the
                    // engine is stopped, then it runs.
                    window.CannotStart(() => window.Tray("Back up now"));
                    File.WriteAllText(Stopped, "");
                    window.Tray("Back up now");
                    window.Until("Backup failed", 60);
                    // The log text box must hold the [FAIL] line from the failed backup.
                    Assert.Contains("[FAIL]", window.On(() => window.Status.Controls.OfType<TextBox>().Single().Text));
                    File.Delete(Stopped);
                    window.Tray("Back up now");
                    window.Until("Backup finished", 60);
                    Assert.Contains("Open backups folder", window.Buttons);
                    // Exactly one file, so the failed attempts must have left nothing in the
                    // backups folder.
                    Assert.Single(Directory.GetFiles(Path.Combine(stack.Root, "backups")));
                    // After the finished screen the window returns to the page without further
                    // clicks.
                    window.Page("Libredoo - Setup");
                }
            }
            finally
            {
                File.Delete(Stopped);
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
                // The window is gone but the wizard still answers; the services are stopped only
                // by the Stack's Dispose.
                Assert.NotNull(Stack.Get(stack.WizardUrl));
            }
        }
    }
}
