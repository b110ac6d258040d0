using System;
using System.Reflection;
using System.Threading;
using Utility;

namespace SyveVel
{
    // Record the database counters of every SQL Server instance in the registry ("MSSQL$<instance>:Databases",
    // "SQLServer:Databases" for the default instance), one row per database, every AgentPcInterval.
    class PcMsSqlBase : ThreadBase
    {
        private string subCategory;
        private TagName tagName;
        private PcHelper pcHelper;
        private CpuTimeReduction CTR = Parameters.CTR;

        public PcMsSqlBase(string category, TagName tagName)
            : base(MethodBase.GetCurrentMethod().DeclaringType.Name)
        {
            this.subCategory = category.Substring(category.IndexOf(':') + 1);
            this.tagName = tagName;
            this.pcHelper = new PcHelper(category, tagName.ToString());
        }

        protected override void Run()
        {
            DateTime UtcNow = new DateTime();
            DateTime lastExeTime = new DateTime();
            DateTime lastUpdateInstances = new DateTime();
            DateTime lastTime4CheckMonitorThread = new DateTime();
            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is started.", "", true);
                Thread.Sleep(Parameters.InitialDelay);

                pcHelper.SetNameMap(CTR);
                if (SelectiveDc.GetStatus(tagName, out bool changed, out bool enabled))
                {
                    pcHelper.SetMsSqlInstanceCounter(subCategory, CTR);
                }
                UtcNow = DateTime.UtcNow;
                lastExeTime = UtcNow;
                lastUpdateInstances = UtcNow;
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
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "MonitorA thread is stopped.", "", true);
                            break;
                        }
                        lastTime4CheckMonitorThread = UtcNow;
                    }

                    bool collect = SelectiveDc.GetStatus(tagName, out bool changed, out bool enabled);
                    if (changed)
                    {
                        if (collect)
                        {
                            pcHelper.SetMsSqlInstanceCounter(subCategory, CTR);
                        }
                        else
                        {
                            pcHelper.ReleaseMsSqlPerformanceCounters(CTR);
                        }
                        lastExeTime = UtcNow;
                        lastUpdateInstances = UtcNow;
                    }

                    if (collect)
                    {
                        if ((lastExeTime + Parameters.AgentPcInterval) <= UtcNow)
                        {
                            if (pcHelper.GetNumOfMsSqlInstances() > 0)
                            {
                                pcHelper.RecordMsSqlCounter(UtcNow, lastExeTime, CTR);
                            }
                            lastExeTime = UtcNow;
                        }

                        // New or removed instances and databases.
                        if ((lastUpdateInstances + Parameters.AgentUpdateMsSqlInstances) <= UtcNow)
                        {
                            pcHelper.SetMsSqlInstanceCounter(subCategory, CTR);
                            lastExeTime = UtcNow;
                            lastUpdateInstances = UtcNow;
                        }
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
                pcHelper.ReleaseMsSqlPerformanceCounters(CTR);
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
            }

            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is stopped.", "", true);
        }
    }
}
