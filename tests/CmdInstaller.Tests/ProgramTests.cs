/*
 * Drives CmdInstaller end to end: each test may seed a client in the registry and a client folder,
 * starts stubs/run under bash, then checks the log it wrote and the registry, folders and service
 * state it left. The static constructor points every process at one fresh Mono registry, and the
 * instance constructor clears client keys, the service key, the drive folder and the client
 * folder, so each test starts with no client. SeedClient builds an existing install,
 * AssertInstalled checks a finished one, and Run returns only the log of its own run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace CmdInstaller.Tests
{
    /// <summary>
    /// Each test starts the program as the README does (stubs/run), against a Mono registry in a
    /// folder of the tests' own. They share the program's working folder, and xunit runs the
    /// tests of one class one at a time.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Relative key; callers prefix "Software" or "Software\\Wow6432Node", the two layouts
        /// setup.exe chooses between.
        /// </summary>
        const string ClientKey = "BigFix\\EnterpriseClient";
        /// <summary>
        /// The key that ServiceController and Sc open for the BESClient service.
        /// </summary>
        const string ServiceKey = "SYSTEM\\CurrentControlSet\\Services\\BESClient";
        /// <summary>
        /// The server a run without /root attaches to, as FreshInstallThenLeftAlone asserts.
        /// </summary>
        const string DefaultServer = "lab.bigfix.me";
        /// <summary>
        /// A server whose masthead the program finds, unlike unknown.example.com, which makes it
        /// fail.
        /// </summary>
        const string OtherServer = "second.example.com";
        // The drive folder that the program, and setup.exe after it, work in off Windows.
        const string Drive = "/:";
        const string WorkingFolder = Drive + "/temp";

        /// <summary>
        /// Static initializers run in textual order, so Root is set before ProgramVersion reads the
        /// built executable beneath it.
        /// </summary>
        static readonly string Root = FindRoot();
        static readonly string ClientFolder = Path.Combine(Path.GetTempPath(), "cmdinstaller-tests-client");
        /// <summary>
        /// Seeding this version makes a client look current; AssertInstalled expects setup.exe to
        /// report the same version.
        /// </summary>
        static readonly string ProgramVersion = AssemblyName.GetAssemblyName(Path.Combine(Root, "src/CmdInstaller/bin/Debug/net48/CmdInstaller.exe")).Version.ToString();

        static ProgramTests()
        {
            // Read by Mono on the first registry access, here and in every process the tests start.
            string registry = Path.Combine(Path.GetTempPath(), "cmdinstaller-tests-registry");
            // Removes keys left by an earlier test session so they cannot make a client look
            // installed.
            if (Directory.Exists(registry))
                Directory.Delete(registry, true);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        public ProgramTests()
        {
            // With false, a missing key is not an error; deleting Wow6432Node also resets the
            // 64-bit detection, which depends only on that key existing.
            foreach (string key in new[] { "Software\\BigFix", "Software\\Wow6432Node", ServiceKey })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            foreach (string folder in new[] { Drive, ClientFolder })
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void HealthyClientIsLeftAlone()
        {
            // Current version, executable present and service running: nothing to reinstall.
            SeedClient("Software", ProgramVersion, DefaultServer, true);

            string log = Run();

            Assert.Contains("BESClient Service Exists", log);
            Assert.Contains("Do NOT Trigger Installer", log);
            // No "Extraction" line means the embedded installer was never exported.
            Assert.DoesNotContain("Extraction", log);
        }

        [Fact]
        public void FreshInstallThenLeftAlone()
        {
            string log = Run();

            Assert.Contains("BES Not installed, trigger install", log);
            // No client existed, so no ACL reset is expected before install.
            Assert.DoesNotContain("Reseting ACL's", log);
            Assert.Contains("Installation completed", log);
            AssertInstalled("Software", DefaultServer);
            // The first run made the subfolder and logged there; the exported files are gone.
            Assert.Equal(new[] { WorkingFolder + "/BESClientInstallTEMP/log.txt" }, Directory.GetFiles(WorkingFolder, "*", SearchOption.AllDirectories));

            // Second run: the program now logs straight in WorkingFolder rather than the
            // subfolder.
            log = Run();

            Assert.Contains("Do NOT Trigger Installer", log);
            Assert.True(File.Exists(WorkingFolder + "/log.txt"));
        }

        /// <summary>
        /// Cases: an older version, an empty version, and a current version with BESClient.exe
        /// missing.
        /// </summary>
        [Theory]
        [InlineData("0.9.0.0", true, "Invalid version installed, trigger install")]
        [InlineData("", true, "Invalid version registry value, trigger install")]
        [InlineData(null, false, "Installation is corrupted, trigger install")]
        public void StaleOrBrokenClientIsReinstalled(string version, bool withExe, string reason)
        {
            // Null seeds the current version, so only the missing executable can cause the
            // reinstall.
            SeedClient("Software", version ?? ProgramVersion, DefaultServer, withExe);

            string log = Run();

            Assert.Contains(reason, log);
            AssertInstalled("Software", DefaultServer);
        }

        [Fact]
        public void ForceInstallsOverAHealthyClient()
        {
            SeedClient("Software", ProgramVersion, DefaultServer, true);

            string log = Run("/force");

            Assert.Contains("User forcing installation", log);
            Assert.Contains("ACL Update Successful", log);
            AssertInstalled("Software", DefaultServer);
        }

        [Fact]
        public void RootPicksTheServersMasthead()
        {
            // With no masthead for the server, the run stops before setup.exe writes any client
            // key.
            string log = Run("/root=unknown.example.com");

            Assert.Contains("Unable to locate resource unknown.example.com.afxm", log);
            Assert.Contains("Unable to proceed", log);
            Assert.Null(Registry.LocalMachine.OpenSubKey("Software\\" + ClientKey));

            Run("/root=" + OtherServer);

            AssertInstalled("Software", OtherServer);
        }

        [Fact]
        public void SixtyFourBitLayoutIsWrittenAndRead()
        {
            // An empty Wow6432Node key is enough for both the program and setup.exe to take the
            // 64-bit layout.
            Registry.LocalMachine.CreateSubKey("Software\\Wow6432Node").Close();

            Assert.Contains("Found a 64 bit endpoint.", Run());
            AssertInstalled("Software\\Wow6432Node", DefaultServer);
            // Nothing is written to the 32-bit location on a 64-bit endpoint.
            Assert.Null(Registry.LocalMachine.OpenSubKey("Software\\" + ClientKey));

            // The second run finds the client under Wow6432Node and leaves it alone.
            Assert.Contains("Do NOT Trigger Installer", Run());
        }

        [Theory]
        [InlineData("Running")]
        [InlineData("Stopped")]
        public void OtherServerSwapsTheMasthead(string status)
        {
            SeedClient("Software", ProgramVersion, DefaultServer, true);
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(ServiceKey, true))
                service.SetValue("Status", status);
            // A nested folder under __BESData checks that the whole data tree is removed.
            Directory.CreateDirectory(Path.Combine(ClientFolder, "__BESData/site"));

            string log = Run("/root=" + OtherServer);

            Assert.Contains("ACL Update Successful", log);
            Assert.Contains("Service Stop Successful", log);
            Assert.Contains("Service Start Successful", log);
            // The swap must not run the installer.
            Assert.DoesNotContain("Waiting for Installation Exit", log);
            Assert.Equal(OtherServer, File.ReadAllText(Path.Combine(ClientFolder, "ActionSite.afxm")).Trim());
            Assert.False(Directory.Exists(Path.Combine(ClientFolder, "__BESData")));
            // Whichever status was seeded, the service must end up running.
            Assert.Equal("Running", ServiceValue("Status"));
        }

        [Theory]
        [InlineData(true, "unknown.example.com", "Overwriting existing masthead Failed")]
        [InlineData(false, OtherServer, "Service Does Not Exist")]
        public void FailedSwapLeavesTheClientsData(bool withService, string server, string failure)
        {
            SeedClient("Software", ProgramVersion, DefaultServer, true);
            Directory.CreateDirectory(Path.Combine(ClientFolder, "__BESData"));
            // Without the service subkey, the swap fails at the service step instead of the
            // masthead step.
            if (!withService)
                Registry.LocalMachine.DeleteSubKeyTree(ServiceKey);

            string log = Run("/root=" + server);

            Assert.Contains(failure, log);
            // The seeded client had no ActionSite.afxm, so its absence shows no masthead was
            // written.
            Assert.False(File.Exists(Path.Combine(ClientFolder, "ActionSite.afxm")));
            // A failed swap keeps the client's data.
            Assert.True(Directory.Exists(Path.Combine(ClientFolder, "__BESData")));
        }

        /// <summary>Asserts what setup.exe leaves: the client of the program's version, attached to the server.</summary>
        static void AssertInstalled(string software, string server)
        {
            using (RegistryKey client = Registry.LocalMachine.OpenSubKey(software + "\\" + ClientKey))
            using (RegistryKey options = client.OpenSubKey("GlobalOptions"))
            {
                Assert.Equal(ProgramVersion, client.GetValue("Version"));
                Assert.Equal(server, options.GetValue("ServerName"));
                // setup.exe writes a Windows path; the backslashes are swapped so the folder can
                // be opened on this platform.
                string folder = ((string)client.GetValue("EnterpriseClientFolder")).Replace('\\', '/');
                Assert.True(File.Exists(folder + "/BESClient.exe"));
                Assert.Equal(server, File.ReadAllText(folder + "/ActionSite.afxm").Trim());
            }
            Assert.Equal("Running", ServiceValue("Status"));
        }

        static object ServiceValue(string name)
        {
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(ServiceKey))
                return service.GetValue(name);
        }

        static void SeedClient(string software, string version, string server, bool withExe)
        {
            Directory.CreateDirectory(ClientFolder);
            if (withExe)
                File.WriteAllText(Path.Combine(ClientFolder, "BESClient.exe"), "client");
            using (RegistryKey client = Registry.LocalMachine.CreateSubKey(software + "\\" + ClientKey))
            {
                client.SetValue("Version", version);
                client.SetValue("EnterpriseClientFolder", ClientFolder);
                using (RegistryKey options = client.CreateSubKey("GlobalOptions"))
                    options.SetValue("ServerName", server);
            }
            using (RegistryKey service = Registry.LocalMachine.CreateSubKey(ServiceKey))
            {
                service.SetValue("ServiceName", "BESClient");
                service.SetValue("Status", "Running");
            }
        }

        /// <summary>Runs stubs/run with the arguments and returns what this run logged.</summary>
        static string Run(params string[] args)
        {
            // The program logs in either place, depending on whether it made the subfolder.
            string[] logs = { WorkingFolder + "/log.txt", WorkingFolder + "/BESClientInstallTEMP/log.txt" };
            foreach (string log in logs)
            {
                if (File.Exists(log))
                    File.Delete(log);
            }
            // Arguments are joined with spaces, so none may contain a space.
            ProcessStartInfo start = new ProcessStartInfo("bash", "stubs/run " + string.Join(" ", args));
            start.WorkingDirectory = Root;
            start.UseShellExecute = false;
            using (Process program = Process.Start(start))
            {
                program.WaitForExit();
                // Even runs that fail, such as an unknown /root, are expected to exit with 0.
                Assert.Equal(0, program.ExitCode);
            }
            // Both logs were deleted first, so the one found is this run's; if neither exists,
            // ReadAllText gets null and throws.
            return File.ReadAllText(Array.Find(logs, File.Exists));
        }

        static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries to the first folder holding stubs/run; past the
            // file-system root the folder becomes null and Path.Combine throws.
            while (!File.Exists(Path.Combine(folder, "stubs/run")))
                folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }
}
