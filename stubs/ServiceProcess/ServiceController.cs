// Stand-in for the Windows service manager: the services are the folders under
// $WINSTUB_STATE/services (default ~/.winstub/services) that the sc.exe and net.exe stand-ins keep,
// each with a status file holding RUNNING or STOPPED and a start file.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        private readonly string folder;

        private ServiceController(string folder)
        {
            this.folder = folder;
        }

        private static string Services
        {
            get
            {
                string state = Environment.GetEnvironmentVariable("WINSTUB_STATE");
                if (string.IsNullOrEmpty(state))
                    state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".winstub");
                return Path.Combine(state, "services");
            }
        }

        public static ServiceController[] GetServices()
        {
            return Directory.Exists(Services)
                ? Directory.GetDirectories(Services).Select(d => new ServiceController(d)).ToArray()
                : new ServiceController[0];
        }

        public string ServiceName
        {
            get { return Path.GetFileName(folder); }
        }

        public ServiceControllerStatus Status
        {
            get { return Read("status") == "RUNNING" ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public void Stop()
        {
            if (Status != ServiceControllerStatus.Running)
                throw new InvalidOperationException("Cannot stop " + ServiceName + " service on computer '.'.");
            File.WriteAllText(Path.Combine(folder, "status"), "STOPPED\n");
        }

        public void Start()
        {
            if (Status == ServiceControllerStatus.Running || Read("start") == "disabled")
                throw new InvalidOperationException("Cannot start service " + ServiceName + " on computer '.'.");
            File.WriteAllText(Path.Combine(folder, "status"), "RUNNING\n");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        private string Read(string name)
        {
            string path = Path.Combine(folder, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
    }
}
