/*
 * Throttles long loops by sleeping. Callers call ReduceCpuTime in each iteration. Once the
 * threshold has passed since the last sleep or since construction, it sleeps for SleepTime and
 * restarts the clock. The default constructor derives its threshold from the processor count.
 */
using System;
using System.Diagnostics;
using System.Security.Permissions;
using System.Threading;

namespace Utility {
  public class CpuTimeReduction {
    /// <summary>
    /// Static, so the constructor's log line appears only for the first instance.
    /// </summary>
    static bool First = true;
    private DateTime PrevTime = DateTime.Now;
    private TimeSpan CpuTimeThreshold = new TimeSpan(0, 0, 0, 0, 1);
    private TimeSpan SleepTime = new TimeSpan(0, 0, 0, 0, 1000);
    private static PerformanceCounter cpuPercentCounter = null;
    private bool ShowCpuPercent;

    public CpuTimeReduction() {
      // threshold = 0.01 × 1000 / 13 × ProcessorCount ms, clamped to 1–10. For example, 8
      // processors give 6.15, cast to 6 ms of work between 1000 ms sleeps.
      double cpuTime = 0.01 * this.SleepTime.TotalMilliseconds / 13 * Environment.ProcessorCount;
      cpuTime = Math.Min(Math.Max(cpuTime, 1), 10);
      if (First) {
        Logger.WriteLine(null, string.Format("CpuTimeReduction.CpuTimeReduction(): cpuTime = {0} ms.", (int)cpuTime));
        First = false;
      }
      this.CpuTimeThreshold = new TimeSpan(0, 0, 0, 0, (int)cpuTime);
    }

    public CpuTimeReduction(TimeSpan CpuTimeThreshold, TimeSpan SleepTime) {
      this.CpuTimeThreshold = CpuTimeThreshold;
      this.SleepTime = SleepTime;
    }

    public void ReduceCpuTime() {
      try {
        if (this.PrevTime + this.CpuTimeThreshold <= DateTime.Now) {
          Thread.Sleep(this.SleepTime);
          this.PrevTime = DateTime.Now;
        }
      } catch (Exception ex1) {
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex1));
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
      }
    }

    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    public void ReduceCpuTime(string msg) {
      try {
        if (this.PrevTime + this.CpuTimeThreshold <= DateTime.Now) {
          // When enabled, logs the process CPU percentage with msg just before sleeping.
          if (ShowCpuPercent) {
            Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), "Cpu % = " + PcHelper.GetProcessCpuPercent("SyveVel", ref cpuPercentCounter).ToString() + ", " + msg + ".");
          }
          Thread.Sleep(this.SleepTime);
          this.PrevTime = DateTime.Now;
        }
      } catch (Exception ex1) {
        Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex1));
        if (ex1.GetType() == typeof(ThreadInterruptedException)) {
          throw new System.Threading.ThreadInterruptedException();
        }
      }
    }
  }
}
