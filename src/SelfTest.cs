/*
 * Runs Launcher's decision and parsing helpers against fixed inputs, printing an ok or FAIL line
 * per check and returning a process exit code. Each check goes through Eq, which bumps a shared
 * static failure count, so Run's result reflects every earlier mismatch. The checks cover URL
 * capture and external-link filtering, the Docker and wizard startup decisions, window titles, and
 * port and URL resolution from .env values and the environment. They also cover installer progress
 * parsing and, last, root discovery and install detection against a throwaway folder in the temp
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LibredooDesktop
{
    /// <summary>Logic checks, run when LIBREDOO_SELFTEST=1 is set.</summary>
    public static class SelfTest
    {
        /// <summary>
        /// Static and never reset, so calling Run twice in one process carries earlier failures
        /// into the second result.
        /// </summary>
        static int fails = 0;

        /// <summary>
        /// Compares with the type's default equality, so null strings compare cleanly; a mismatch
        /// is counted and printed but never throws, so every later check still runs.
        /// </summary>
        static void Eq<T>(T want, T got, string name)
        {
            if (!EqualityComparer<T>.Default.Equals(want, got))
            {
                fails++;
                Console.WriteLine("FAIL " + name + ": want " + want + " got " + got);
            }
            else Console.WriteLine("ok   " + name);
        }

        public static int Run()
        {
            // Capture needs an exact match with an owned origin: another port, a host that only
            // begins with localhost, userinfo and file URLs are all rejected, even when the file
            // URL is itself listed.
            Eq(true, Launcher.IsCaptureUrl("http://localhost:28080/web/login?db=test", new[] { "http://localhost:28080" }), "capture owned page");
            Eq(false, Launcher.IsCaptureUrl("http://localhost:28081", new[] { "http://localhost:28080" }), "capture rejects other port");
            Eq(false, Launcher.IsCaptureUrl("http://localhost.evil.test:28080", new[] { "http://localhost:28080" }), "capture rejects host suffix");
            Eq(false, Launcher.IsCaptureUrl("http://user@localhost:28080", new[] { "http://localhost:28080" }), "capture rejects userinfo");
            Eq(false, Launcher.IsCaptureUrl("file:///C:/", new[] { "file:///C:/" }), "capture rejects local files");
            // Lookups that find nothing, so only the defaults, or the file values where given,
            // decide the URLs.
            Func<string, string> noEnv = delegate (string n) { return null; };
            Dictionary<string,string> noFile = new Dictionary<string, string>();

            // Startup decision, in the order Launcher uses: Docker first, then wizard state, then Odoo.
            Eq(DockerState.NotInstalled, Launcher.Classify(1, 1), "docker missing");
            // Classify(1,1) gives NotInstalled, (0,1) NotRunning and (0,0) Ready, so a nonzero
            // first argument decides before the second is considered.
            Eq(DockerState.NotRunning, Launcher.Classify(0, 1), "docker installed not running");
            Eq(DockerState.Ready, Launcher.Classify(0, 0), "docker ready");
            // HasDatabase keys on the already-set-up heading; a plain welcome form or a null page
            // counts as no database, which Decide turns into the wizard.
            Eq(true, Launcher.HasDatabase("<h1>Libredoo is already set up</h1>"), "wizard page with db");
            Eq(false, Launcher.HasDatabase("<h1>Welcome</h1><form>"), "wizard first-run page");
            Eq(false, Launcher.HasDatabase(null), "wizard unreachable");
            Eq(Target.Wizard, Launcher.Decide(false), "no db -> wizard");
            Eq(Target.Odoo, Launcher.Decide(true), "db -> odoo");
            // Actions need Docker Ready and not busy; Ready with busy set to true still disables
            // them.
            Eq(false, Launcher.ActionsEnabled(DockerState.NotInstalled, false), "actions off when docker missing");
            Eq(false, Launcher.ActionsEnabled(DockerState.NotRunning, false), "actions off when docker stopped");
            Eq(true, Launcher.ActionsEnabled(DockerState.Ready, false), "actions on once docker found");
            Eq(false, Launcher.ActionsEnabled(DockerState.Ready, true), "actions off while busy");
            // Only URLs under the wizard origin get the Setup title; port 80801 shares the text
            // prefix 8080 yet is titled Odoo, so the match respects the port boundary.
            Eq("Libredoo - Setup", Launcher.TitleFor("http://localhost:8080/", "http://localhost:8080"), "title on wizard");
            Eq("Libredoo - Odoo", Launcher.TitleFor("http://localhost/web/login?db=x", "http://localhost:8080"), "title after wizard hand-off");
            Eq("Libredoo - Odoo", Launcher.TitleFor("http://localhost:80801/", "http://localhost:8080"), "title port prefix is not the wizard");
            // With no settings, Odoo defaults to plain localhost and the wizard to port 8080.
            Eq("http://localhost", Launcher.OdooUrl(noFile, noEnv), "default odoo url");
            Eq("http://localhost:8080", Launcher.WizardUrl(noFile, noEnv), "default wizard url");
            Eq("http://localhost:18080", Launcher.OdooUrl(noFile, delegate (string n) { return n == "HTTP_PORT" ? "18080" : null; }), "env port beats default");
            Dictionary<string,string> filePorts = new Dictionary<string, string>
            {
                { "HTTP_PORT", "8088" }, { "WIZARD_HOST_PORT", "9000" }
            };
            // Ports from the .env file are used unless the environment sets them.
            Eq("http://localhost:8088", Launcher.OdooUrl(filePorts, noEnv), "file port");
            // Precedence traced: the file sets HTTP_PORT=8088 and the environment sets 7000, so
            // the result uses 7000; with no environment value, the file's 8088 beats the default.
            Eq("http://localhost:7000", Launcher.OdooUrl(filePorts, delegate (string n) { return n == "HTTP_PORT" ? "7000" : null; }), "env beats file");
            Eq("http://localhost:9000", Launcher.WizardUrl(filePorts, noEnv), "file wizard port");
            Dictionary<string,string> domain = new Dictionary<string, string>
            {
                { "DOMAIN", "erp.example.com" }, { "ODOO_PUBLIC_URL", "https://erp.example.com" }
            };
            // With a domain configured, ODOO_PUBLIC_URL is returned as is instead of a localhost
            // address.
            Eq("https://erp.example.com", Launcher.OdooUrl(domain, noEnv), "domain -> public url");
            // Progress takes a log line and the current percentage. The Docker-running line moves
            // 0 to 8, an unknown line returns the value passed in, the online line jumps to 100,
            // and a Pulling line creeps 39 to 40 but leaves 60 at 60.
            int p = Launcher.Progress("[OK] Docker is running.", 0);
            Eq(8, p, "progress docker");
            Eq(8, Launcher.Progress("nothing", p), "progress holds");
            Eq(100, Launcher.Progress("[OK] Libredoo is ONLINE.", 90), "progress online");
            Eq(40, Launcher.Progress("Image x Pulling", 39), "progress pull creeps");
            Eq(60, Launcher.Progress("Image x Pulling", 60), "progress pull capped");
            // InstallFailed recognises [FAIL] marker lines; [OK] lines do not count as failures.
            Eq(true, Launcher.InstallFailed("[FAIL] Docker is not installed."), "fail line");
            Eq(false, Launcher.InstallFailed("[OK] fine"), "ok line");
            // Only absolute http and https links may open externally; file URLs, UNC paths, other
            // protocol handlers and relative names are refused.
            Eq(false, Launcher.IsSafeExternal("file:///C:/Windows/System32/calc.exe"), "reject file:");
            Eq(false, Launcher.IsSafeExternal("\\\\host\\share"), "reject UNC");
            Eq(false, Launcher.IsSafeExternal("ms-msdt:/id x"), "reject protocol handler");
            Eq(false, Launcher.IsSafeExternal("calc.exe"), "reject relative");
            Eq(true, Launcher.IsSafeExternal("https://example.com"), "allow https");
            Eq(true, Launcher.IsSafeExternal("http://localhost:18080"), "allow http");

            // The root is the folder holding docker-compose.yml and install.ps1.
            // Without .env and config/odoo.conf an install is still needed.
            string tmp = Path.Combine(Path.GetTempPath(), "libredoo_st_" + Guid.NewGuid().ToString("N"));
            // A GUID in N format keeps the folder name unique and free of separators, so repeated
            // runs do not collide.
            Directory.CreateDirectory(Path.Combine(tmp, "a", "b"));
            // The root search walks upward from the nested a/b folder and finds nothing until both
            // docker-compose.yml and install.ps1 sit in tmp.
            Eq<string>(null, Launcher.FindRoot(Path.Combine(tmp, "a", "b")), "no root");
            File.WriteAllText(Path.Combine(tmp, "docker-compose.yml"), "x");
            File.WriteAllText(Path.Combine(tmp, "install.ps1"), "x");
            Eq(tmp, Launcher.FindRoot(Path.Combine(tmp, "a", "b")), "root found upward");
            Eq(true, Launcher.NeedsInstall(tmp), "needs install without settings file");
            // A .env file alone is not enough; its comment and junk lines are also reused below to
            // show that ReadEnv keeps only the one KEY=value pair.
            File.WriteAllText(Path.Combine(tmp, ".env"), "# c\nHTTP_PORT=81\nBAD LINE\n");
            Eq(true, Launcher.NeedsInstall(tmp), "needs install without odoo.conf");
            Directory.CreateDirectory(Path.Combine(tmp, "config"));
            File.WriteAllText(Path.Combine(tmp, "config", "odoo.conf"), "x");
            // Having both .env and config/odoo.conf is what counts as installed.
            Eq(false, Launcher.NeedsInstall(tmp), "installed");
            Eq("81", Launcher.ReadEnv(Path.Combine(tmp, ".env"))["HTTP_PORT"], "env parse");
            Eq(1, Launcher.ReadEnv(Path.Combine(tmp, ".env")).Count, "env parse skips junk and comments");
            // Cleanup errors are swallowed, so a locked file cannot change the exit code.
            try { Directory.Delete(tmp, true); } catch { }

            // The exit code is 0 on a clean run and 1 otherwise, and Main returns it directly.
            Console.WriteLine(fails == 0 ? "SELFTEST PASS" : "SELFTEST FAIL x" + fails);
            return fails == 0 ? 0 : 1;
        }
    }
}
