/*
 * Test helpers. Stack is a test's own copy of the stand-in folder stubs/stack on its own loopback
 * ports, and runs the built LibredooDesktop.exe under Mono; Window shows a MainForm on the tests' UI
 * thread and reads and clicks it through its controls. Tests run one at a time: they share the
 * process environment, the display and the docker stand-in's engine state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LibredooDesktop.Tests
{
    public sealed class Stack : IDisposable
    {
        public static readonly string Stubs = FindStubs();
        public static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "libredoo_test_" + Guid.NewGuid().ToString("N"));
        public readonly int HttpPort = FreePort();
        public readonly int WizardPort = FreePort();

        public Stack()
        {
            Directory.CreateDirectory(Root);
            foreach (string name in new[] { "docker-compose.yml", "install.ps1", "backup.ps1", "services.py" })
            {
                File.Copy(Path.Combine(Stubs, "stack", name), Path.Combine(Root, name));
            }
            // Read by the launcher and the stand-in services alike.
            Environment.SetEnvironmentVariable("HTTP_PORT", HttpPort.ToString());
            Environment.SetEnvironmentVariable("WIZARD_HOST_PORT", WizardPort.ToString());
        }

        public string WizardUrl => "http://localhost:" + WizardPort + "/";

        public string OdooWeb => "http://localhost:" + HttpPort + "/web";

        /// <summary>What install.ps1 leaves behind: .env and config/odoo.conf.</summary>
        public void Installed()
        {
            File.WriteAllText(Path.Combine(Root, ".env"), "POSTGRES_PASSWORD=test\n");
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            File.WriteAllText(Path.Combine(Root, "config", "odoo.conf"), "[options]\n");
        }

        /// <summary>A later launch's folder: installed, services running, database made through the wizard's form.</summary>
        public void SetUp()
        {
            Installed();
            Assert.Equal(0, Launcher.Docker("compose up -d", Root, null));
            Until(() => Get(WizardUrl) != null, 30, "the wizard answers");
            PostDatabase();
        }

        public void PostDatabase()
        {
            using (var http = new HttpClient())
            {
                var form = new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("db", "acme") });
                Assert.True(http.PostAsync(WizardUrl, form).Result.IsSuccessStatusCode);
            }
            Assert.Contains("Libredoo is already set up", Get(WizardUrl));
        }

        /// <summary>The page's text, or null when nothing answers.</summary>
        public static string Get(string url)
        {
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    return http.GetStringAsync(url).Result;
                }
            }
            catch (AggregateException)
            {
                return null;
            }
        }

        /// <summary>Polls until done; on time-out fails, saying what it waited for and, if given, what is there now.</summary>
        public static void Until(Func<bool> done, int seconds, string what, Func<string> now = null)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < until, "Timed out waiting until " + what + (now == null ? "" : "; now: " + now()));
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Runs the exe under Mono with the given arguments; its exit code, or a failure after the time
        /// given. With output, its standard output is kept there.
        /// </summary>
        public static int Exe(string exe, string args, int seconds = 120, StringBuilder output = null)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = output != null };
            using (Process p = Process.Start(info))
            {
                Task<string> text = output == null ? null : p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(seconds * 1000))
                {
                    p.Kill();
                    Assert.Fail("LibredooDesktop.exe " + args + " did not end within " + seconds + " s");
                }
                output?.Append(text.Result);
                return p.ExitCode;
            }
        }

        public void Dispose()
        {
            Launcher.Docker("compose stop", Root, null);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindStubs()
        {
            for (string dir = AppDomain.CurrentDomain.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
            {
                if (Directory.Exists(Path.Combine(dir, "stubs", "stack")))
                {
                    return Path.Combine(dir, "stubs");
                }
            }
            throw new DirectoryNotFoundException("stubs/stack");
        }
    }

    /// <summary>
    /// A MainForm shown on the tests' UI thread. Mono posts every await's continuation to the first
    /// UI thread of the process, so all windows share one that lives as long as the tests.
    /// </summary>
    public sealed class Window : IDisposable
    {
        private static readonly Control Ui = StartUi();

        public Window(string root)
        {
            var shown = new ManualResetEventSlim();
            Ui.Invoke((Action)(() =>
            {
                Form = new MainForm(root, null);
                Form.Shown += (s, e) => shown.Set();
                Form.Show();
            }));
            Assert.True(shown.Wait(30000), "the window shows");
        }

        public MainForm Form { get; private set; }

        public T On<T>(Func<T> read)
        {
            return (T)Form.Invoke(read);
        }

        /// <summary>The status panel's heading, then its text, or "" while the page shows.</summary>
        public string Screen => On(() => Status.Visible ? string.Join("\n", Status.Controls.OfType<Label>().Reverse().Select(l => l.Text)) : "");

        public string[] Buttons => On(() => Status.Controls.OfType<FlowLayoutPanel>().Single().Controls.Cast<Control>().Select(b => b.Text).ToArray());

        public string Title => On(() => Form.Text);

        /// <summary>The status panel: heading, text, bar, buttons and log. Read it through On.</summary>
        public Panel Status => Form.Controls.OfType<Panel>().Single();

        /// <summary>Waits for the page (status panel hidden) with the given window title.</summary>
        public void Page(string title, int seconds = 90)
        {
            Stack.Until(() => Screen == "" && Title == title, seconds, "the page titled " + title + " shows", () => Title + "\n" + Screen);
        }

        public void Until(string heading, int seconds = 90)
        {
            Stack.Until(() => Screen.StartsWith(heading), seconds, "the screen says " + heading, () => Screen);
        }

        public void Click(string text)
        {
            On(() =>
            {
                Status.Controls.OfType<FlowLayoutPanel>().Single().Controls.Cast<Button>().Single(b => b.Text == text).PerformClick();
                return 0;
            });
        }

        public void Press(string text)
        {
            On(() =>
            {
                Toolbar(text).PerformClick();
                return 0;
            });
        }

        public ToolStripItem Toolbar(string text)
        {
            return On(() => Form.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(i => i.Text == text));
        }

        /// <summary>
        /// Does the action with neither cmd.exe nor powershell.exe on PATH, so the command it runs
        /// cannot be started, then waits until the actions are on again.
        /// </summary>
        public void CannotStart(Action action)
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
            try
            {
                action();
                Stack.Until(() => On(() => Toolbar("Start").Enabled), 10, "the actions are on again");
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        /// <summary>The tray icon's menu item; the icon is the form's own, so it is read from its field.</summary>
        public void Tray(string text)
        {
            var tray = (NotifyIcon)typeof(MainForm).GetField("tray", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Form);
            On(() =>
            {
                tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();
                return 0;
            });
        }

        public void Dispose()
        {
            Ui.Invoke((Action)(() =>
            {
                if (!Form.IsDisposed)
                {
                    Form.Close();
                }
            }));
        }

        private static Control StartUi()
        {
            Control ui = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                ui = new Control();
                ui.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return ui;
        }

    }
}
