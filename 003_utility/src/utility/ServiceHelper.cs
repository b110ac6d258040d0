using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Utility
{
    public static class ServiceHelper
    {
        private static readonly TimeSpan WaitingTime = TimeSpan.FromMinutes(1);

        /// <summary>The service's status; Stopped when it cannot be read (e.g. the service does not exist).</summary>
        public static ServiceControllerStatus GetServiceStatus(string serviceName, string processName = "")
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    return sc.Status;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Service = " + serviceName + ". " + Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
            return ServiceControllerStatus.Stopped;
        }

        /// <summary>Stops the service; when it does not stop in time, kills the processes named processName.</summary>
        public static bool StopService(string serviceName, string processName = "")
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    if (sc.Status == ServiceControllerStatus.Stopped) return true;
                    sc.Stop();
                    try
                    {
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, WaitingTime);
                        return true;
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "The service did not stop in time. Service = " + serviceName + ".", "", true);
                        if (processName == "") return false;
                        foreach (Process process in Process.GetProcessesByName(processName))
                        {
                            ProcessHelper.KillProcess(process, processName);
                        }
                        sc.Refresh();
                        return sc.Status == ServiceControllerStatus.Stopped;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Service = " + serviceName + ". " + Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
            return false;
        }

        public static bool StartService(string serviceName, string caller = "")
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    if (sc.Status == ServiceControllerStatus.Running) return true;
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Starting the service, " + serviceName + ". Caller = " + caller + ".", "", true);
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, WaitingTime);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Service = " + serviceName + ". " + Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
            return false;
        }

        public static bool DoesServiceExist(string serviceName, out ServiceControllerStatus status)
        {
            status = ServiceControllerStatus.Stopped;
            foreach (ServiceController sc in ServiceController.GetServices())
            {
                if (string.Equals(sc.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase))
                {
                    status = sc.Status;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Name, DisplayName and State of each service, for when WMI has none.</summary>
        public static JArray GetServicesData(CpuTimeReduction CTR)
        {
            JArray services = new JArray();
            try
            {
                foreach (ServiceController sc in ServiceController.GetServices())
                {
                    CTR.ReduceCpuTime();
                    JObject service = new JObject();
                    service["Name"] = sc.ServiceName;
                    service["DisplayName"] = sc.DisplayName;
                    service["State"] = sc.Status.ToString();
                    services.Add(service);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
            return services;
        }
    }
}
