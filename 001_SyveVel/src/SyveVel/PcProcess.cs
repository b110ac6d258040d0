using System;
using System.Reflection;
using System.Threading;
using Utility;

namespace SyveVel
{
    // Record the Process category, one row per running process, every AgentPcInterval.
    class PcProcess : ThreadBase
    {
        private TagName tagName;
        private PcHelper pcHelper;
        private CpuTimeReduction CTR = Parameters.CTR;

        public PcProcess(string category, TagName tagName)
            : base(MethodBase.GetCurrentMethod().DeclaringType.Name)
        {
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
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is started.", "", true);
                Thread.Sleep(Parameters.InitialDelay);

                pcHelper.SetNameMap(CTR);
                if (SelectiveDc.GetStatus(tagName, out bool changed, out bool enabled))
                {
                    pcHelper.SetInstanceCounter(CTR);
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
                            pcHelper.SetInstanceCounter(CTR);
                        }
                        else
                        {
                            pcHelper.ReleasePerformanceCounters(CTR);
                        }
                        lastExeTime = UtcNow;
                    }

                    if (collect && (lastExeTime + Parameters.AgentPcInterval) <= UtcNow)
                    {
                        // Ended processes are dropped by RecordProcessCounter; new ones are recorded from the next time on.
                        pcHelper.RecordProcessCounter(UtcNow, lastExeTime, CTR);
                        pcHelper.AddNewInstances(CTR);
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

            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is stopped.", "", true);
        }
    }
}
