using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace LibredooDesktop
{
    /// <summary>Everything here is plain logic with no UI, so it can be tested on any machine.</summary>
    public static class Launcher
    {
        public const string DockerDownload = "https://www.docker.com/products/docker-desktop/";

        // ---- installation ----------------------------------------------------------------

        /// <summary>The folder that has both docker-compose.yml and install.ps1, or null.</summary>
        public static string FindRoot(string startDir)
        {
            string dir = startDir;
            while (!string.IsNullOrEmpty(dir))
            {
                if (File.Exists(Path.Combine(dir, "docker-compose.yml"))
                    && File.Exists(Path.Combine(dir, "install.ps1")))
                    return dir;
                dir = Path.GetDirectoryName(dir);
            }
            return null;
        }

        /// <summary>
        /// KEY=VALUE lines. Comments and blank lines are skipped. This is just enough for
        /// the launcher to show a port or URL.
        /// </summary>
        public static Dictionary<string, string> ReadEnv(string path)
        {
            var map = new Dictionary<string, string>();
            if (!File.Exists(path)) return map;
            foreach (string raw in File.ReadAllLines(path))
            {
                Match m = Regex.Match(raw, @"^\s*([A-Za-z_][A-Za-z0-9_]*)\s*=\s*(.*)$");
                if (!m.Success || raw.TrimStart().StartsWith("#")) continue;
                map[m.Groups[1].Value] = m.Groups[2].Value.Trim();
            }
            return map;
        }

        public static string Setting(Dictionary<string, string> file, Func<string, string> proc,
            string name, string def)
        {
            string fromEnv = proc(name);
            if (!string.IsNullOrEmpty(fromEnv)) return fromEnv;
            string fromFile;
            return file.TryGetValue(name, out fromFile) && fromFile.Length > 0 ? fromFile : def;
        }

        // ---- URLs ------------------------------------------------------------------------

        /// <summary>No domain means localhost and the HTTP port.</summary>
        public static string OdooUrl(Dictionary<string, string> file, Func<string, string> proc)
        {
            string domain = Setting(file, proc, "DOMAIN", "");
            if (domain.Length > 0)
                return Setting(file, proc, "ODOO_PUBLIC_URL", "https://" + domain);
            string port = Setting(file, proc, "HTTP_PORT", "80");
            return port == "80" ? "http://localhost" : "http://localhost:" + port;
        }

        public static string WizardUrl(Dictionary<string, string> file, Func<string, string> proc)
        {
            return "http://localhost:" + Setting(file, proc, "WIZARD_HOST_PORT", "8080");
        }

        /// <summary>Only http(s) opens, so a web page can never launch some other program.</summary>
        public static bool IsSafeExternal(string uri)
        {
            Uri u;
            return Uri.TryCreate(uri, UriKind.Absolute, out u)
                && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);
        }

        public static void OpenExternal(string uri)
        {
            Uri u;
            if (!IsSafeExternal(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out u)) return;
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch { /* no browser available; nothing useful to do */ }
        }

        // ---- decisions -------------------------------------------------------------------

        /// <summary>Without both files install.ps1 has never finished.</summary>
        public static bool NeedsInstall(string root)
        {
            return !File.Exists(Path.Combine(root, ".env"))
                || !File.Exists(Path.Combine(root, "config", "odoo.conf"));
        }

        public static DockerState Classify(int versionExit, int infoExit)
        {
            if (versionExit != 0) return DockerState.NotInstalled;
            if (infoExit != 0) return DockerState.NotRunning;
            return DockerState.Ready;
        }

        /// <summary>The wizard's page says so once a database exists.</summary>
        public static bool HasDatabase(string wizardHtml)
        {
            return wizardHtml != null
                && wizardHtml.Contains("Libredoo is already set up");
        }

        /// <summary>Once a database exists, go to Odoo; otherwise to the setup wizard.</summary>
        public static Target Decide(bool hasDb)
        {
            return hasDb ? Target.Odoo : Target.Wizard;
        }

        /// <summary>Backup and Stop poke containers, so they only work when the stack can possibly be up.</summary>
        public static bool ActionsEnabled(DockerState docker, bool busy)
        {
            return !busy && docker == DockerState.Ready;
        }

        /// <summary>Tells apart "the wizard" from "Odoo" at a glance, since both live on localhost.</summary>
        public static string TitleFor(string url, string wizardUrl)
        {
            bool isWizard = wizardUrl != null && url != null
                && (url == wizardUrl || url.StartsWith(wizardUrl + "/"));
            return "Libredoo - " + (isWizard ? "Setup" : "Odoo");
        }

        /// <summary>
        /// Maps install.ps1's own messages onto 0..100 so the progress bar means something.
        /// The steps are found by their text, not by counting lines, so they still line up
        /// if messages are added or reordered.
        /// </summary>
        public static int Progress(string line, int current)
        {
            int suggest = current;
            if (line.Contains("Docker is running")) suggest = 8;
            else if (line.Contains("Generated fresh secrets") || line.Contains("already present")) suggest = 15;
            else if (line.Contains("Wrote config")) suggest = 20;
            else if (line.Contains("Pulling images")) suggest = 25;
            else if (Regex.IsMatch(line, @"\bPull(ing| complete)\b") || line.Contains("Downloaded")) suggest = Math.Min(60, current + 1);
            else if (line.Contains("Starting the Libredoo stack")) suggest = 65;
            else if (Regex.IsMatch(line, @"\b(Creating|Created|Starting|Started)\b")) suggest = Math.Min(85, current + 2);
            else if (line.Contains("Containers are up")) suggest = 88;
            else if (line.Contains("Waiting for the setup wizard")) suggest = 90;
            else if (line.Contains("ONLINE")) suggest = 100;
            return Math.Max(current, suggest);
        }

        /// <summary>install.ps1 ends with "[FAIL] ..." when it ran but did not finish.</summary>
        public static bool InstallFailed(string line)
        {
            return line.StartsWith("[FAIL]");
        }

        // ---- running things --------------------------------------------------------------

        /// <summary>
        /// Runs a tool, streams stdout+stderr line by line, and returns the exit code.
        /// The child's stdin is closed immediately because PowerShell waits for Enter at the
        /// end of install.ps1, and a hidden console has nobody to press it.
        /// </summary>
        public static int Run(string exe, string args, string workDir, Action<string> onLine)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            using (var p = new Process { StartInfo = psi })
            {
                DataReceivedEventHandler handler = (s, e) =>
                {
                    if (e.Data != null && onLine != null) onLine(e.Data);
                };
                p.OutputDataReceived += handler;
                p.ErrorDataReceived += handler;
                p.Start();
                // Closing stdin is what stops install.ps1's "Press ENTER" pause from hanging.
                p.StandardInput.Close();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static int PowerShell(string script, string workDir, Action<string> onLine)
        {
            return Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"", workDir, onLine);
        }

        public static int Docker(string args, string workDir, Action<string> onLine)
        {
            return Run("cmd.exe", "/c docker " + args, workDir, onLine);
        }

        /// <summary>--version proves the CLI exists; info only succeeds once the Docker engine is up, which is what we actually need.</summary>
        public static DockerState CheckDocker(string workDir)
        {
            int version = Docker("--version", workDir, null);
            int info = version == 0 ? Docker("info", workDir, null) : 1;
            return Classify(version, info);
        }

        public static string FindDockerDesktop()
        {
            foreach (string root in new[] { Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramW6432") })
            {
                if (string.IsNullOrEmpty(root)) continue;
                string candidate = Path.Combine(root, "Docker", "Docker", "Docker Desktop.exe");
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }
    }
}
