/*
 * Runs a background thread that, after an initial delay, once per AgentResourceMonitorInterval
 * checks that the "DorvoZa" service is running and that the "SyveVel" service stays under fixed
 * limits: CPU 20%, memory 300 MB and disk 230 MB. A failed check stops the "SyveVel" service
 * through ServiceHelper. Exceeding the disk limit also deletes all files in DATA and TEMP, and in
 * the host folders when IsAgentlessDC is set. The CPU counter is kept in a field across passes and
 * disposed in Stop. CompileData ends its own loop once this thread is no longer running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Utility;

namespace SyveVel
{
    // Monitor the watchdog service and the agent's resource usage.
    class MonitorA : ThreadBase
    {
        /// <summary>
        /// The counter is passed by ref to GetProcessCpuPercent on each pass, so the same counter
        /// object is carried between passes. Stop disposes it.
        /// </summary>
        private PerformanceCounter cpuPercentCounter_agent;
        /// <summary>
        /// This holds the shared Parameters.CTR throttle, the same one CompileData uses.
        /// </summary>
        private CpuTimeReduction CTR = Parameters.CTR;

        public MonitorA()
            : base(MethodBase.GetCurrentMethod().DeclaringType.Name)
        {
            // Do nothing.
        }

        /// <summary>
        /// The base stop comes first, then the counter is disposed. Any exception is logged and not
        /// thrown.
        /// </summary>
        public override void Stop()
        {
            try
            {
                base.Stop();

                if (cpuPercentCounter_agent != null)
                {
                    cpuPercentCounter_agent.Dispose();
                }
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
            }
        }

        protected override void Run()
        {
            // Like CompileData, the timestamps start at MinValue, and the first check fires at
            // once if the startup block fails.
            DateTime UtcNow = new DateTime();
            DateTime lastExeTime = new DateTime();
            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is started.", "", true);
                Thread.Sleep(Parameters.InitialDelay);

                UtcNow = DateTime.UtcNow;
                lastExeTime = UtcNow;
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
            }

            while (true)
            {
                try
                {
                    if (stopFlag)
                    {
                        break;
                    }
                    else
                    {
                        UtcNow = DateTime.UtcNow;
                        // In each pass the watchdog check comes first and the resource check
                        // second, even when the first one has just asked to stop the service.
                        if ((lastExeTime + Parameters.AgentResourceMonitorInterval) <= UtcNow)
                        {
                            MonitorWatchdog();
                            MonitorAgent();
                            lastExeTime = UtcNow;
                        }
                        Thread.Sleep(Parameters.DefaultSleepTime);
                    }
                }
                catch (Exception x)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
                }
            }

            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is stopped.", "", true);
        }

        private void MonitorWatchdog()
        {
            try
            {
                // Any status other than Running, such as Stopped or StartPending, counts as a
                // failure.
                ServiceControllerStatus serviceStatus = ServiceHelper.GetServiceStatus("DorvoZa", "");
                if (serviceStatus != ServiceControllerStatus.Running)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Watchdog service (DorvoZa.exe) is not running. Stop this agent service (SyveVel.exe). Watchdog service status = " + serviceStatus.ToString() + ".", "", true);
                    // The service stops its own service, "SyveVel", through the service helper.
                    ServiceHelper.StopService("SyveVel", "");
                }
                else
                {
                    CTR.ReduceCpuTime();
                }
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);

                if (x.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Runs the three resource checks, logging each one that exceeds its limit, and stops the
        /// service only after all of them have run.
        /// </summary>
        private void MonitorAgent()
        {
            try
            {
                // In case the agent is not installed.
                CTR.ReduceCpuTime();

                // The checks are skipped only when the service is Stopped. Other states, such as
                // StartPending, are still checked.
                if (ServiceHelper.GetServiceStatus("SyveVel", "") != ServiceControllerStatus.Stopped)
                {
                    CTR.ReduceCpuTime();

                    // Check if any resource is excessive.
                    bool isWarning = false;

                    // CPU usage
                    float cpuPercent = PcHelper.GetProcessCpuPercent("SyveVel", ref cpuPercentCounter_agent);

                    CTR.ReduceCpuTime();

                    // The comparison is strict, so 20.0 exactly passes. The log formats with
                    // 0.###, so 23.45678 appears as 23.457.
                    if (cpuPercent > 20f)
                    {
                        isWarning = true;
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), String.Format("CPU usage threshold is exceeded (threshold = {0:0.###} < {1:0.###}).", 20f, cpuPercent), "", true);
                    }

                    // Memory
                    double memoryMB = PcHelper.GetProcessMemory("SyveVel", CTR) / 1024d / 1024d;

                    CTR.ReduceCpuTime();

                    // Bytes are divided by 1024 twice: 314,572,800 bytes is exactly 300 MB and
                    // does not trigger, while 300.5 MB does.
                    if (memoryMB > 300d)
                    {
                        isWarning = true;
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), String.Format("Memory threshold is exceeded (threshold = {0:0.##} < {1:0.##}).", 300d, memoryMB), "", true);
                    }

                    // Disk space for installed folder and root folder with exceptions.
                    List<string> excludedFolderNames = new List<string>();
                    // Only the last segment of the third-party folder path is added. It is passed
                    // as the exclusion list for the install-folder scan.
                    excludedFolderNames.Add(Path.GetFileName(LocalStorage.GetThirdPartyFolder()));
                    // The total is the install folder, less the exclusion, plus the whole root
                    // folder, both in MB. The root scan passes null for the exclusions.
                    double diskSpaceMB = FileHelper.GetDiskSpace(LocalStorage.GetInstallFolder(), "*.*", Parameters.CTR_Type2, excludedFolderNames, SearchOption.AllDirectories, true) / 1024d / 1024d;
                    diskSpaceMB += FileHelper.GetDiskSpace(LocalStorage.GetRootFolder(), "*.*", Parameters.CTR_Type2, null, SearchOption.AllDirectories, true) / 1024d / 1024d;

                    CTR.ReduceCpuTime();

                    // A disk excess both deletes files and sets isWarning, so the service is still
                    // stopped after the cleanup.
                    if (diskSpaceMB > 230d)
                    {
                        isWarning = true;
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), String.Format("Disk space threshold is exceeded (threshold = {0:0.##} < {1:0.##}).", 230d, diskSpaceMB), "", true);

                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "Delete all files in DATA and TEMP folder.", "", true);
                        FileHelper.DeleteAllFiles(LocalStorage.GetDataFolder(), "*", CTR);
                        FileHelper.DeleteAllFiles(LocalStorage.GetTempFolder(), "*", CTR);

                        // The host folders are cleared only when IsAgentlessDC is set.
                        if (Parameters.IsAgentlessDC)
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Delete all files in HOST_DATA and HOST_SHARE folders.", "", true);
                            FileHelper.DeleteAllFiles(LocalStorage.GetHostDataFolder(), "*", CTR);
                            FileHelper.DeleteAllFiles(LocalStorage.GetHostShareFolder(), "*", CTR);
                        }
                    }

                    CTR.ReduceCpuTime();

                    // Any one of the three excesses is enough to stop the service.
                    if (isWarning)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "Stop this agent service (SyveVel.exe).", "", true);
                        ServiceHelper.StopService("SyveVel", "");
                    }
                }

                CTR.ReduceCpuTime();
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);

                // An interrupt is rethrown to Run, whose loop catch logs it.
                if (x.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }
    }
}
