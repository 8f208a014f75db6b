/*
 * Hosts the Libredoo window: a WebView2 browser pane stacked under a status panel, plus a toolbar
 * and a tray menu that trigger Start, Backup and Stop. Each action sets the shared busy flag
 * through Busy and runs its slow work (Docker, PowerShell, HTTP polling) on a pool thread via
 * Task.Run. Every screen change goes back to the UI thread through UI. Start runs Flow, which
 * checks Docker, then either installs or runs compose up, polls the wizard URL until it answers,
 * and finally hides the status panel and navigates the web view to Odoo or to the wizard. InitWeb
 * must have set up the web view before Flow navigates it. When a screenshot path is given, the
 * first finished navigation saves a capture and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LibredooDesktop
{
    public class MainForm : Form
    {
        /// <summary>
        /// Folder holding docker-compose.yml and the scripts; it is the working directory for every
        /// docker and PowerShell call made here.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// Where a PNG of the window is saved after the first finished navigation; null means
        /// normal interactive use.
        /// </summary>
        private readonly string screenshotPath;

        /// <summary>
        /// Win32 call that draws a window into a device context; it is used only for the
        /// screenshot.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        private readonly Panel status = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28) };
        private readonly Label title = new Label { Dock = DockStyle.Top, Height = 44, Font = new Font("Segoe UI", 18f, FontStyle.Bold) };
        private readonly Label detail = new Label { Dock = DockStyle.Top, Height = 54, Font = new Font("Segoe UI", 10.5f) };
        private readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Top, Height = 14, Style = ProgressBarStyle.Marquee };
        private readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(0, 8, 0, 0) };
        private readonly TextBox log = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9f), BackColor = Color.White
        };

        private readonly ToolStripButton btnBackup = new ToolStripButton("Back up now");
        private readonly ToolStripButton btnStop = new ToolStripButton("Stop Libredoo");
        private readonly ToolStripButton btnStart = new ToolStripButton("Start");
        private readonly ToolStripButton btnBrowser = new ToolStripButton("Open in browser");
        private ToolStripItem trayBackup;
        private ToolStripItem trayStop;
        private readonly NotifyIcon tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "Libredoo" };

        /// <summary>
        /// Changed only inside Busy; Flow, Stop and Backup return at once while it is true, so two
        /// jobs never drive the stack together.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Result of the last Docker check. It starts as Ready so the buttons are not greyed out
        /// before the first check, and FlowCore overwrites it on each run.
        /// </summary>
        private DockerState docker = DockerState.Ready;
        /// <summary>
        /// Updated by SourceChanged on every navigation; Open in browser hands this address to the
        /// default browser.
        /// </summary>
        private string currentUrl;
        /// <summary>
        /// Stays null until FlowCore has found the wizard, so before that TitleFor labels every
        /// page Odoo.
        /// </summary>
        private string wizardUrl;

        public MainForm(string root, string screenshotPath)
        {
            this.root = root;
            this.screenshotPath = screenshotPath;
            Text = "Libredoo";
            Width = 1200;
            Height = 800;
            StartPosition = FormStartPosition.CenterScreen;

            var toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            toolbar.Items.AddRange(new ToolStripItem[] { btnStart, btnBackup, btnStop, new ToolStripSeparator(), btnBrowser });

            // Docked children are laid out in reverse order of adding, so title (added last) sits
            // on top, then detail, bar and buttons, and the log fills what is left.
            status.Controls.Add(log);
            status.Controls.Add(buttons);
            status.Controls.Add(bar);
            status.Controls.Add(detail);
            status.Controls.Add(title);
            // status (DockStyle.Fill) must be added before the toolbar (DockStyle.Top) so
            // the toolbar keeps the top edge.
            Controls.Add(web);
            Controls.Add(status);
            Controls.Add(toolbar);

            btnStart.Click += delegate { Flow(); };
            btnBackup.Click += delegate { Backup(); };
            btnStop.Click += delegate { Stop(); };
            btnBrowser.Click += delegate { if (currentUrl != null) Launcher.OpenExternal(currentUrl); };

            var menu = new ContextMenuStrip();
            menu.Items.Add("Show Libredoo", null, delegate { Show(); WindowState = FormWindowState.Normal; Activate(); });
            trayBackup = menu.Items.Add("Back up now", null, delegate { Backup(); });
            trayStop = menu.Items.Add("Stop Libredoo", null, delegate { Stop(); });
            // Closing the window only ends this app; nothing on this path stops the containers,
            // hence the wording.
            menu.Items.Add("Quit (leaves Libredoo running)", null, delegate { Close(); });
            tray.ContextMenuStrip = menu;
            tray.Visible = true;
            tray.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; Activate(); };
            // Removes the tray icon when the window closes so it does not linger in the
            // notification area.
            FormClosed += delegate { tray.Dispose(); };

            // Web setup waits until the window is shown. If it throws, the error screen with Try
            // again replaces the flow, and that Flow retries InitWeb because CoreWebView2 is still
            // null.
            Shown += async delegate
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

        /// <summary>
        /// Puts WebView2's cache in the user's profile. It cannot live anywhere the program
        /// folder is by default: Program Files is read-only.
        /// </summary>
        private async Task InitWeb()
        {
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Libredoo", "webview2");
            // A null browser folder selects the installed WebView2 Runtime; user data goes to the
            // per-user folder built above.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dataDir, null);
            await web.EnsureCoreWebView2Async(env);
            // New windows never open inside the app: http(s) URLs go to the default
            // browser and anything else is dropped.
            web.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // Marking the request handled stops WebView2 from opening its own popup;
                // OpenExternal then ignores anything that is not http or https.
                e.Handled = true;
                Launcher.OpenExternal(e.Uri);
            };
            // Keeps the address for Open in browser and retitles the window Setup or Odoo on each
            // change.
            web.CoreWebView2.SourceChanged += delegate
            {
                currentUrl = web.CoreWebView2.Source;
                Text = Launcher.TitleFor(currentUrl, wizardUrl);
            };
        }

        // ---- screen helpers --------------------------------------------------------------

        private void UI(Action a)
        {
            // From a worker thread the delegate is posted to the UI thread without waiting, so
            // calls made by FlowCore run in the order they were issued; on the UI thread it runs
            // inline.
            if (InvokeRequired) BeginInvoke(a);
            else a();
        }

        private void Say(string line)
        {
            UI(delegate { log.AppendText(line + Environment.NewLine); });
        }

        /// <summary>
        /// A negative percent shows a moving marquee; any other value shows a filled bar capped at
        /// 100. The button row is emptied each time, so Button calls must come after the Screen
        /// they belong to, and both queue through UI in that order.
        /// </summary>
        private void Screen(string head, string body, int percent = -1, bool showLog = true)
        {
            UI(delegate
            {
                status.Visible = true;
                status.BringToFront();
                title.Text = head;
                detail.Text = body;
                log.Visible = showLog;
                buttons.Controls.Clear();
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

        /// <summary>
        /// Adds one button to the row that the last Screen call cleared; the click runs the given
        /// action on the UI thread.
        /// </summary>
        private void Button(string text, Action click)
        {
            UI(delegate
            {
                var b = new Button { Text = text, AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
                b.Click += delegate { click(); };
                buttons.Controls.Add(b);
            });
        }

        /// <summary>
        /// Runs on the UI thread, so the flag and the enabled state of the toolbar and tray items
        /// change together: Busy(true) disables them all, and Busy(false) re-enables them only when
        /// docker is Ready.
        /// </summary>
        private void Busy(bool on)
        {
            UI(delegate
            {
                busy = on;
                bool allowed = Launcher.ActionsEnabled(docker, on);
                btnStart.Enabled = btnBackup.Enabled = trayBackup.Enabled = allowed;
                btnStop.Enabled = trayStop.Enabled = allowed;
            });
        }

        /// <summary>
        /// Screen with -1 would start the marquee, so the bar is hidden straight after; Try again
        /// reruns the whole flow.
        /// </summary>
        private void Fail(string head, string body)
        {
            Screen(head, body, -1, true);
            UI(delegate { bar.Visible = false; });
            Button("Try again", delegate { Flow(); });
        }

        // ---- the one flow that Start runs ------------------------------------------------

        private async Task Flow()
        {
            // Flow is started from the UI thread, so Busy(true) runs inline and a second click
            // already sees busy as true.
            if (busy) return;
            Busy(true);
            try
            {
                // FlowCore ends by navigating the web view: one that could not start is started first.
                if (web.CoreWebView2 == null) await InitWeb();
                // The blocking work runs on a pool thread so the window keeps painting; the
                // finally re-enables the buttons whether it returned or threw.
                await Task.Run(delegate { FlowCore(); });
            }
            catch (Exception ex) { Fail("Something went wrong", ex.Message); }
            finally { Busy(false); }
        }

        private void FlowCore()
        {
            UI(delegate { log.Clear(); });

            Screen("Checking Docker...", "Libredoo runs inside Docker.", -1, false);
            // Also stored in the field, so Busy(false) in Flow's finally enables actions only when
            // Docker is Ready.
            DockerState state = docker = Launcher.CheckDocker(root);
            if (state != DockerState.Ready)
            {
                DockerScreen(state);
                return;
            }

            Dictionary<string, string> env = Launcher.ReadEnv(Path.Combine(root, ".env"));
            // In every Setting lookup, process environment variables take precedence over .env
            // values.
            Func<string, string> proc = Environment.GetEnvironmentVariable;

            // True until both .env and config/odoo.conf exist; after that, a start only brings the
            // existing stack up again.
            if (Launcher.NeedsInstall(root))
            {
                Screen("Setting up Libredoo", "First launch: creating your private passwords and downloading Odoo. This can take several minutes.", 0);
                int pct = 0;
                bool failed = false;
                // Each output line is logged, advances the bar and is checked for a [FAIL] marker.
                // Progress never goes down: after Pulling images sets 25, each Pull complete line
                // adds 1, up to 60.
                int code = Launcher.PowerShell(Path.Combine(root, "install.ps1"), root, delegate(string line)
                {
                    Say(line);
                    pct = Launcher.Progress(line, pct);
                    failed |= Launcher.InstallFailed(line);
                    // Copied because the bar update runs later on the UI thread, by which time pct
                    // may have moved on.
                    int p = pct;
                    UI(delegate { bar.Style = ProgressBarStyle.Continuous; bar.Value = p; });
                });
                // A [FAIL] line counts as failure even when PowerShell exits with 0.
                if (code != 0 || failed)
                {
                    Fail("Setup did not finish", "The installer stopped (exit " + code + "). The log below says why. Fix it, then try again.");
                    return;
                }
                // Read again because the installer writes .env, which was missing or incomplete on
                // the first read.
                env = Launcher.ReadEnv(Path.Combine(root, ".env"));
            }
            else
            {
                Screen("Starting Libredoo", "Starting your database and Odoo...", -1);
                // With -d the command returns once the containers are started, so readiness is
                // found by the polling below.
                int code = Launcher.Docker("compose up -d", root, Say);
                if (code != 0)
                {
                    Fail("Could not start Libredoo", "docker compose up failed (exit " + code + "). See the log below.");
                    return;
                }
            }

            string odoo = Launcher.OdooUrl(env, proc);
            string wizard = Launcher.WizardUrl(env, proc);
            Screen("Almost there", "Waiting for Odoo to finish starting. The first start can take a minute or two.", -1);
            // Blocks this worker for up to 300 seconds. The wizard's root page is fetched because
            // its text tells whether a database exists.
            string body = WaitFor(wizard + "/", 300);
            if (body == null)
            {
                Fail("Odoo did not come up", "Waited 5 minutes for Odoo and the setup wizard. Run 'docker compose logs' in the Libredoo folder, or press Try again.");
                return;
            }

            // Odoo's own page opens only when the wizard reports it is already set up; otherwise
            // the user lands in the wizard.
            Target target = Launcher.Decide(Launcher.HasDatabase(body));
            string url = target == Target.Odoo ? odoo : wizard;
            UI(delegate
            {
                // Set before navigating so the SourceChanged handler can already tell wizard pages
                // from Odoo.
                wizardUrl = wizard;
                status.Visible = false;
                // Subscribed on every flow run; OnNavDone removes itself only in screenshot mode.
                web.CoreWebView2.NavigationCompleted += OnNavDone;
                web.CoreWebView2.Navigate(url);
            });
        }

        private void OnNavDone(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Outside screenshot mode, completed navigations are ignored.
            if (screenshotPath == null) return;
            // Unsubscribing first means only this completed navigation schedules a capture.
            web.CoreWebView2.NavigationCompleted -= OnNavDone;
            // Odoo draws the page and then fills in the menu bar. A screenshot taken the
            // instant navigation completes shows a half-finished page.
            var t = new System.Windows.Forms.Timer { Interval = 3500 };
            // The timer fires on the UI thread, so Width, Height and Handle are read there; the
            // window closes whether or not the save worked.
            t.Tick += delegate
            {
                t.Stop();
                try
                {
                    // Capture the whole window, not just the WebView2 host, so the
                    // Setup/Odoo title and the status text show too.
                    using (var shot = new Bitmap(Width, Height))
                    {
                        using (Graphics g = Graphics.FromImage(shot))
                        {
                            IntPtr dc = g.GetHdc();
                            const uint PW_RENDERFULLCONTENT = 0x00000002;
                            // The flag asks Windows to render the full window content, including
                            // what the web view draws.
                            PrintWindow(Handle, dc, PW_RENDERFULLCONTENT);
                            g.ReleaseHdc(dc);
                        }
                        // The target's folder is created first; a relative path is resolved
                        // against the current directory.
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(screenshotPath)));
                        shot.Save(screenshotPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                finally { Close(); }
            };
            t.Start();
        }

        /// <summary>
        /// Shown when the check did not return Ready. NotInstalled offers the download page; any
        /// other state offers to launch Docker Desktop if its exe is found. Both end with Try
        /// again.
        /// </summary>
        private void DockerScreen(DockerState state)
        {
            if (state == DockerState.NotInstalled)
            {
                Screen("Libredoo needs Docker Desktop",
                    "Docker is a free app that runs Libredoo safely on your computer. Install it, restart this app, and you are done. It is a one-time step.",
                    0, false);
                UI(delegate { bar.Visible = false; });
                Button("Download Docker Desktop", delegate { Launcher.OpenExternal(Launcher.DockerDownload); });
            }
            else
            {
                Screen("Docker is not running",
                    "Docker Desktop is installed but not started. Start it, wait until it says it is running, then try again.",
                    0, false);
                UI(delegate { bar.Visible = false; });
                string exe = Launcher.FindDockerDesktop();
                if (exe != null)
                    Button("Start Docker Desktop", delegate { try { Process.Start(exe); } catch { } });
            }
            Button("Try again", delegate { Flow(); });
        }

        // ---- Stop and Backup -------------------------------------------------------------

        private async Task Stop()
        {
            if (busy) return;
            Busy(true);
            try
            {
                await Task.Run(delegate
                {
                    UI(delegate { log.Clear(); });
                    // Stop only: the containers are kept, and so is the data.
                    Screen("Stopping Libredoo...", "Your data is kept. Press Start to run it again.");
                    // Stop keeps containers and volumes, so the next Start's compose up reuses
                    // them.
                    int code = Launcher.Docker("compose stop", root, Say);
                    Screen(code == 0 ? "Libredoo is stopped" : "Stop failed",
                        code == 0 ? "Your data is safe. Press Start (top left) to run it again." : "docker compose stop returned " + code + ".",
                        0);
                    UI(delegate { bar.Visible = false; });
                });
            }
            finally { Busy(false); }
        }

        /// <summary>
        /// After a successful backup the flow is run again. Busy(false) in the finally comes first;
        /// otherwise Flow's busy check would return straight away.
        /// </summary>
        private async Task Backup()
        {
            if (busy) return;
            Busy(true);
            bool ok = false;
            try
            {
                await Task.Run(delegate
                {
                    UI(delegate { log.Clear(); });
                    Screen("Backing up", "Libredoo pauses for a moment so the backup is consistent, then comes back by itself.");
                    // Exit code 0 is the only success signal; the script's own output goes to the
                    // log.
                    int code = Launcher.PowerShell(Path.Combine(root, "backup.ps1"), root, Say);
                    ok = code == 0;
                    Screen(ok ? "Backup finished" : "Backup failed",
                        ok ? "Saved in the backups folder next to Libredoo. Reopening Libredoo..." : "backup.ps1 returned " + code + ". See the log below.",
                        ok ? 100 : 0);
                    if (!ok) { UI(delegate { bar.Visible = false; }); return; }
                    Button("Open backups folder", delegate
                    {
                        // Asks the shell to open the backups folder under root.
                        Process.Start(Path.Combine(root, "backups"));
                    });
                });
            }
            finally { Busy(false); }
            if (ok) { await Task.Delay(1500); await Flow(); }
        }

        // ---- polling ---------------------------------------------------------------------

        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        /// <summary>
        /// Polls the URL until it answers with success or the time is up. The body is
        /// returned, not just "200 OK", so the caller decides what it means.
        /// </summary>
        private static string WaitFor(string url, int seconds)
        {
            // Each pass waits up to 8 seconds for the HTTP client plus a 2-second pause. A
            // 300-second budget therefore allows roughly 30 to 150 tries; errors and non-success
            // statuses just lead to the next try.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                try
                {
                    // Blocks with Result; WaitFor is called from FlowCore on a pool thread, not on
                    // the UI thread.
                    HttpResponseMessage r = http.GetAsync(url).Result;
                    if (r.IsSuccessStatusCode)
                        return r.Content.ReadAsStringAsync().Result;
                }
                catch { /* not up yet */ }
                Thread.Sleep(2000);
            }
            // null means the deadline passed without a success status.
            return null;
        }
    }
}
