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
        const string ClientKey = "BigFix\\EnterpriseClient";
        const string ServiceKey = "SYSTEM\\CurrentControlSet\\Services\\BESClient";
        const string DefaultServer = "lab.bigfix.me";
        const string WorkingFolder = "/:/temp";

        static readonly string Root = FindRoot();
        static readonly string ClientFolder = Path.Combine(Path.GetTempPath(), "cmdinstaller-tests-client");
        static readonly string ProgramVersion = AssemblyName.GetAssemblyName(Path.Combine(Root, "src/CmdInstaller/bin/Debug/net48/CmdInstaller.exe")).Version.ToString();

        static ProgramTests()
        {
            // Read by Mono on the first registry access, here and in every process the tests start.
            string registry = Path.Combine(Path.GetTempPath(), "cmdinstaller-tests-registry");
            if (Directory.Exists(registry))
                Directory.Delete(registry, true);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        public ProgramTests()
        {
            foreach (string key in new[] { "Software\\BigFix", "Software\\Wow6432Node", ServiceKey })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            foreach (string folder in new[] { WorkingFolder, ClientFolder })
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void HealthyClientIsLeftAlone()
        {
            SeedClient("Software", ProgramVersion, DefaultServer, true);

            string log = Run();

            Assert.Contains("BESClient Service Exists", log);
            Assert.Contains("Do NOT Trigger Installer", log);
            Assert.DoesNotContain("Extraction", log);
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
            string[] logs = { WorkingFolder + "/log.txt", WorkingFolder + "/BESClientInstallTEMP/log.txt" };
            foreach (string log in logs)
            {
                if (File.Exists(log))
                    File.Delete(log);
            }
            ProcessStartInfo start = new ProcessStartInfo("bash", "stubs/run " + string.Join(" ", args));
            start.WorkingDirectory = Root;
            start.UseShellExecute = false;
            using (Process program = Process.Start(start))
            {
                program.WaitForExit();
                Assert.Equal(0, program.ExitCode);
            }
            return File.ReadAllText(Array.Find(logs, File.Exists));
        }

        static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "stubs/run")))
                folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }
}
