// Stand-in for Windows' service manager (System.ServiceProcess), compiled into CmdInstaller off
// Windows instead of System.ServiceProcess.dll; only the members that Program.cs calls.
// A service is a subkey of HKLM\SYSTEM\CurrentControlSet\Services. Mono's registry folds key names
// to lower case, so the subkey keeps the service's name in its "ServiceName" value, and its state
// in "Status" ("Running" or "Stopped").
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        const string ServicesKey = "SYSTEM\\CurrentControlSet\\Services";

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public static ServiceController[] GetServices()
        {
            List<ServiceController> services = new List<ServiceController>();
            using (RegistryKey servicesKey = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                if (servicesKey == null)
                    return services.ToArray();
                foreach (string subKey in servicesKey.GetSubKeyNames())
                {
                    using (RegistryKey service = servicesKey.OpenSubKey(subKey))
                        services.Add(new ServiceController((string)service.GetValue("ServiceName", subKey)));
                }
            }
            return services.ToArray();
        }

        public void Start()
        {
            if (Status == ServiceControllerStatus.Running)
                throw new InvalidOperationException("Cannot start service " + ServiceName + ": it is already running.");
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            if (Status == ServiceControllerStatus.Stopped)
                throw new InvalidOperationException("Cannot stop service " + ServiceName + ": it is not started.");
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now >= deadline)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey service = OpenService(false))
                    return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), (string)service.GetValue("Status", "Stopped"));
            }
        }

        // Holds no handle: the state is read from the registry on each call.
        public void Dispose()
        {
        }

        void SetStatus(ServiceControllerStatus status)
        {
            using (RegistryKey service = OpenService(true))
                service.SetValue("Status", status.ToString());
        }

        RegistryKey OpenService(bool writable)
        {
            RegistryKey service = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + ServiceName, writable);
            if (service == null)
                throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
            return service;
        }
    }
}
