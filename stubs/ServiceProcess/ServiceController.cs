// Stand-in for the Windows service control manager's System.ServiceProcess, for running SetupEXE
// under Mono: each service is a file $STUB_ROOT/services/<ServiceName> that holds its status name.
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        static string Folder => Path.Combine(Environment.GetEnvironmentVariable("STUB_ROOT") ?? "", "services");

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        /// <summary>
        /// Read afresh on each access, while the real Status is cached until Refresh is called.
        /// </summary>
        public ServiceControllerStatus Status =>
            (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(Path.Combine(Folder, ServiceName)));

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(Folder))
                return new ServiceController[0];
            return Directory.GetFiles(Folder).Select(file => new ServiceController(Path.GetFileName(file))).ToArray();
        }

        public void Start()
        {
            // Sets Running at once, even for an unknown or already running service, where the real
            // Start throws InvalidOperationException.
            File.WriteAllText(Path.Combine(Folder, ServiceName), ServiceControllerStatus.Running.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException("The service did not reach the status " + desiredStatus + ".");
                Thread.Sleep(250);
            }
        }
    }
}
