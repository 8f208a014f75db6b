/*
 * Parses the command line, finds the install folder, allows one window per folder, and returns the
 * window's capture result as the exit code when a screenshot was requested.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace LibredooDesktop
{
    internal static class Program
    {
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);

        [STAThread]
        private static int Main(string[] args)
        {
            string root = null;
            string screenshot = null;
            if (Environment.GetEnvironmentVariable("LIBREDOO_SELFTEST") == "1")
            {
                return SelfTest.Run();
            }
            // --selftest ends parsing at once; --root and --screenshot take the next argument, and
            // a flag given last with no value is ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--selftest")
                {
                    // -1 attaches to the parent process's console so self-test output appears in
                    // the terminal that started it.
                    AttachConsole(-1);
                    return SelfTest.Run();
                }
                if (args[i] == "--root" && i + 1 < args.Length) { root = args[++i]; }
                if (args[i] == "--screenshot" && i + 1 < args.Length) { screenshot = args[++i]; }
            }
            if (root == null)
            {
                // Without --root, the search starts at the executable's folder and goes upward.
                root = Launcher.FindRoot(AppDomain.CurrentDomain.BaseDirectory);
            }
            Application.EnableVisualStyles();
            // An explicit --root is checked too; exit code 2 means no usable folder.
            if (root == null || !File.Exists(Path.Combine(root, "install.ps1")))
            {
                MessageBox.Show("Put LibredooDesktop.exe inside your Libredoo folder (next to docker-compose.yml), or start it with --root <folder>.", "Libredoo");
                return 2;
            }
            bool created;
            // The name includes the root's SHA-256, which every process computes alike, so a second
            // launch for the same folder exits with 0 while another folder can have its own window.
            using (new Mutex(true, @"LibredooDesktop_" + BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(root))).Replace("-", ""), out created))
            {
                if (!created)
                {
                    return 0;
                }
                using (var form = new MainForm(root, screenshot))
                {
                    Application.Run(form);
                    // Application.Run returns only after the window closes, so the capture result
                    // is final by then.
                    return screenshot == null ? 0 : form.CaptureExitCode;
                }
            }
        }
    }
}
