/*
 * Drives the window: a web view showing the served pages, a status panel that covers it during
 * checks, setup, start, stop and backup, plus a toolbar and a tray menu. Long work runs on the
 * thread pool through FlowCore, Stop or Backup, and every screen change is sent back through UI;
 * the busy flag lets only one of these run at a time and, with the last runtime state, decides
 * whether the action buttons are enabled. FlowCore checks the runtime, installs or starts the
 * services, polls the wizard address until it answers, then hides the panel and navigates to the
 * wizard or the main app. With a screenshot path, the first completed navigation is captured,
 * checked and saved with a hash sidecar, and the window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LibredooDesktop
{
    /// <summary>
    /// The main window: one WebView2 for Odoo, a calm full-window status screen,
    /// a notification-area icon, and a toolbar marked Start / Back up now / Stop.
    /// After a successful backup the window runs the start flow again, so it
    /// returns to a working Odoo.
    /// </summary>
    public class MainForm : Form
    {
        private readonly string root;
        private readonly string screenshotPath;
        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        private readonly Panel status = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28) };
        private readonly Label title = new Label { Dock = DockStyle.Top, Height = 44, Font = new Font("Segoe UI", 18, FontStyle.Bold) };
        private readonly Label detail = new Label { Dock = DockStyle.Top, Height = 54, Font = new Font("Segoe UI", 10.5f) };
        private readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Top, Height = 14, Style = ProgressBarStyle.Marquee };
        private readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(0, 8, 0, 0) };
        private readonly TextBox log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9), BackColor = Color.White };
        private readonly ToolStripButton btnBackup = new ToolStripButton("Back up now");
        private readonly ToolStripButton btnStop = new ToolStripButton("Stop Libredoo");
        private readonly ToolStripButton btnStart = new ToolStripButton("Start");
        private readonly ToolStripButton btnBrowser = new ToolStripButton("Open in browser");
        private readonly NotifyIcon tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "Libredoo" };
        private ToolStripItem trayBackup;
        private ToolStripItem trayStop;
        /// <summary>
        /// Changed only through Busy; Flow, Stop and Backup return at once while it is true.
        /// </summary>
        private bool busy;
        private string currentUrl;
        /// <summary>
        /// Set on the UI thread once the wait succeeds; together with odooUrl these are the only
        /// origins the capture accepts.
        /// </summary>
        private string wizardUrl;
        private string odooUrl;
        /// <summary>
        /// Incremented on every NavigationStarting; the capture compares it before and after its
        /// waits to notice that the page moved on.
        /// </summary>
        private int navigation;
        /// <summary>
        /// Stays 1 unless a checked screenshot was written, so a capture run that fails or never
        /// navigates ends with a non-zero exit code.
        /// </summary>
        public int CaptureExitCode { get; private set; } = 1;
        /// <summary>
        /// Read by Busy to enable the actions; FlowCore overwrites it on each check, so after a
        /// failed check the actions stay off until a check succeeds.
        /// </summary>
        private DockerState docker = DockerState.Ready;
        /// <summary>
        /// One shared client for all polling; each request gives up after 8 seconds.
        /// </summary>
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        public MainForm(string root, string screenshotPath)
        {
            this.root = root;
            this.screenshotPath = screenshotPath;
            Text = "Libredoo";
            Width = 1200;
            Height = 800;
            StartPosition = FormStartPosition.CenterScreen;

            var strip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            strip.Items.AddRange(new ToolStripItem[] { btnStart, btnBackup, btnStop, new ToolStripSeparator(), btnBrowser });

            // Docking lays out controls from the last added to the first, so the toolbar takes the
            // top edge before the panel and web view fill the rest; inside the panel the title
            // lands on top, then detail, bar and buttons, and the log fills what remains.
            status.Controls.Add(log);
            status.Controls.Add(buttons);
            status.Controls.Add(bar);
            status.Controls.Add(detail);
            status.Controls.Add(title);
            Controls.Add(web);
            Controls.Add(status);
            Controls.Add(strip);

            btnStart.Click += (s, e) => Flow();
            btnBackup.Click += (s, e) => Backup();
            btnStop.Click += (s, e) => Stop();
            // Opens whatever page is shown right now; before the first page loads, nothing
            // happens.
            btnBrowser.Click += (s, e) => { if (currentUrl != null) { Launcher.OpenExternal(currentUrl); } };

            var menu = new ContextMenuStrip();
            menu.Items.Add("Show Libredoo", null, (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
            trayBackup = menu.Items.Add("Back up now", null, (s, e) => Backup());
            trayStop = menu.Items.Add("Stop Libredoo", null, (s, e) => Stop());
            // Closing the window only ends this app; no stop command runs, so the services keep
            // running.
            menu.Items.Add("Quit (leaves Libredoo running)", null, (s, e) => Close());
            tray.ContextMenuStrip = menu;
            tray.Visible = true;
            tray.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
            // Disposing the tray icon on close keeps it from lingering in the notification area.
            FormClosed += (s, e) => tray.Dispose();

            // Flow starts only after the web view is ready, because FlowCore ends by navigating
            // it; if the web view cannot start, the failure screen is shown and no flow begins.
            Shown += async (s, e) =>
            {
                try
                {
                    await InitWeb();
                }
                catch (Exception ex)
                {
                    Fail("Web view could not start", ex.Message + " Install the Microsoft Edge WebView2 Runtime and try again.");
                    return;
                }
                Flow();
            };
        }

        // ---------------------------------------------------------------
        //  WebView2 wiring
        // ---------------------------------------------------------------

        private async Task InitWeb()
        {
            // A fixed user-data folder under local application data keeps this app's browsing data
            // apart from other browsers and persists it between runs.
            string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Libredoo", "webview2");
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await web.EnsureCoreWebView2Async(env);

            web.CoreWebView2.NavigationStarting += (s, e) => { navigation++; };
            // Links asking for a new window never open one; non-web schemes are dropped by
            // OpenExternal.
            web.CoreWebView2.NewWindowRequested += (s, e) =>
            {
                e.Handled = true; // never pop a window out; send web links to the browser instead
                Launcher.OpenExternal(e.Uri);
            };
            web.CoreWebView2.SourceChanged += (s, e) =>
            {
                // The title follows the page, switching between Setup and Odoo as the view moves
                // between the wizard and the app.
                currentUrl = web.CoreWebView2.Source;
                Text = Launcher.TitleFor(currentUrl, wizardUrl);
            };
        }

        /// <summary>
        /// From a background thread the action is queued with BeginInvoke and runs later; on the UI
        /// thread it runs at once. Queued actions keep their order, which is what lets a Button
        /// call after Screen land after the buttons are cleared.
        /// </summary>
        private void UI(Action a)
        {
            if (InvokeRequired)
            {
                BeginInvoke(a);
            }
            else
            {
                a();
            }
        }

        /// <summary>
        /// Usable directly as a line handler for Run, since the append is marshalled to the UI
        /// thread.
        /// </summary>
        private void Say(string line)
        {
            UI(() => { log.AppendText(line + Environment.NewLine); });
        }

        // ---------------------------------------------------------------
        //  Screens
        // ---------------------------------------------------------------

        private void Screen(string head, string body, int percent = -1, bool showLog = true)
        {
            UI(() =>
            {
                status.Visible = true;
                status.BringToFront();
                title.Text = head;
                detail.Text = body;
                log.Visible = showLog;
                // Each screen clears the buttons, so Button calls must come after it.
                buttons.Controls.Clear();
                // A negative percent shows an endless marquee; zero or more shows a filled bar
                // capped at 100.
                if (percent < 0)
                {
                    bar.Style = ProgressBarStyle.Marquee;
                    bar.Visible = true;
                }
                else
                {
                    bar.Style = ProgressBarStyle.Continuous;
                    bar.Value = Math.Min(100, percent);
                    bar.Visible = true;
                }
            });
        }

        private void Button(string text, Action click)
        {
            UI(() =>
            {
                var b = new Button { Text = text, AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
                b.Click += (s, e) => click();
                buttons.Controls.Add(b);
            });
        }

        /// <summary>
        /// Flow, Stop and Backup call this on the UI thread, so the flag is set before the next
        /// click can be handled.
        /// </summary>
        private void Busy(bool on)
        {
            UI(() =>
            {
                busy = on;
                bool allowed = Launcher.ActionsEnabled(docker, on);
                // When the runtime is not ready Start is disabled too; the status screen's Try
                // again button is then the way to rerun the check.
                btnStart.Enabled = btnBackup.Enabled = btnStop.Enabled = allowed;
                trayBackup.Enabled = trayStop.Enabled = allowed;
            });
        }

        /// <summary>
        /// Shows the log with the message, hides the bar and offers Try again, which reruns the
        /// whole flow.
        /// </summary>
        private void Fail(string head, string body)
        {
            Screen(head, body);
            UI(() => { bar.Visible = false; });
            Button("Try again", () => Flow());
        }

        // ---------------------------------------------------------------
        //  Flows
        // ---------------------------------------------------------------

        /// <summary>Checks Docker, installs or starts Libredoo, then shows the right page.</summary>
        private async Task Flow()
        {
            // Repeated clicks while a flow, stop or backup is running are ignored.
            if (busy)
            {
                return;
            }
            Busy(true);
            try
            {
                // FlowCore ends by navigating the web view, so one that could not start is started
                // first; Try again after that failure comes here.
                if (web.CoreWebView2 == null)
                {
                    await InitWeb();
                }
                // FlowCore blocks on child processes and HTTP polling, so it runs on the thread
                // pool to keep the window responsive.
                await Task.Run(() => FlowCore());
            }
            catch (Exception ex)
            {
                // Only unexpected exceptions reach here; expected failures inside FlowCore show
                // their own screen and return normally.
                Fail("Something went wrong", ex.Message);
            }
            finally
            {
                // Runs after success or failure and re-enables the actions according to the
                // runtime state FlowCore recorded.
                Busy(false);
            }
        }

        /// <summary>Runs off the UI thread; every change on screen goes through UI().</summary>
        private void FlowCore()
        {
            UI(() => { log.Clear(); });
            Screen("Checking Docker...", "Libredoo runs inside Docker.", -1, false);
            // Stored in the field before any early return, so Busy(false) afterwards keeps the
            // actions off when the runtime is missing or stopped.
            DockerState d = docker = Launcher.CheckDocker(root);
            if (d != DockerState.Ready)
            {
                DockerScreen(d);
                return;
            }

            Dictionary<string, string> env = Launcher.ReadEnv(Path.Combine(root, ".env"));
            // Passed as a lookup so process variables override .env values in Setting.
            Func<string, string> proc = Environment.GetEnvironmentVariable;

            if (Launcher.NeedsInstall(root))
            {
                Screen("Setting up Libredoo", "First launch: creating your private passwords and downloading Odoo. This can take several minutes.", 0);
                int pct = 0;
                bool failed = false;
                // Runs on output threads: each line is logged, advances pct, and marks failure if
                // it starts with [FAIL]; p copies pct so the queued bar update shows the value for
                // this line, not a later one.
                int code = Launcher.PowerShell(Path.Combine(root, "install.ps1"), root, (line) =>
                {
                    Say(line);
                    pct = Launcher.Progress(line, pct);
                    failed |= Launcher.InstallFailed(line);
                    int p = pct;
                    UI(() => { bar.Style = ProgressBarStyle.Continuous; bar.Value = p; });
                });
                // A non-zero exit or any [FAIL] line counts as failure, so a script that reports a
                // refused step but exits 0 still stops here.
                if (code != 0 || failed)
                {
                    Fail("Setup did not finish", "The installer stopped (exit " + code + "). The log below says why. Fix it, then try again.");
                    return;
                }
                // Read again because the installer writes .env, and the addresses below depend on
                // its values.
                env = Launcher.ReadEnv(Path.Combine(root, ".env"));
            }
            else
            {
                Screen("Starting Libredoo", "Starting your database and Odoo...");
                int code = Launcher.Docker("compose up -d", root, Say);
                if (code != 0)
                {
                    Fail("Could not start Libredoo", "docker compose up failed (exit " + code + "). See the log below.");
                    return;
                }
            }

            string odoo = Launcher.OdooUrl(env, proc).TrimEnd('/') + "/web";
            string wizard = Launcher.WizardUrl(env, proc);

            Screen("Almost there", "Waiting for Odoo to finish starting. The first start can take a minute or two.");
            // Polls for up to 300 seconds; the wizard answers on first and later runs alike, and
            // its page text decides where to go.
            string html = WaitFor(wizard + "/", 300);
            if (html == null)
            {
                Fail("Odoo did not come up", "Waited 5 minutes for Odoo and the setup wizard. Run 'docker compose logs' in the Libredoo folder, or press Try again.");
                return;
            }
            Target t = Launcher.Decide(Launcher.HasDatabase(html));
            string url = t == Target.Odoo ? odoo : wizard;
            UI(() =>
            {
                wizardUrl = wizard;
                odooUrl = odoo;
                status.Visible = false;
                // Subscribed just before navigating so the capture handler sees this navigation
                // complete.
                web.CoreWebView2.NavigationCompleted += OnNavDone;
                web.CoreWebView2.Navigate(url);
            });
        }

        /// <summary>
        /// Without a screenshot path the handler stays attached and does nothing. With one, it
        /// detaches at once so only the first completed navigation is used, and the finally block
        /// closes the window whatever the outcome.
        /// </summary>
        private async void OnNavDone(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (screenshotPath == null)
            {
                return;
            }
            web.CoreWebView2.NavigationCompleted -= OnNavDone;
            try
            {
                if (!e.IsSuccess) { throw new InvalidOperationException("Navigation failed"); }
                int generation = navigation;
                string source = web.CoreWebView2.Source;
                // The page must still sit on the wizard's or main app's origin, so a redirect
                // elsewhere is not captured.
                if (!Launcher.IsCaptureUrl(source, wizardUrl, odooUrl)) { throw new InvalidOperationException("Unowned origin"); }
                await Task.Delay(3500); // let the OWL UI draw
                // Checked after every wait: any new navigation or address change aborts the
                // capture.
                if (generation != navigation || source != web.CoreWebView2.Source) { throw new InvalidOperationException("Navigation changed"); }
                // The script hides typed text in inputs and the #creds element, then reports
                // whether the document finished loading; ExecuteScriptAsync returns the result as
                // JSON, so a ready page yields the string "true".
                var ready = await web.CoreWebView2.ExecuteScriptAsync(@"(() => {
                    const style = document.createElement('style');
                    style.textContent = 'input,textarea{color:transparent!important;text-shadow:none!important}#creds{visibility:hidden!important}';
                    document.head.appendChild(style); return document.readyState === 'complete';
                })()");
                if (ready != "true") { throw new InvalidOperationException("Document not ready"); }
                await Task.Delay(100);
                using (var image = new MemoryStream())
                {
                    await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                    if (generation != navigation || source != web.CoreWebView2.Source) { throw new InvalidOperationException("Navigation changed"); }
                    image.Position = 0;
                    using (var shot = new Bitmap(image))
                    {
                        bool varied = false;
                        // Samples a grid of about 16 by 16 pixels against the top-left one: for
                        // 1200 by 800 the steps are 75 and 50, giving 256 samples. If every sample
                        // matches, the image counts as blank; Math.Max keeps the step at least 1
                        // for images under 16 pixels.
                        for (int y = 0; y < shot.Height; y += Math.Max(1, shot.Height / 16))
                        {
                            for (int x = 0; x < shot.Width; x += Math.Max(1, shot.Width / 16))
                            {
                                if (shot.GetPixel(x, y) != shot.GetPixel(0, 0)) { varied = true; }
                            }
                        }
                        if (!varied) { throw new InvalidOperationException("Blank capture"); }
                    }
                    // ToArray returns the whole stream regardless of Position, so the bytes saved
                    // are the full PNG that was just checked.
                    byte[] bytes = image.ToArray();
                    // GetFullPath resolves a relative screenshot path against the working
                    // directory before its folder is created.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(screenshotPath)));
                    File.WriteAllBytes(screenshotPath, bytes);
                    // The sidecar records the capture method, the page address up to its path with
                    // query and fragment dropped, the lowercase hex SHA-256 of the exact bytes
                    // written, and that credentials were masked.
                    using (var sha = SHA256.Create()) { File.WriteAllText(screenshotPath + ".txt", "capture=WebView2.CapturePreviewAsync\nurl=" + new Uri(source).GetLeftPart(UriPartial.Path) + "\nsha256=" + BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() + "\ncredentials=masked\n"); }
                    CaptureExitCode = 0;
                }
            }
            catch (Exception ex)
            {
                // On failure only the exception type name is written, next to the intended
                // screenshot path, and CaptureExitCode stays 1.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(screenshotPath)));
                File.WriteAllText(screenshotPath + ".error.txt", ex.GetType().Name + ": capture failed; no visual acceptance\n");
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Both cases hide the bar and end with Try again, which reruns the whole check.
        /// </summary>
        private void DockerScreen(DockerState d)
        {
            if (d == DockerState.NotInstalled)
            {
                Screen("Libredoo needs Docker Desktop", "Docker Desktop is an app that runs Libredoo safely on your computer. Install it, restart this app, and you are done. It is a one-time step.", 0, false);
                UI(() => { bar.Visible = false; });
                Button("Download Docker Desktop", () => Launcher.OpenExternal(Launcher.DockerDownload));
            }
            else
            {
                Screen("Docker is not running", "Docker Desktop is installed but not started. Start it, wait until it says it is running, then try again.", 0, false);
                UI(() => { bar.Visible = false; });
                string exe = Launcher.FindDockerDesktop();
                if (exe != null)
                {
                    // The launch button appears only when the executable was found under a Program
                    // Files folder; a failed launch is ignored.
                    Button("Start Docker Desktop", () => { try { System.Diagnostics.Process.Start(exe); } catch { } });
                }
            }
            Button("Try again", () => Flow());
        }

        /// <summary>
        /// compose stop halts the containers without removing them, which is why the data is kept
        /// and Start can resume them.
        /// </summary>
        private async Task Stop()
        {
            if (busy) { return; }
            Busy(true);
            try
            {
                await Task.Run(() =>
                {
                    UI(() => { log.Clear(); });
                    Screen("Stopping Libredoo...", "Your data is kept. Press Start to run it again.");
                    int code = Launcher.Docker("compose stop", root, Say);
                    Screen(code == 0 ? "Libredoo is stopped" : "Stop failed", code == 0 ? "Your data is safe. Press Start (top left) to run it again." : "docker compose stop returned " + code + ".", 0);
                    UI(() => { bar.Visible = false; });
                });
            }
            finally
            {
                Busy(false);
            }
        }

        /// <summary>
        /// On success, after a 1.5 second pause, the full start flow runs again and replaces the
        /// backup screen with the app page; on failure the screen stays with the log.
        /// </summary>
        private async Task Backup()
        {
            if (busy) { return; }
            Busy(true);
            bool ok = false;
            try
            {
                await Task.Run(() =>
                {
                    UI(() => { log.Clear(); });
                    Screen("Backing up", "Libredoo pauses for a moment so the backup is consistent, then comes back by itself.");
                    int code = Launcher.PowerShell(Path.Combine(root, "backup.ps1"), root, Say);
                    // Assigned on the worker thread and read after the await.
                    ok = (code == 0);
                    Screen(ok ? "Backup finished" : "Backup failed", ok ? "Saved in the backups folder next to Libredoo. Reopening Libredoo..." : "backup.ps1 returned " + code + ". See the log below.", ok ? 100 : 0);
                    if (!ok)
                    {
                        UI(() => { bar.Visible = false; });
                        return;
                    }
                    Button("Open backups folder", () => System.Diagnostics.Process.Start(Path.Combine(root, "backups")));
                });
            }
            finally
            {
                Busy(false);
            }
            if (ok)
            {
                await Task.Delay(1500);
                await Flow();
            }
        }

        /// <summary>
        /// Blocks the calling thread, so it is used only from FlowCore off the UI thread. Each try
        /// can take up to the client's 8 second timeout plus a 2 second sleep; any 2xx status
        /// returns the body, while errors and other codes retry until the deadline, then null.
        /// </summary>
        private static string WaitFor(string url, int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                try
                {
                    HttpResponseMessage r = http.GetAsync(url).Result;
                    if (r.IsSuccessStatusCode)
                    {
                        return r.Content.ReadAsStringAsync().Result;
                    }
                }
                catch
                {
                    // Not reachable yet; try again shortly.
                }
                Thread.Sleep(2000);
            }
            return null;
        }
    }
}
