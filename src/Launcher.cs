/*
 * Holds the static logic and process helpers the window relies on: finding the install folder,
 * reading KEY=VALUE settings, building the two local addresses, classifying the container runtime,
 * turning installer output into a progress percentage, and deciding which links may leave the app
 * or be captured. Nothing here keeps state between calls, so each result depends only on the
 * arguments, the file system, the process environment or the child processes started. The window
 * calls CheckDocker first, then NeedsInstall to choose between the install script and compose,
 * then OdooUrl and WizardUrl, and finally HasDatabase and Decide to pick the page. Run carries
 * every child process, and output reaches callers line by line on background threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace LibredooDesktop
{
    /// <summary>
    /// LibredooDesktop - the Libredoo launcher. A small window that opens
    /// Libredoo inside the app itself: it checks Docker, installs or starts
    /// Libredoo, and puts Odoo on screen when it is ready.
    /// </summary>
    public static class Launcher
    {
        // ---------------------------------------------------------------
        //  Pure, testable logic
        // ---------------------------------------------------------------

        public const string DockerDownload = "https://www.docker.com/products/docker-desktop/";

        /// <summary>Walks up from a start folder until it finds the Libredoo root (one with docker-compose.yml and install.ps1).</summary>
        public static string FindRoot(string startDir)
        {
            // The search starts at startDir itself and moves to each parent; at a drive root
            // Path.GetDirectoryName returns null, which ends the loop and gives null.
            string dir = startDir;
            while (!string.IsNullOrEmpty(dir))
            {
                // Both files must be present; a folder holding only one of them is passed over and
                // the search keeps going upward.
                if (File.Exists(Path.Combine(dir, "docker-compose.yml")) && File.Exists(Path.Combine(dir, "install.ps1")))
                {
                    return dir;
                }
                dir = Path.GetDirectoryName(dir);
            }
            return null;
        }

        /// <summary>Reads KEY=VALUE lines from a file. Blank lines and # comments are skipped; nothing is executed.</summary>
        public static Dictionary<string, string> ReadEnv(string path)
        {
            // A missing file gives an empty dictionary rather than an error, so callers fall back
            // to process variables and defaults.
            var result = new Dictionary<string, string>();
            if (!File.Exists(path))
            {
                return result;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                // Group 1 is the key, which must start with a letter or underscore; group 2 is
                // everything after the first '=', so "A = b=c" stores "b=c" under "A". Lines such
                // as "export A=1" or "# A=1" do not match at all.
                Match m = Regex.Match(line, @"^\s*([A-Za-z_][A-Za-z0-9_]*)\s*=\s*(.*)$");
                if (m.Success && !line.TrimStart().StartsWith("#"))
                {
                    // A later line with the same key overwrites an earlier one; values are
                    // trimmed, but quotes are kept as written.
                    result[m.Groups[1].Value] = m.Groups[2].Value.Trim();
                }
            }
            return result;
        }

        /// <summary>The process environment wins; otherwise a .env value; otherwise the default.</summary>
        public static string Setting(Dictionary<string, string> file, Func<string, string> proc, string name, string def)
        {
            // An empty process variable counts as unset, and so does an empty .env value, so
            // "HTTP_PORT=" in the file still yields the default.
            string fromProcess = proc(name);
            if (!string.IsNullOrEmpty(fromProcess))
            {
                return fromProcess;
            }
            string fromFile;
            if (file.TryGetValue(name, out fromFile) && fromFile.Length > 0)
            {
                return fromFile;
            }
            return def;
        }

        /// <summary>
        /// Where Odoo answers. When a domain is set, Libredoo publishes through
        /// Caddy on 80/443 and ODOO_PUBLIC_URL can be overridden, so we honour
        /// it. Otherwise localhost, including a non-default HTTP_PORT.
        /// </summary>
        public static string OdooUrl(Dictionary<string, string> file, Func<string, string> proc)
        {
            string domain = Setting(file, proc, "DOMAIN", "");
            if (domain.Length > 0)
            {
                return Setting(file, proc, "ODOO_PUBLIC_URL", "https://" + domain);
            }
            string port = Setting(file, proc, "HTTP_PORT", "80");
            return port == "80" ? "http://localhost" : "http://localhost:" + port;
        }

        /// <summary>The wizard listens on localhost only, on WIZARD_HOST_PORT (default 8080).</summary>
        public static string WizardUrl(Dictionary<string, string> file, Func<string, string> proc)
        {
            return "http://localhost:" + Setting(file, proc, "WIZARD_HOST_PORT", "8080");
        }

        /// <summary>Only web links may leave the app: http or https, nothing else (no file:, no cmd:).</summary>
        public static bool IsSafeExternal(string uri)
        {
            Uri parsed;
            // Relative strings, unparsable strings and any scheme other than http or https all
            // return false.
            return Uri.TryCreate(uri, UriKind.Absolute, out parsed) && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp);
        }

        /// <summary>
        /// Only a page this exact Libredoo instance owns may be PNG-captured.
        /// Exact URL strings are deliberately not trusted: Libredoo Desktop uses
        /// one isolated WebView profile and this method compares scheme/host/port.
        /// </summary>
        public static bool IsCaptureUrl(string url, params string[] ownedUrls)
        {
            Uri actual;
            // Addresses carrying user information before an '@' are refused even when the host
            // matches.
            if (!IsSafeExternal(url) || !Uri.TryCreate(url, UriKind.Absolute, out actual) || actual.UserInfo.Length > 0)
            {
                return false;
            }
            foreach (string owned in ownedUrls)
            {
                Uri expected;
                if (Uri.TryCreate(owned, UriKind.Absolute, out expected) && actual.Scheme == expected.Scheme && actual.Host == expected.Host && actual.Port == expected.Port)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Opens a web link in the default browser if it is safe. Never runs arbitrary commands.</summary>
        public static void OpenExternal(string uri)
        {
            Uri parsed;
            // The parsed AbsoluteUri is handed to the shell rather than the raw string, and only
            // after the scheme check, so only a web address is ever opened.
            if (IsSafeExternal(uri) && Uri.TryCreate(uri, UriKind.Absolute, out parsed))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(parsed.AbsoluteUri) { UseShellExecute = true });
                }
                catch
                {
                    // No default browser is not worth a crash; the embedded view still works.
                }
            }
        }

        /// <summary>
        /// First launch means no generated config and no .env yet; only then is
        /// the long "setting up" screen shown.
        /// </summary>
        public static bool NeedsInstall(string root)
        {
            // Either file missing counts as a first launch, so deleting config/odoo.conf alone
            // sends the next start through the install script again.
            return !File.Exists(Path.Combine(root, ".env")) || !File.Exists(Path.Combine(root, "config", "odoo.conf"));
        }

        /// <summary>
        /// A failing version check means NotInstalled whatever infoExit is; only a working version
        /// check with a failing info check means NotRunning.
        /// </summary>
        public static DockerState Classify(int versionExit, int infoExit)
        {
            if (versionExit != 0)
            {
                return DockerState.NotInstalled;
            }
            if (infoExit != 0)
            {
                return DockerState.NotRunning;
            }
            return DockerState.Ready;
        }

        /// <summary>
        /// Whether Odoo already has a database, judged from the setup wizard's
        /// "already set up" message.
        /// </summary>
        public static bool HasDatabase(string wizardHtml)
        {
            // A null page counts as no database; the match is exact and case-sensitive.
            return wizardHtml != null && wizardHtml.Contains("Libredoo is already set up");
        }

        /// <summary>
        /// An existing database goes straight to Odoo.
        /// Otherwise this is a first run and the setup wizard finishes it.
        /// </summary>
        public static Target Decide(bool hasDb)
        {
            return hasDb ? Target.Odoo : Target.Wizard;
        }

        /// <summary>Every lifecycle action is refused until Docker is ready.</summary>
        public static bool ActionsEnabled(DockerState d, bool busy)
        {
            // A ready runtime still leaves the actions off while a flow, stop or backup is
            // running.
            return !busy && d == DockerState.Ready;
        }

        /// <summary>Window title: Setup while on the wizard, Odoo otherwise.</summary>
        public static string TitleFor(string url, string wizardUrl)
        {
            bool isWizard = wizardUrl != null && url != null && (url == wizardUrl || url.StartsWith(wizardUrl + "/"));
            return "Libredoo - " + (isWizard ? "Setup" : "Odoo");
        }

        /// <summary>
        /// A rough percentage from what the installer is printing, for the
        /// progress bar. It never goes backwards; the log under it is the
        /// honest record.
        /// </summary>
        public static int Progress(string line, int current)
        {
            // The first matching branch wins; each either sets a fixed milestone or nudges the
            // value up within a cap, and unrecognised lines leave p at current.
            int p = current;
            if (line.Contains("Docker is running"))
            {
                p = 8;
            }
            else if (line.Contains("Generated fresh secrets") || line.Contains("already present"))
            {
                p = 15;
            }
            else if (line.Contains("Wrote config"))
            {
                p = 20;
            }
            else if (line.Contains("Pulling images"))
            {
                p = 25;
            }
            else if (Regex.IsMatch(line, @"\bPull(ing| complete)\b") || line.Contains("Downloaded"))
            {
                // Pull lines add one each but stop at 60: from 59 the next pull line gives 60, and
                // later pull lines hold it there.
                p = Math.Min(60, current + 1);
            }
            else if (line.Contains("Starting the Libredoo stack"))
            {
                p = 65;
            }
            else if (Regex.IsMatch(line, @"\b(Creating|Created|Starting|Started)\b"))
            {
                // Container lines add two up to 85; from 84 the result is min(85, 86) = 85.
                p = Math.Min(85, current + 2);
            }
            else if (line.Contains("Containers are up"))
            {
                p = 88;
            }
            else if (line.Contains("Waiting for the setup wizard"))
            {
                p = 90;
            }
            else if (line.Contains("ONLINE"))
            {
                p = 100;
            }
            // Taking the larger value keeps the bar from moving back: at 30, a later "Pulling
            // images" line would set 25, but 30 is returned.
            return Math.Max(current, p);
        }

        /// <summary>A [FAIL] line means a step refused.</summary>
        public static bool InstallFailed(string line)
        {
            // The marker must be at the very start of the line; leading spaces or other casing are
            // not recognised.
            return line.StartsWith("[FAIL]");
        }

        // ---------------------------------------------------------------
        //  Process plumbing: scripts run without a console window, with
        //  output passed line by line to the caller.
        // ---------------------------------------------------------------

        /// <summary>Runs a process and waits for it, passing each output line to onLine.</summary>
        public static int Run(string exe, string args, string workDir, Action<string> onLine)
        {
            // No shell and no window are used, so exe must be resolvable as given; all three
            // streams are redirected so output can be forwarded and input closed.
            var info = new ProcessStartInfo(exe, args)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            using (var process = new Process())
            {
                process.StartInfo = info;
                // Stdout and stderr share this handler, so their lines arrive interleaved, on
                // thread-pool threads; onLine must cope with being called off the UI thread. A
                // null Data marks end of stream and is dropped.
                DataReceivedEventHandler emit = (s, e) =>
                {
                    if (e.Data != null && onLine != null)
                    {
                        onLine(e.Data);
                    }
                };
                process.OutputDataReceived += emit;
                process.ErrorDataReceived += emit;
                process.Start();
                // Closing standard input right away means a script that asks for input reads end
                // of input instead of waiting forever.
                process.StandardInput.Close();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the asynchronous readers to reach
                // end of stream, so every line has reached onLine before the exit code is
                // returned.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static int PowerShell(string script, string workDir, Action<string> onLine)
        {
            // The script path is quoted, and the execution policy is bypassed for this PowerShell
            // session, so the script runs even where local policy would block it.
            return Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"", workDir, onLine);
        }

        public static int Docker(string args, string workDir, Action<string> onLine)
        {
            // Going through cmd.exe lets docker be found on PATH; args are appended as written,
            // without quoting.
            return Run("cmd.exe", "/c docker " + args, workDir, onLine);
        }

        public static DockerState CheckDocker(string workDir)
        {
            // No line handler is given, so the output of these checks is discarded and only exit
            // codes count.
            int version = Docker("--version", workDir, null);
            // The info check is skipped when the version check fails; the 1 is only a non-zero
            // code and leaves the NotInstalled result unchanged.
            int info = version == 0 ? Docker("info", workDir, null) : 1;
            return Classify(version, info);
        }

        public static string FindDockerDesktop()
        {
            // ProgramFiles is tried before ProgramW6432, so a 32-bit process, whose ProgramFiles
            // points at the 32-bit folder, still finds a 64-bit install; unset variables are
            // skipped.
            string[] bases = { Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramW6432") };
            foreach (string b in bases)
            {
                if (string.IsNullOrEmpty(b))
                {
                    continue;
                }
                string exe = Path.Combine(b, "Docker", "Docker", "Docker Desktop.exe");
                if (File.Exists(exe))
                {
                    return exe;
                }
            }
            return null;
        }
    }
}
