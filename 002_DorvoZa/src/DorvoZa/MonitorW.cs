namespace DorvoZa
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Threading;
    using System.Diagnostics;
    using Parameters = Utility.Parameters;
    using MultipleFileAccess = Utility.MultipleFileAccess;
    using Logger = Utility.Logger;
    using Util = Utility.Util;
    using ServiceHelper = Utility.ServiceHelper;
    using PcHelper = Utility.PcHelper;
    using FileHelper = Utility.FileHelper;
    using LocalStorage = Utility.LocalStorage;
    using CpuTimeReduction = Utility.CpuTimeReduction;
    using ThreadBase = Utility.ThreadBase;

    class MonitorW : ThreadBase
    {
        #region fields and properties

        private PerformanceCounter cpuPercentCounter_agent;
        private PerformanceCounter cpuPercentCounter_watchdog;

        public static volatile int AgentStopCount = 0;
        public static volatile bool StopMonitoringAgent = false;

        public static bool SleepMonitoring = false;
        private DateTime previousTime_thresholdExceeded = DateTime.UtcNow;
        private DateTime SleepStartTime = DateTime.UtcNow;
        private CpuTimeReduction CTR = Parameters.CTR;

        #endregion

        public MonitorW() : base(MethodInfo.GetCurrentMethod().DeclaringType.Name)
        {
        }

        public override void Stop()
        {
            try
            {
                base.Stop();

                if (cpuPercentCounter_agent != null)
                {
                    cpuPercentCounter_agent.Dispose();
                }

                if (cpuPercentCounter_watchdog != null)
                {
                    cpuPercentCounter_watchdog.Dispose();
                }

            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(x));
            }
        }

        protected override void Run()
        {
            DateTime now = default(DateTime);
            DateTime previousTime = default(DateTime);

            try
            {
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Thread is started.");

                Thread.Sleep(Parameters.InitialDelay);
                now = DateTime.UtcNow;
                previousTime = now;
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(x));
            }

            while (true)
            {
                try
                {
                    if (stopFlag == true)
                    {
                        break;
                    }

                    now = DateTime.UtcNow;

                    if (previousTime + Parameters.WatchdogResourceMonitorInterval <= now)
                    {
                        MonitorAgent();
                        Util.CheckMemory("After MonitorW.MonitorAgent()");

                        MonitorWatchdog();
                        Util.CheckMemory("After MonitorW.MonitorWatchdog()");

                        previousTime = now;
                    }

                    Thread.Sleep(Parameters.DefaultSleepTime);
                }
                catch (Exception x)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(x));
                }
            }

            Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Thread is stopped.");
        }

        private void MonitorAgent()
        {
            try
            {
                if (StopMonitoringAgent == true)
                {
                    return;
                }

                ServiceControllerStatus status = ServiceHelper.GetServiceStatus("SyveVel");
                if (AgentStopCount >= 5 && status == ServiceControllerStatus.Stopped)
                {
                    return;
                }

                if (SleepMonitoring == true)
                {
                    if (SleepStartTime + Parameters.WatchdogAgentSleepTime <= DateTime.UtcNow)
                    {
                        SleepMonitoring = false;
                        Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Done with sleeping.");
                    }
                    else
                    {
                        return;
                    }
                }

                MethodBase method = MethodInfo.GetCurrentMethod();
                ServiceHelper.StartService("SyveVel", method.DeclaringType.Name + "." + method.Name + "()");
                CTR.ReduceCpuTime();

                status = ServiceHelper.GetServiceStatus("SyveVel");
                if (status != ServiceControllerStatus.Stopped)
                {
                    CTR.ReduceCpuTime();

                    bool isThresholdExceeded = false;

                    float cpuPercent = PcHelper.GetProcessCpuPercent("SyveVel", ref cpuPercentCounter_agent);
                    CTR.ReduceCpuTime();

                    if (cpuPercent > 20f)
                    {
                        isThresholdExceeded = true;
                        Logger.WriteLine(MethodInfo.GetCurrentMethod(), string.Format("CPU usage threshold is exceeded (threshold = {0:0.###} < {1:0.###}).", 20f, cpuPercent));
                    }

                    double memoryMB = PcHelper.GetProcessMemory("SyveVel", CTR) / 1024.0 / 1024.0;
                    CTR.ReduceCpuTime();

                    if (memoryMB > 300.0)
                    {
                        isThresholdExceeded = true;
                        Logger.WriteLine(MethodInfo.GetCurrentMethod(), string.Format("Memory threshold is exceeded (threshold = {0:0.##} < {1:0.##}).", 300.0, memoryMB));
                    }

                    List<string> excludedFolderNames = new List<string>()
                    {
                        Path.GetFileName(LocalStorage.GetThirdPartyFolder())
                    };

                    double diskSpaceMB = FileHelper.GetDiskSpace(LocalStorage.GetInstallFolder(), "*.*", Parameters.CTR_Type2, excludedFolderNames) / 1024.0 / 1024.0;
                    diskSpaceMB += FileHelper.GetDiskSpace(LocalStorage.GetRootFolder(), "*.*", Parameters.CTR_Type2, null) / 1024.0 / 1024.0;
                    CTR.ReduceCpuTime();

                    if (diskSpaceMB > 230.0)
                    {
                        isThresholdExceeded = true;
                        Logger.WriteLine(MethodInfo.GetCurrentMethod(), string.Format("Disk space threshold is exceeded (threshold = {0:0.##} < {1:0.##}).", 230.0, diskSpaceMB));
                        Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Delete all files in DATA and TEMP folder.");

                        FileHelper.DeleteAllFiles(LocalStorage.GetDataFolder(), "*", CTR);
                        FileHelper.DeleteAllFiles(LocalStorage.GetScratchFolder(), "*", CTR);
                        FileHelper.DeleteAllFiles(LocalStorage.GetTempFolder(), "*", CTR);

                        if (Parameters.IsAgentlessDC == true)
                        {
                            Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Delete all files in HOST_DATA and HOST_SHARE folders.");
                            FileHelper.DeleteAllFiles(LocalStorage.GetHostDataFolder(), "*", CTR);
                            FileHelper.DeleteAllFiles(LocalStorage.GetHostScratchFolder(), "*", CTR);
                            FileHelper.DeleteAllFiles(LocalStorage.GetHostShareFolder(), "*", CTR);
                        }
                    }

                    if (Parameters.IsAgentlessDC == true)
                    {
                        CheckLinuxLogFiles(CTR);
                    }
                    CTR.ReduceCpuTime();

                    if (isThresholdExceeded == true)
                    {
                        if (previousTime_thresholdExceeded + Parameters.ClearStopCountInterval <= DateTime.UtcNow)
                        {
                            previousTime_thresholdExceeded = DateTime.UtcNow;
                            AgentStopCount = 0;
                        }

                        AgentStopCount++;

                        Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Stop the agent service (SyveVel.exe). Agent stop count = " + AgentStopCount + ".");
                        Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Sleep for " + Parameters.WatchdogAgentSleepTime.TotalMinutes + " min.");
                        ServiceHelper.StopService("SyveVel");
                        SleepMonitoring = true;
                        SleepStartTime = DateTime.UtcNow;
                    }
                }
                CTR.ReduceCpuTime();
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(x));
                if (x.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

        private void MonitorWatchdog()
        {
            try
            {
                ServiceControllerStatus status_Watchdog = ServiceHelper.GetServiceStatus("DorvoZa");

                if (status_Watchdog != ServiceControllerStatus.Stopped)
                {
                    CTR.ReduceCpuTime();

                    bool isThresholdExceeded = false;

                    float cpuPercent = PcHelper.GetProcessCpuPercent("DorvoZa", ref cpuPercentCounter_watchdog);
                    CTR.ReduceCpuTime();

                    if (cpuPercent > 20f)
                    {
                        isThresholdExceeded = true;
                        Logger.WriteLine(MethodInfo.GetCurrentMethod(), string.Format("CPU usage threshold is exceeded (threshold = {0:0.###} < {1:0.###}).", 20f, cpuPercent));
                    }

                    double memoryMB = PcHelper.GetProcessMemory("DorvoZa", CTR) / 1024.0 / 1024.0;
                    CTR.ReduceCpuTime();

                    if (memoryMB > 300.0)
                    {
                        isThresholdExceeded = true;
                        Logger.WriteLine(MethodInfo.GetCurrentMethod(), string.Format("Memory threshold is exceeded (threshold = {0:0.##} < {1:0.##}).", 300.0, memoryMB));
                    }
                    CTR.ReduceCpuTime();

                    if (isThresholdExceeded == true)
                    {
                        Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Stop this watchdog service (DorvoZa.exe).");
                        DataTransfer.SendLogImmediately(Parameters.UploadURL, Parameters.SystemKey, Parameters.AccountId, CTR, 1, Parameters.CurlWaitingTime);
                        ServiceHelper.StopService("DorvoZa");
                    }
                }
                CTR.ReduceCpuTime();
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(x));
                if (x.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Deletes all log files in the LINUX folder except the last one in name order, keeping the backup log file.
        /// </summary>
        public void CheckLinuxLogFiles(CpuTimeReduction CTR)
        {
            try
            {
                DirectoryInfo linuxDir = new DirectoryInfo(LocalStorage.GetLinuxFolder());
                FileInfo[] log_files = linuxDir.GetFiles("log_*");
                CTR.ReduceCpuTime();

                SortedDictionary<string, int> sortedDict_logfile_size = new SortedDictionary<string, int>();

                foreach (FileInfo fi in log_files)
                {
                    CTR.ReduceCpuTime();

                    if ((fi.Exists == true) && (fi.Name != "log_backup.txt"))
                    {
                        sortedDict_logfile_size[fi.FullName] = 0;
                    }
                }

                if (sortedDict_logfile_size.Count > 1)
                {
                    int count = 0;
                    foreach (string k in sortedDict_logfile_size.Keys)
                    {
                        CTR.ReduceCpuTime();

                        count++;
                        if (count < sortedDict_logfile_size.Keys.Count)
                        {
                            FileHelper.DeleteFile(k);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(x));
                if (x.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

    }
}
