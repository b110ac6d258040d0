using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using Utility;

namespace DorvoZa
{
    /// <summary>
    /// Sends VERSION\Status.xml to the server on WatchdogStatusSendInterval (at once when
    /// sendStatusReportConsecutively is set) and hands the reply to its Command, which runs the commands in it.
    /// </summary>
    class StatusReporter : ThreadBase
    {
        public static TimeSpan WatchdogStatusSendInterval = Parameters.WatchdogStatusSendInterval;
        public static volatile bool sendStatusReportConsecutively = false;

        private Command command = new Command();
        private PerformanceCounter cpuPercentCounter_agent;
        private CpuTimeReduction CTR = Parameters.CTR;

        public StatusReporter() : base(MethodBase.GetCurrentMethod().DeclaringType.Name)
        {
        }

        protected override void Run()
        {
            DateTime now = default(DateTime);
            DateTime previousTime = default(DateTime);
            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is started.", "", true);

                // The interval that a command set stays in force across a restart of the watchdog.
                string minutes = MultipleFileAccess.ReadAllText(LocalStorage.GetCmdFile(AllCommand.SET_WATCHDOG_STATUS_SEND_INTERVAL.ToString()));
                double value;
                if (double.TryParse(minutes, out value) && value > 0)
                {
                    WatchdogStatusSendInterval = TimeSpan.FromMinutes(value);
                }

                Thread.Sleep(Parameters.InitialDelay);
                previousTime = DateTime.UtcNow - WatchdogStatusSendInterval;
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
            }

            while (!stopFlag)
            {
                try
                {
                    if (!DorvoZaService.IsMonitorThreadRunning())
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "MonitorW thread is stopped.", "", true);
                        break;
                    }

                    now = DateTime.UtcNow;
                    if (sendStatusReportConsecutively || previousTime + WatchdogStatusSendInterval <= now)
                    {
                        sendStatusReportConsecutively = false;
                        MakeStatusXml();
                        string response = new Curl().ReportStatus("", Parameters.SystemKey, Parameters.AccountId, Parameters.PublicIP);
                        if (response != "")
                        {
                            command.PerformCommandIfAny(response, CTR);
                        }
                        Util.CheckMemory("After StatusReporter.ReportStatus()");
                        previousTime = now;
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

        /// <summary>Fills Status.xml: the agent's status and usage, the version, CloudEndure, the one-time command check and the third-party statuses.</summary>
        private void MakeStatusXml()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(XmlTemplate.StatusXml);
            XmlNode request = xmlDoc.SelectSingleNode("/syveVelRequest/request");

            ServiceControllerStatus agentStatus;
            XmlNode statusCheck = request.SelectSingleNode("statusCheck");
            statusCheck.Attributes["status"].Value = !ServiceHelper.DoesServiceExist("SyveVel", out agentStatus) ? AllStatus.NOT_INSTALLED.ToString()
                : agentStatus == ServiceControllerStatus.Running ? AllStatus.RUN.ToString() : AllStatus.STOP.ToString();
            statusCheck.SelectSingleNode("cpuPercentage").InnerText = PcHelper.GetProcessCpuPercent("SyveVel", ref cpuPercentCounter_agent).ToString("0.##");
            statusCheck.SelectSingleNode("memoryPercentage").InnerText = (PcHelper.GetProcessMemoryPercent("SyveVel", CTR) * 100).ToString("0.##");
            statusCheck.SelectSingleNode("memoryUsage").InnerText = (PcHelper.GetProcessMemory("SyveVel", CTR) / 1024 / 1024).ToString("0.##");
            statusCheck.SelectSingleNode("diskUsageOut").InnerText = FileHelper.GetDiskSpace(LocalStorage.GetDataFolder(), "*", CTR, new List<string>()).ToString();
            statusCheck.SelectSingleNode("diskUsageBin").InnerText = FileHelper.GetDiskSpace(LocalStorage.GetInstallFolder(), "*", CTR, new List<string>(), SearchOption.TopDirectoryOnly).ToString();
            statusCheck.SelectSingleNode("diskUsageLogs").InnerText = FileHelper.GetDiskSpace(LocalStorage.GetInstallFolder(), "log*.txt", CTR, new List<string>(), SearchOption.TopDirectoryOnly).ToString();

            request.SelectSingleNode("upgradeCheck").Attributes["version"].Value = Parameters.Version;

            XmlNode cloudEndure = request.SelectSingleNode("cloudEndureAgentCheck");
            cloudEndure.SelectSingleNode("installationStatus").InnerText = command.cloudEndure.GetInstallationStatus();
            cloudEndure.SelectSingleNode("status").InnerText = command.cloudEndure.GetAgentStatus();

            XmlNode oneTime = request.SelectSingleNode("oneTimeCommandListCheck");
            oneTime.SelectSingleNode("receivedCommand").InnerText = command.oneTimeCommandReceived;
            oneTime.SelectSingleNode("nextSeq").InnerText = command.oneTimeCommandNextSeq.ToString();

            request.SelectSingleNode("thirdPartyStatus").InnerText = MultipleFileAccess.ReadAllText(LocalStorage.GetThirdPartyStatusFile()).Trim();

            MultipleFileAccess.WriteAllText(LocalStorage.GetStatusFile(), XmlTemplate.GetPrettyFormat(xmlDoc));
        }
    }
}
