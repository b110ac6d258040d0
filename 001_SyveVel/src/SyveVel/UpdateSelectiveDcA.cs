/*
 * Runs a background loop that, after an initial delay, periodically reloads SelectiveDc and exits
 * once the monitor thread is found stopped. Each pass wakes every SleepTime1m and compares UTC
 * time against two separate intervals. Exceptions are caught per pass, so a failed reload does not
 * end the thread; otherwise stopFlag from ThreadBase ends it.
 */
using System;
using System.Threading;
using System.Reflection;
using System.ServiceProcess;
using Newtonsoft.Json;
using Utility;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace SyveVel
{
    class UpdateSelectiveDcA : ThreadBase
    {
        public UpdateSelectiveDcA()
            : base(MethodBase.GetCurrentMethod().DeclaringType.Name)
        {
        }

        CpuTimeReduction CTR = Parameters.CTR;

        protected override void Run()
        {
            // If the startup block throws, both timestamps stay DateTime.MinValue, so the first
            // loop pass runs both checks at once.
            DateTime now = default(DateTime);
            DateTime lastUpdatedSelectiveDc = default(DateTime);
            DateTime lastCheckMonitor = default(DateTime);
            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is started.");
                Thread.Sleep(Parameters.InitialDelay);

                now = DateTime.UtcNow;
                lastUpdatedSelectiveDc = now;
                lastCheckMonitor = now;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
            }

            while (!stopFlag)
            {
                try
                {
                    now = DateTime.UtcNow;
                    if ((lastCheckMonitor + Parameters.CheckMonitorThreadInteral) <= now)
                    {
                        if (SyveVelService.IsMonitorThreadRunning() == false)
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "MonitorA thread is stopped.");
                            // Leaving here ends the thread without waiting for stopFlag.
                            break;
                        }
                        lastCheckMonitor = now;
                    }

                    if ((lastUpdatedSelectiveDc + Parameters.AgentUpdateSelectiveDcInterval) <= now)
                    {
                        // The timestamp is set before Load, so a Load that throws is retried only
                        // after another full interval.
                        lastUpdatedSelectiveDc = now;
                        SelectiveDc.Load(false, CTR);
                    }

                    Thread.Sleep(Parameters.SleepTime1m);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                }
            }

            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is stopped.");
        }
    }
}
