using System;
using System.IO;
using System.Threading;
using System.Reflection;

using Utility;

namespace DorvoZa
{
    internal class CompileLog : ThreadBase
    {
        // constructor
        public CompileLog():base(MethodBase.GetCurrentMethod().DeclaringType.Name) {}

        protected override void Run()
        {
            DateTime now = default(DateTime), lastCompileLogTime = default(DateTime), lastWatchdogCheckTime = default(DateTime), lastHostFileCheckTime = default(DateTime);
            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is started.");
                Thread.Sleep(Parameters.InitialDelay);
                now = DateTime.UtcNow;
                lastCompileLogTime = now;
                lastWatchdogCheckTime = now;
                lastHostFileCheckTime = now;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
            }
            // do it repeatedly until thread is interrupted.
            while (true)
            {
                try
                {
                    if (stopFlag)
                    {
                        break;
                    }
                    now = DateTime.UtcNow;
                    if (lastWatchdogCheckTime + Parameters.CheckMonitorThreadInteral <= now)
                    {
                        if (!DorvoZaService.IsMonitorThreadRunning())
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "MonitorW thread is stopped.");
                            break;
                        }
                        lastWatchdogCheckTime = now;
                    }

                    if (lastCompileLogTime + Parameters.WatchdogLogCompileInterval <= now)
                    {
                        Compile(Parameters.CTR);
                        Util.CheckMemory("After CompileLog.Compile()");
                        lastCompileLogTime = now;
                    }

                    if (lastHostFileCheckTime + Parameters.WatchdogUpdateHostsFileInterval <= now)
                    {
                        if( !ConnectionChecker.CheckDnsWorks(Parameters.ServerDomainName, Parameters.ServerIp, false, false))
                        {
                            ConnectionChecker.UpdateHostsFile(Parameters.ServerDomainName, Parameters.ServerIp, Parameters.CTR);
                        }
                        lastHostFileCheckTime = now;
                    }

                    Thread.Sleep(Parameters.SleepTime10s);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                }
            }
            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is stopped.");
        }

        // Compile log and put it in correct folder for data transfer
        private void Compile(CpuTimeReduction CTR)
        {
            try
            {
                int num = new DirectoryInfo(LocalStorage.GetDataFolder()).GetFiles().Length;
                if (num > 10000)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Skipped due to too many files in DATA folder. # of files = " + num + ".");
                    return;
                }

                CTR.ReduceCpuTime();
                // For the Windows OS
                //
                string log = MultipleFileAccess.ReadAllText(LocalStorage.GetLogFile());
                MultipleFileAccess.WriteAllText(LocalStorage.GetLogFile(), string.Empty);

                if (log != "")
                {
                    string fileName = string.Format("{0}_{1}", "log", Util.GetUnixMilliSec(DateTime.UtcNow));

                    if (FileDbHelper.CompressToFile(log, fileName, LocalStorage.GetDataFolder(), CTR) == "")
                    {
                        MultipleFileAccess.AppendText(LocalStorage.GetLogFile(), log.TrimEnd()); // Put back what was not compiled
                    }

                    // for debug
                    if (Parameters.IsDebugMsi)
                    {
                        FileDbHelper.CompressToFile(log, fileName, LocalStorage.GetTempFolder(), CTR);
                    }
                }

                CTR.ReduceCpuTime();

                // For the Linux OS
                //
                if (Parameters.IsAgentlessDC)
                {

                    Thread.Sleep(200);
                    log = MultipleFileAccess.ReadAllText(LocalStorage.GetLinuxLogFile());
                    MultipleFileAccess.WriteAllText(LocalStorage.GetLinuxLogFile(), string.Empty);

                    if (log != "")
                    {
                        string fileName = string.Format("{0}_{1}", "log", Util.GetUnixMilliSec(DateTime.UtcNow));

                        if (FileDbHelper.CompressToFile(log, fileName, LocalStorage.GetDataFolder(), CTR) == "")
                        {
                            MultipleFileAccess.AppendText(LocalStorage.GetLinuxLogFile(), log.TrimEnd()); // Put back what was not compiled
                        }

                        // for debug
                        if (Parameters.IsDebugMsi)
                        {
                            FileDbHelper.CompressToFile(log, fileName, LocalStorage.GetTempFolder(), CTR);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }
    }
}
