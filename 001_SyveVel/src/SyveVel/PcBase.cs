using System;
using System.Reflection;
using System.Threading;
using Utility;

namespace SyveVel
{
    // Record one performance counter category, one row per instance, every AgentPcInterval.
    class PcBase : ThreadBase
    {
        private string category;
        private TagName tagName;
        private PcHelper pcHelper;
        private bool categoryExists;
        private CpuTimeReduction CTR = Parameters.CTR;

        public PcBase(string category, TagName tagName)
            : base(MethodBase.GetCurrentMethod().DeclaringType.Name)
        {
            this.category = category;
            this.tagName = tagName;
            this.pcHelper = new PcHelper(category, tagName.ToString());
        }

        protected override void Run()
        {
            DateTime UtcNow = new DateTime();
            DateTime lastExeTime = new DateTime();
            DateTime lastTime4CheckMonitorThread = new DateTime();
            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is started. Category = " + category + ".", "", true);
                Thread.Sleep(Parameters.InitialDelay);

                if (SelectiveDc.GetStatus(tagName, out bool changed, out bool enabled))
                {
                    Initialize();
                }
                UtcNow = DateTime.UtcNow;
                lastExeTime = UtcNow;
                lastTime4CheckMonitorThread = UtcNow;
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
            }

            while (!stopFlag)
            {
                try
                {
                    UtcNow = DateTime.UtcNow;
                    if ((lastTime4CheckMonitorThread + Parameters.CheckMonitorThreadInteral) <= UtcNow)
                    {
                        if (!SyveVelService.IsMonitorThreadRunning())
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "MonitorA thread is stopped. Category = " + category + ".", "", true);
                            break;
                        }
                        lastTime4CheckMonitorThread = UtcNow;
                    }

                    bool collect = SelectiveDc.GetStatus(tagName, out bool changed, out bool enabled);
                    if (changed)
                    {
                        if (collect)
                        {
                            Initialize();
                        }
                        else
                        {
                            pcHelper.ReleasePerformanceCounters(CTR);
                        }
                        lastExeTime = UtcNow;
                    }

                    if (collect && (lastExeTime + Parameters.AgentPcInterval) <= UtcNow)
                    {
                        Record(UtcNow, lastExeTime);
                        lastExeTime = UtcNow;
                    }

                    Thread.Sleep(Parameters.DefaultSleepTime);
                }
                catch (Exception x)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
                }
            }

            try
            {
                pcHelper.ReleasePerformanceCounters(CTR);
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
            }

            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is stopped. Category = " + category + ".", "", true);
        }

        // Create the counters of all instances (SetInstanceCounter releases the old ones first).
        private void Initialize()
        {
            try
            {
                string actualCategoryName = "";
                Exception ex = new Exception();
                categoryExists = PcHelper.TryToGetInstanceNames(PerformanceDataHelper.GetLocalizedName(category, ""),
                    category, ref actualCategoryName, false, ref ex, CTR) != null;

                pcHelper.SetNameMap(CTR);
                pcHelper.SetInstanceCounter(CTR);

                if (category == "Memory")
                {
                    pcHelper.GetTotalMemorySize(CTR);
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

        private void Record(DateTime currTime, DateTime prevTime)
        {
            try
            {
                switch (category)
                {
                    case "Network Interface":
                        pcHelper.RecordNetworkInterfaceCounter(currTime, prevTime, CTR);
                        break;
                    case "LogicalDisk":
                        pcHelper.GetDriveTotalSize(CTR);
                        pcHelper.RecordLogicalDiskCounter(currTime, prevTime, CTR);
                        break;
                    case "Memory":
                        pcHelper.RecordMemoryCounter(currTime, prevTime, CTR);
                        break;
                    case "Hyper-V Virtual Storage Device":
                        pcHelper.RecordVirtualStorageDevice(currTime, prevTime, CTR);
                        break;
                    default:
                        pcHelper.RecordCounter(currTime, prevTime, CTR);
                        break;
                }

                // New instances (a new NIC, disk or virtual machine) are recorded from the next time on.
                // SMB Server Shares records _Total only.
                if (categoryExists && tagName != TagName.SMB_SERVER_SHARES_DATA)
                {
                    pcHelper.AddNewInstances(CTR);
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
    }
}
