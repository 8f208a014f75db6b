/*
 * Starts the launcher window, or, when LIBREDOO_SELFTEST is 1, runs the self-checks instead and
 * returns their exit code without creating any window.
 */
using System;
using System.Windows.Forms;

namespace LibredooDesktop
{
    /// <summary>Libredoo's own window. It is the ONLY window the user sees:
    /// the installer (install.ps1) is driven behind it, so there is never a
    /// black console. WebView2 when the Evergreen runtime is installed,
    /// otherwise the bundled Chromium browser (Edge --app, no address bar).</summary>
    public static class Program
    {
        /// <summary>
        /// Windows Forms and WebView2 need a single-threaded apartment UI thread.
        /// </summary>
        [STAThread]
        public static int Main()
        {
            if (Environment.GetEnvironmentVariable("LIBREDOO_SELFTEST") == "1")
                return SelfTest.Run();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Launcher());
            return 0;
        }
    }
}
