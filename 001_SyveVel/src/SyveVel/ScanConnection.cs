using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Utility;

namespace SyveVel
{
    // While SCAN_CONNECTION_DATA is selected (the watchdog's SCAN_CONNECTION command), get the list of "host:port"
    // that the server wants this host to reach, try a TCP connection to each and record the results,
    // every AgentScanConnectionInterval.
    class ScanConnection : ThreadBase
    {
        private const int ScanTimeoutSeconds = 5;
        private TagName tagName = TagName.SCAN_CONNECTION_DATA;
        private List<ScanElement> scanElementL = new List<ScanElement>();
        private Curl curl = new Curl();
        private CpuTimeReduction CTR = Parameters.CTR;

        public ScanConnection()
            : base(MethodBase.GetCurrentMethod().DeclaringType.Name)
        {
            // Do nothing.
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

                UtcNow = DateTime.UtcNow;
                lastExeTime = UtcNow - Parameters.AgentScanConnectionInterval;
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
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "Scanning connections is " + (collect ? "started." : "stopped."), "", true);
                        lastExeTime = UtcNow - Parameters.AgentScanConnectionInterval;
                    }

                    if (collect && (lastExeTime + Parameters.AgentScanConnectionInterval) <= UtcNow)
                    {
                        UpdateScanElements();
                        Scan(UtcNow, lastExeTime);
                        lastExeTime = UtcNow;
                    }

                    Thread.Sleep(Parameters.DefaultSleepTime);
                }
                catch (Exception x)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
                }
            }

            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is stopped.", "", true);
        }

        // Get the list from the server: one "host:port" a line. A target already in the list keeps its scan count.
        private void UpdateScanElements()
        {
            try
            {
                string systemKey = XmlTemplate.GetSystemKey(LocalStorage.GetSystemKeyFile(), true);
                string accountId = JsonTemplate.GetAccountId(LocalStorage.GetAccountIdFile(), true);
                bool successToReceive = false;
                string output = curl.GetListOfConnections(systemKey, accountId, ref successToReceive, CTR);
                if (!successToReceive)
                {
                    return;
                }

                List<ScanElement> newScanElementL = new List<ScanElement>();
                foreach (string line in output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    CTR.ReduceCpuTime();
                    string target = line.Trim();
                    int index = target.LastIndexOf(':');
                    int port;
                    if (index <= 0 || !int.TryParse(target.Substring(index + 1), out port) || port < 1 || port > 65535)
                    {
                        continue;
                    }

                    ScanElement element = new ScanElement();
                    element.host = target.Substring(0, index);
                    element.port = port;
                    ScanElement old = scanElementL.Find(e => e.host == element.host && e.port == element.port);
                    if (old != null)
                    {
                        element.currScanCount = old.currScanCount;
                    }
                    newScanElementL.Add(element);
                }
                scanElementL = newScanElementL;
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

        private void Scan(DateTime currTime, DateTime prevTime)
        {
            try
            {
                foreach (ScanElement element in scanElementL)
                {
                    if (stopFlag)
                    {
                        break;
                    }
                    CTR.ReduceCpuTime();

                    string message = "";
                    bool connected = ConnectionChecker.ScanPort(element.host, element.port, ScanTimeoutSeconds, ref message);
                    element.currScanCount++;

                    Dictionary<string, string> dic = new Dictionary<string, string>();
                    dic["host"] = element.host;
                    dic["port"] = element.port.ToString();
                    dic["connected"] = connected ? "1" : "0";
                    dic["message"] = message;
                    dic["scan_count"] = element.currScanCount.ToString();
                    FileDbHelper.Record("", dic, tagName.ToString(), currTime, prevTime, CTR);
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
