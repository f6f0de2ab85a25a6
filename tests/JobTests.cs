/*
 * Runs SetupEXE end to end through stubs/run, with STUB_ROOT set to a temporary folder so that the
 * stub installer and the stub service controller keep all machine state there. Each test checks
 * three things: the trace SetupEXE prints, calls.log (one line per stub installer run, with each
 * argument in brackets), and the product and service files. Register seeds an older registered
 * product before a run. Run can also answer one message box with xdotool; disabling parallel runs
 * keeps those key presses from going to another test's box.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Message boxes are answered on the one shared display, so the runs go one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SetupEXE.Tests
{
    /// <summary>Runs SetupEXE as a user does, through stubs/run, each test on a fresh STUB_ROOT.</summary>
    public class JobTests
    {
        /// <summary>
        /// Same upgrade code the stub installer writes, so the product Register adds and the one
        /// the installer adds share it.
        /// </summary>
        const string UpgradeCode = "{ABC47051-C07B-4B9D-9197-FF73D2BAAEC2}";
        // The stand-in setup registers the new version under ProductCode; an older one had another.
        const string ProductCode = "{5D2E8B14-6A3F-4C70-9B1E-0F47C2A9D386}";
        /// <summary>
        /// Differs from ProductCode, so the old product's removal by msiexec /x can be checked
        /// apart from the new product.
        /// </summary>
        const string OldProductCode = "{0B6C31F2-8E4D-4A57-A2C9-7D15E3F08B64}";
        const string Finished = "[SASD-Setup] SASD Installation finished.";
        /// <summary>
        /// Climbs four folders from the test binaries to the repository's stubs folder, so it
        /// depends on how deep the build output lies.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty root.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory("setupexe-test").FullName;

        string Product => Path.Combine(root, "products", ProductCode);
        string OldProduct => Path.Combine(root, "products", OldProductCode);
        /// <summary>
        /// Gives an empty string when no installer stub ran, so a test can assert that nothing was
        /// called.
        /// </summary>
        string Calls => File.Exists(Path.Combine(root, "calls.log")) ? File.ReadAllText(Path.Combine(root, "calls.log")) : "";
        string Service => File.ReadAllText(Path.Combine(root, "services", "SASDMonitorWindowsService"));

        /// <summary>Runs SetupEXE and returns its trace; a box whose caption matches is answered with the key.</summary>
        string Run(string arguments, string box = null, string key = "Return")
        {
            // Only stdout is redirected, because the tests inspect the printed trace.
            var start = new ProcessStartInfo(Path.Combine(Stubs, "run"), arguments) { RedirectStandardOutput = true };
            start.Environment["STUB_ROOT"] = root;
            using var setup = Process.Start(start);
            // Reading begins before any waiting, so a full output pipe cannot block SetupEXE while
            // the test waits for a box or for exit.
            var trace = setup.StandardOutput.ReadToEndAsync();
            if (box != null)
            {
                // xdotool --sync waits until a window whose name matches the pattern appears, then
                // sends the key; timeout stops it after 30 s with a nonzero exit code, which fails
                // the assert below.
                using var answer = Process.Start("timeout", new[] { "30", "xdotool", "search", "--sync", "--name", box, "key", key });
                answer.WaitForExit();
                Assert.True(answer.ExitCode == 0, "no box " + box);
            }
            bool exited = setup.WaitForExit(60000);
            // Kills the whole process tree, so no stub it started keeps running into the next
            // test.
            if (!exited)
                setup.Kill(true);
            Assert.True(exited, "SetupEXE waits on a box: " + trace.Result);
            // A run must exit with 0 even when one of its steps failed, as
            // FailedStepIsShownAndSetupGoesOn expects.
            Assert.Equal(0, setup.ExitCode);
            return trace.Result;
        }

        /// <summary>
        /// Writes the same files the stub installer writes, but under OldProductCode with version
        /// 0.9.0.0.
        /// </summary>
        void Register(string installLocation)
        {
            Directory.CreateDirectory(OldProduct);
            File.WriteAllText(Path.Combine(OldProduct, "UpgradeCode"), UpgradeCode);
            File.WriteAllText(Path.Combine(OldProduct, "ProductName"), "SASD");
            File.WriteAllText(Path.Combine(OldProduct, "VersionString"), "0.9.0.0");
            File.WriteAllText(Path.Combine(OldProduct, "InstallLocation"), installLocation);
        }

        [Fact]
        public void QuietFreshInstallRegistersSasdAndInstallsMPClient()
        {
            Assert.Contains(Finished, Run("/quiet"));
            // With no /x and a /v argument, the stub logs the role sasd-setup; the next call has
            // no /v, so it logs mpclient-setup.
            Assert.Equal("sasd-setup [/s] [/v /qn /quiet]\nmpclient-setup [/6x=skip] [/prev=silent] [/msi=/quiet]\n", Calls);
            // The /v options give no INSTALLDIR, so the stub installs to root/SASD and records it
            // with a trailing backslash.
            Assert.Equal(Path.Combine(root, "SASD") + "\\", File.ReadAllText(Path.Combine(Product, "InstallLocation")));
            Assert.True(File.Exists(Path.Combine(root, "SASD", "Setup_x64_Release.exe")));
        }

        [Fact]
        public void PassiveUpgradeRemovesAndReinstallsAtTheSameFolder()
        {
            string folder = Directory.CreateDirectory(Path.Combine(root, "own")).FullName;
            Register(folder + "\\");
            Assert.Contains("[SASD-Setup] SASD - 0.9.0.0 already installed at " + folder + "\\", Run("/passive"));
            // The registered location ends in a backslash, but INSTALLDIR receives the folder
            // without it.
            Assert.Equal("msiexec [/x] [" + OldProductCode + "] [/passive] [/passive]\n" +
                "sasd-setup [/s] [/v /qr INSTALLDIR=\"" + folder + "\" /passive]\n" +
                "mpclient-setup [/6x=skip] [/prev=silent] [/msi=/passive]\n", Calls);
            Assert.True(File.Exists(Path.Combine(folder, "Setup_x64_Release.exe")));
            Assert.Equal("1.0.0.0", File.ReadAllText(Path.Combine(Product, "VersionString")));
        }

        [Fact]
        public void FullUiFreshInstallRunsOnlyTheSetup()
        {
            Assert.Contains(Finished, Run(""));
            // With full UI, the only argument passed is /v, and MPClient setup is not run.
            Assert.Equal("sasd-setup [/v]\n", Calls);
        }

        [Fact]
        public void FullUiUpgradeAsksFirstAndCancelChangesNothing()
        {
            // Here InstallLocation has no trailing \, and INSTALLDIR is still handed on whole.
            string folder = Path.Combine(root, "own");
            Register(folder);
            // Escape answers the box whose caption is exactly SASD; an empty calls.log and the
            // unchanged InstallLocation show that nothing was removed or installed.
            Assert.DoesNotContain(Finished, Run("", "^SASD$", "Escape"));
            Assert.Equal("", Calls);
            Assert.Equal(folder, File.ReadAllText(Path.Combine(OldProduct, "InstallLocation")));

            // Same root, so the old product is still registered, and Return now accepts the box.
            Assert.Contains(Finished, Run("", "^SASD$"));
            // Unlike the passive case, INSTALLDIR follows /v with no space and no UI option.
            Assert.Equal("msiexec [/x] [" + OldProductCode + "] [/passive]\nsasd-setup [/vINSTALLDIR=\"" + folder + "\"]\n", Calls);
        }

        [Fact]
        public void FailedStepIsShownAndSetupGoesOn()
        {
            string file = Path.Combine(root, "file");
            File.WriteAllText(file, "");
            // INSTALLDIR then names an existing file, so the stub installer's CreateDirectory
            // throws before it registers the product or creates the service file.
            Register(file + "\\");
            string trace = Run("/quiet", "Setup_x64_Release");
            // The service file was never written, so the monitor service step reports it missing.
            Assert.Contains("Could not find SASDMonitorWindowsService", trace);
            Assert.Contains(Finished, trace);
            Assert.False(Directory.Exists(Product));
        }

        [Fact]
        public void MonitorServiceIsStartedUnlessRunning()
        {
            // The first install creates the service file as Stopped, so SetupEXE starts it.
            string trace = Run("/quiet");
            Assert.Contains("Monitor Service status : Stopped\n[SASD-Setup] Starting Monitor Service...\n[SASD-Setup] Monitor Service status : Running", trace);
            Assert.Equal("Running", Service);

            // The stub installer keeps an existing service file, so the second run finds the
            // service Running and does not start it.
            trace = Run("/quiet");
            Assert.Contains("Monitor Service status : Running", trace);
            Assert.DoesNotContain("Starting Monitor Service", trace);
        }
    }
}
