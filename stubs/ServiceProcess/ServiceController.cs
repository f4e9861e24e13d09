// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceController), which
// these machines lack: Mono's throws NotImplementedException. Compiled into the tray in place of the
// framework's System.ServiceProcess; only the members that the tray calls. It knows the services
// listed under HKLM\SYSTEM\CurrentControlSet\Services and keeps each one's state in its subkey's
// Status value (Stopped when absent). Mono's registry keeps key names in lower case, so a subkey's
// ServiceName value, where present, gives the name. It starts no process.
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    internal enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused
    }

    internal class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    internal class ServiceController : IDisposable
    {
        private const string ServicesRegKey = @"SYSTEM\CurrentControlSet\Services";

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey($@"{ServicesRegKey}\{ServiceName}"))
                {
                    var status = key?.GetValue("Status")?.ToString();
                    return status == null ? ServiceControllerStatus.Stopped : (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), status);
                }
            }
        }

        public static ServiceController[] GetServices()
        {
            using (var services = Registry.LocalMachine.OpenSubKey(ServicesRegKey))
            {
                return (services?.GetSubKeyNames() ?? new string[0])
                    .Select(name => new ServiceController((string)services.OpenSubKey(name).GetValue("ServiceName") ?? name))
                    .ToArray();
            }
        }

        public void Start()
        {
            SetValue("Status", ServiceControllerStatus.Running.ToString());
        }

        public void Stop()
        {
            SetValue("Status", ServiceControllerStatus.Stopped.ToString());
        }

        public void ExecuteCommand(int command)
        {
            SetValue("LastCommand", command);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now >= end)
                {
                    throw new TimeoutException($"Service {ServiceName} did not reach {desiredStatus} in {timeout}");
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
        }

        private void SetValue(string name, object value)
        {
            using (var key = Registry.LocalMachine.OpenSubKey($@"{ServicesRegKey}\{ServiceName}", true))
            {
                if (key == null)
                {
                    throw new InvalidOperationException($"Service {ServiceName} was not found");
                }
                key.SetValue(name, value);
            }
        }
    }
}
