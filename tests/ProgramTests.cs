/*
 * The built exe started as users start it, under Mono, on a test's own copy of the stand-in folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace LibredooDesktop.Tests
{
    public class ProgramTests
    {
        private static readonly string Exe = Path.Combine(Stack.Built, "LibredooDesktop.exe");

        [Fact]
        public void SelfTestPassesByFlagAndByEnvironment()
        {
            // The child process inherits this process's environment, so the variable must be
            // cleared afterwards or every later exe launch in the run would still see it.
            try
            {
                // The first pass removes the variable (null) and passes --selftest; the second
                // sets it to 1 and passes no arguments. Each must exit 0 within 60 s and print
                // SELFTEST PASS.
                foreach (bool byEnvironment in new[] { false, true })
                {
                    Environment.SetEnvironmentVariable("LIBREDOO_SELFTEST", byEnvironment ? "1" : null);
                    var output = new StringBuilder();
                    Assert.Equal(0, Stack.Exe(Exe, byEnvironment ? "" : "--selftest", 60, output));
                    Assert.Contains("SELFTEST PASS", output.ToString());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("LIBREDOO_SELFTEST", null);
            }
        }

        [Fact]
        public void FirstLaunchInstallsAndCapturesTheWizard()
        {
            using (var stack = new Stack())
            {
                // The shots folder is not made here, so the assertions below also need the capture
                // written into a folder that did not exist before.
                string png = Path.Combine(stack.Root, "shots", "first.png");
                Assert.Equal(0, Stack.Exe(Exe, "--root \"" + stack.Root + "\" --screenshot \"" + png + "\""));
                Assert.True(File.Exists(Path.Combine(stack.Root, ".env")));
                Assert.True(File.Exists(Path.Combine(stack.Root, "config", "odoo.conf")));
                // Assert.Contains on the line array needs an exact whole-line match, so each
                // key=value pair must sit on a line of its own.
                string[] sidecar = File.ReadAllLines(png + ".txt");
                Assert.Contains("url=" + stack.WizardUrl, sidecar);
                using (var sha = SHA256.Create())
                {
                    // BitConverter gives uppercase pairs split by dashes, such as AB-01 for the
                    // bytes 0xAB 0x01; dropping the dashes and lowering gives ab01, the plain hex
                    // form the sidecar line is compared with.
                    string hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(png))).Replace("-", "").ToLowerInvariant();
                    Assert.Contains("sha256=" + hash, sidecar);
                }
                Assert.Contains("credentials=masked", sidecar);
            }
        }

        [Fact]
        public void LaterLaunchFindsItsFolderAndCapturesTheWebApp()
        {
            using (var stack = new Stack())
            {
                stack.SetUp();
                // The services are stopped after the database is made, so the web app answers
                // during the capture only if this launch starts them again.
                Assert.Equal(0, Launcher.Docker("compose stop", stack.Root, null));
                // Started without --root from a folder inside the install folder.
                string app = Path.Combine(stack.Root, "desktop");
                Directory.CreateDirectory(app);
                foreach (string name in new[] { "LibredooDesktop.exe", "LibredooDesktop.exe.config" })
                {
                    File.Copy(Path.Combine(Stack.Built, name), Path.Combine(app, name));
                }
                string png = Path.Combine(stack.Root, "web.png");
                // No --root is given, and the sidecar must name the web app address, not the
                // wizard, since the database already exists.
                Assert.Equal(0, Stack.Exe(Path.Combine(app, "LibredooDesktop.exe"), "--screenshot \"" + png + "\""));
                Assert.Contains("url=" + stack.OdooWeb, File.ReadAllLines(png + ".txt"));
            }
        }

        [Fact]
        public void FolderWithoutInstallScriptExitsWithTwo()
        {
            using (var stack = new Stack())
            {
                File.Delete(Path.Combine(stack.Root, "install.ps1"));
                // The message box is answered as a user would, with Enter, once it shows.
                using (Process answer = Process.Start("timeout", "30 xdotool search --sync --onlyvisible --name ^Libredoo$ sleep 1 key --window %1 Return"))
                {
                    // xdotool, capped at 30 s by timeout, waits for a visible window titled
                    // exactly Libredoo, pauses a second and sends Return; meanwhile the exe must
                    // exit with 2 within 60 s.
                    Assert.Equal(2, Stack.Exe(Exe, "--root \"" + stack.Root + "\"", 60));
                    Assert.True(answer.WaitForExit(30000));
                }
            }
        }

        [Fact]
        public void CaptureThatCannotPassWritesAnErrorAndExitsWithOne()
        {
            using (var stack = new Stack())
            {
                // No web app service: the wizard says the database exists, but /web does not answer.
                string compose = Path.Combine(stack.Root, "docker-compose.yml");
                // Drops every line containing odoo, case-sensitively; SetUp still passes because
                // it waits only for the wizard.
                File.WriteAllLines(compose, File.ReadAllLines(compose).Where(l => !l.Contains("odoo")));
                stack.SetUp();
                string png = Path.Combine(stack.Root, "failed.png");
                Assert.Equal(1, Stack.Exe(Exe, "--root \"" + stack.Root + "\" --screenshot \"" + png + "\""));
                // A failed capture must leave an error sidecar beside the requested path and no
                // image at all.
                Assert.True(File.Exists(png + ".error.txt"));
                Assert.False(File.Exists(png));
            }
        }
    }
}
