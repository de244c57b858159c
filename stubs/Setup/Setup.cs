// Stand-in for the management client's installer, built as setup.exe and embedded in CmdInstaller
// off Windows. A plain install of what CmdInstaller reads back: the client key (Version = this
// installer's version, EnterpriseClientFolder, GlobalOptions\ServerName = the server named in the
// masthead.afxm beside it), the client folder with BESClient.exe and ActionSite.afxm, and the
// BESClient service, running, as the service-manager stand-in keeps it.
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Setup
{
    class Program
    {
        static void Main(string[] args)
        {
            string masthead = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\masthead.afxm";
            string software = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node") != null ? "Software\\Wow6432Node" : "Software";
            string clientFolder = Directory.GetCurrentDirectory().Substring(0, 1) + ":\\Program Files\\BigFix Enterprise\\BES Client";

            Directory.CreateDirectory(clientFolder);
            File.WriteAllText(clientFolder + "\\BESClient.exe", "Stand-in for the management client's executable.");
            File.Copy(masthead, clientFolder + "\\ActionSite.afxm", true);

            using (RegistryKey client = Registry.LocalMachine.CreateSubKey(software + "\\BigFix\\EnterpriseClient"))
            {
                client.SetValue("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                client.SetValue("EnterpriseClientFolder", clientFolder);
                using (RegistryKey options = client.CreateSubKey("GlobalOptions"))
                    options.SetValue("ServerName", File.ReadAllText(masthead).Trim());
            }
            using (RegistryKey service = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\BESClient"))
            {
                service.SetValue("ServiceName", "BESClient");
                service.SetValue("Status", "Running");
            }
        }
    }
}
