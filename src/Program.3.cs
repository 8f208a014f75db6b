/*
 * Parses the command line, finds the Libredoo folder and opens the main window; --selftest instead
 * runs SelfTest.Run and returns its code. --root names the folder; without it, the folder is
 * looked up from the exe's folder upward. --screenshot passes an image path to the form. A named
 * mutex per folder keeps a second launch from opening another window.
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
            string shot = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--selftest")
                {
                    // On Windows GUI apps own no console. Re-attach to their parent's
                    // console so Console output is visible when run from cmd / CI.
                    AttachConsole(-1);
                    // Checked while the arguments are read, so it wins over any option after it.
                    return SelfTest.Run();
                }
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                if (args[i] == "--screenshot" && i + 1 < args.Length) shot = args[++i];
            }
            root = root ?? Launcher.FindRoot(AppDomain.CurrentDomain.BaseDirectory);

            Application.EnableVisualStyles();
            if (root == null || !File.Exists(Path.Combine(root, "install.ps1")))
            {
                MessageBox.Show("Put LibredooDesktop.exe inside your Libredoo folder (next to docker-compose.yml), or start it with --root <folder>.",
                    "Libredoo");
                return 2;
            }

            // Only one window may drive the stack at a time.
            bool first;
            // The name is the hex SHA-256 of the root path, so windows for different folders can
            // run side by side, while a second launch for the same folder exits with 0.
            using (var once = new Mutex(true, @"LibredooDesktop_" + BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(root))).Replace("-", ""), out first))
            {
                if (!first) return 0;
                Application.Run(new MainForm(root, shot));
            }
            return 0;
        }
    }
}
