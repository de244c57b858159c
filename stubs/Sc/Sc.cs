// Stand-in for Windows' sc.exe, "sdset" alone. For a service that the service-manager stand-in
// holds (a subkey of HKLM\SYSTEM\CurrentControlSet\Services) it keeps the security descriptor in
// the service's "Security" value and prints a SUCCESS line; else it prints a FAILED line.
using System;
using Microsoft.Win32;

namespace Sc
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3 || args[0] != "sdset")
            {
                Console.WriteLine("[SC] FAILED: only \"sdset <service> <descriptor>\" is served here");
                return 1;
            }
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + args[1], true))
            {
                if (service == null)
                {
                    Console.WriteLine("[SC] sdset " + args[1] + " FAILED: no such service");
                    return 1060;
                }
                service.SetValue("Security", args[2]);
            }
            Console.WriteLine("[SC] sdset " + args[1] + " SUCCESS");
            return 0;
        }
    }
}
