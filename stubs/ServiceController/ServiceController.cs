// Stand-in for the Windows Service Control Manager, as far as ServiceHelper uses it through
// System.ServiceProcess.ServiceController (Mono's throws NotImplementedException). Compiled into Utility.
// A service is registered under HKLM\SYSTEM\CurrentControlSet\Services\<name>: ImagePath (the .exe),
// DisplayName, and Environment (REG_MULTI_SZ "NAME=value", added to the service's environment, as on Windows).
// Start runs `mono-service -l:<lock> -n:<name> -d:<folder> <ImagePath>` (mono-service.exe in the background); the service is Running while the
// pid in its lock file (<temp>/<name>.scm.lock) lives; Stop sends it SIGTERM, which makes mono-service call OnStop.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace Utility
{
    public class ServiceController : IDisposable
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public string DisplayName
        {
            get { return (string)Registered().GetValue("DisplayName", ServiceName); }
        }

        private string LockFile
        {
            get { return Path.Combine(Path.GetTempPath(), ServiceName.ToLowerInvariant() + ".scm.lock"); }
        }

        private RegistryKey Registered()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + ServiceName);
            if (key == null || key.GetValue("ImagePath") == null)
            {
                throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
            }
            return key;
        }

        private int RunningPid()
        {
            int pid;
            if (File.Exists(LockFile) && int.TryParse(File.ReadAllText(LockFile).Trim(), out pid) && Directory.Exists("/proc/" + pid))
            {
                return pid;
            }
            return 0;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                Registered().Dispose();
                return RunningPid() != 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Refresh()
        {
        }

        public void Start()
        {
            using (RegistryKey key = Registered())
            {
                if (RunningPid() != 0) throw new InvalidOperationException("An instance of the service is already running.");
                string image = (string)key.GetValue("ImagePath");
                // As the mono-service script does, but through bash, which keeps ProgramFiles(x86) in the environment.
                string monoService = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "mono-service.exe");
                ProcessStartInfo psi = new ProcessStartInfo("bash", "-c 'exec mono \"$0\" \"$@\" </dev/null >/dev/null 2>&1 &' \"" + monoService
                    + "\" \"-l:" + LockFile + "\" \"-n:" + ServiceName + "\" \"-d:" + Path.GetDirectoryName(image) + "\" \"" + image + "\"");
                psi.UseShellExecute = false;
                foreach (string item in (key.GetValue("Environment") as string[]) ?? new string[0])
                {
                    int i = item.IndexOf('=');
                    if (i > 0) psi.EnvironmentVariables[item.Substring(0, i)] = item.Substring(i + 1);
                }
                File.Delete(LockFile);
                using (Process launcher = Process.Start(psi))
                {
                    launcher.WaitForExit();
                }
            }
        }

        public void Stop()
        {
            Registered().Dispose();
            int pid = RunningPid();
            if (pid == 0) throw new InvalidOperationException("The service " + ServiceName + " has not been started.");
            using (Process kill = Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false }))
            {
                kill.WaitForExit();
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end) throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public static ServiceController[] GetServices()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                if (key == null) return new ServiceController[0];
                return key.GetSubKeyNames()
                    .Where(name => { using (RegistryKey k = key.OpenSubKey(name)) return k != null && k.GetValue("ImagePath") != null; })
                    .Select(name => new ServiceController(name)).ToArray();
            }
        }

        public void Dispose()
        {
        }
    }
}
