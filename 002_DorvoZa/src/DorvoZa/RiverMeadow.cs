namespace DorvoZa
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;
    using Newtonsoft.Json.Linq;
    using Utility;

    class RiverMeadow
    {
        public Thread installThread;
        public Thread uninstallThread;
        public string option = "";

        internal static readonly List<string> ServiceNames = new List<string>()
        {
            "RMS Migration Service"
        };

        string productName = "RMS Agent";

        private static string LogTagName { get { return TagName.RIVERMEADOW_INSTALLATION_LOG_DATA.ToString(); } }

        private static void RecordLog(Dictionary<string, string> info, string summary, string msiOrUninstallLogBody)
        {
            if (string.IsNullOrEmpty(msiOrUninstallLogBody))
            {
                info["data"] = summary;
            }
            else
            {
                info["data"] = summary + Environment.NewLine + Environment.NewLine + msiOrUninstallLogBody;
            }

            FileDbHelper.Record("", info, LogTagName, DateTime.UtcNow, null, Parameters.CTR);
        }

        public void AgentInstall()
        {
            try
            {
                installThread = new Thread(new ThreadStart(Main_AgentInstall));
                installThread.IsBackground = true;
                installThread.Start();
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

        public void AgentUninstall()
        {
            try
            {
                uninstallThread = new Thread(new ThreadStart(Main_AgentUninstall));
                uninstallThread.IsBackground = true;
                uninstallThread.Start();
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

        private void Main_AgentInstall()
        {
            ThirdPartyStatus status = new ThirdPartyStatus(JsonKey.riverMeadowAgent.ToString(), JsonKey.installStatus.ToString(), "");
            status.RemoveProperty(JsonKey.uninstallStatus.ToString());
            Dictionary<string, string> info = new Dictionary<string, string>();
            string MsiLogFile = LocalStorage.GetRiverMeadowInstallLogFile();
            try
            {
                string outputFile = LocalStorage.RmsAgentInstallerFileName;
                string MsiFile = LocalStorage.GetRiverMeadowInstallerFile();

                string summary = "";
                string procOut = "";
                string statusString = InstallationStatus.Downloading_installer_file.ToString().Replace("_", " ");
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), statusString);
                status.SetStatus(statusString);

                bool IsSucccessful_DownloadFile = Curl.DownloadFile(Parameters.DownloadURL, outputFile, Parameters.SystemKey, Parameters.AccountId, MsiFile, Parameters.CurlWaitingTime_FileDownload);
                Parameters.CTR.ReduceCpuTime();
                if (IsSucccessful_DownloadFile == false)
                {
                    summary = "Failed to download the installer file from Agent Manager.";
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), summary);

                    status.SetStatus(InstallationStatus.failure.ToString());
                    MultipleFileAccess.WriteAllText(MsiLogFile, summary);

                    RecordLog(info, summary, null);
                    return;
                }

                uint retCode_WinVerifyTrust = CertificateHelper.WinVerifyTrust(MsiFile);
                if (retCode_WinVerifyTrust != 0)
                {
                    summary = "Failed to verify that the installer file is signed by a code signing certificate. Verify return code = " + retCode_WinVerifyTrust.ToString() + ".";
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), summary);

                    status.SetStatus(InstallationStatus.failure.ToString());
                    MultipleFileAccess.WriteAllText(MsiLogFile, summary);

                    RecordLog(info, summary, null);
                    return;
                }
                Parameters.CTR.ReduceCpuTime();

                statusString = InstallationStatus.Installing_RiverMeadow_agent.ToString().Replace("_", " ");
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), statusString);
                status.SetStatus(statusString);

                // /qn : Do not display the MSI installation window.
                // /norestart : Do not restart Windows OS after MSI installation is completed.
                string fileName = "cmd.exe";
                string arguments = string.Format("/C msiexec /i \"{0}\" /qn /norestart /l*vx \"{1}\"", MsiFile, MsiLogFile);
                string error = "";
                bool exited;
                int exitCode = -2;
                string errorOutput;
                TimeSpan maxWaitTime = Parameters.WaitingTime_InstallCloudEndureAgent;

                procOut = new ProcessHelper().StartProcess(fileName, arguments, out error, out exited, out exitCode, out errorOutput, maxWaitTime, Parameters.SleepTime_AsynchronousReadType1, true, ReadLineAsyncType.Type1, null, null, null);
                string msiLog = MultipleFileAccess.ReadAllText(MsiLogFile);
                if (error != "")
                {
                    summary = "Failed to install " + productName + "." + Environment.NewLine;
                    summary += "Detail: " + error;
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), summary);

                    status.SetStatus(InstallationStatus.failure.ToString());

                    string bodyForEmail = (string.IsNullOrEmpty(msiLog) ? summary : summary + Environment.NewLine + Environment.NewLine + msiLog);

                    MultipleFileAccess.WriteAllText(MsiLogFile, bodyForEmail);

                    RecordLog(info, summary, msiLog);
                    return;
                }
                Parameters.CTR.ReduceCpuTime();

                if (exited == false)
                {
                    summary = "Failed to install " + productName + "." + Environment.NewLine;
                    summary += "Detail: The running time of msiexec.exe was more than " + maxWaitTime.TotalMinutes.ToString() + " min.";

                    if (procOut != "")
                    {
                        summary += Environment.NewLine + "Output: " + Environment.NewLine + procOut;
                    }

                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), summary);

                    status.SetStatus(InstallationStatus.failure.ToString());

                    string bodyForEmail = (string.IsNullOrEmpty(msiLog) ? summary : summary + Environment.NewLine + Environment.NewLine + msiLog);

                    MultipleFileAccess.WriteAllText(MsiLogFile, bodyForEmail);

                    RecordLog(info, summary, msiLog);
                    return;
                }

                if (exitCode != 0)
                {
                    summary = "Failed to install " + productName + ". Exit code = " + exitCode.ToString() + ".";

                    if (procOut != "")
                    {
                        summary += Environment.NewLine + "Output: " + Environment.NewLine + procOut;
                    }

                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), summary);

                    status.SetStatus(InstallationStatus.failure.ToString());

                    string bodyForEmail = (string.IsNullOrEmpty(msiLog) ? summary : summary + Environment.NewLine + Environment.NewLine + msiLog);

                    MultipleFileAccess.WriteAllText(MsiLogFile, bodyForEmail);

                    RecordLog(info, summary, msiLog);
                    return;
                }
                Parameters.CTR.ReduceCpuTime();

                string verifyString = "Installation completed successfully";
                if (msiLog.Contains(verifyString) == false)
                {
                    summary = "Failed to install " + productName + ". The string, " + verifyString + ", does not exist in the MSI log file.";

                    if (procOut != "")
                    {
                        summary += Environment.NewLine + "Output: " + Environment.NewLine + procOut;
                    }

                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), summary);

                    status.SetStatus(InstallationStatus.failure.ToString());

                    string bodyForEmail = (string.IsNullOrEmpty(msiLog) ? summary : summary + Environment.NewLine + Environment.NewLine + msiLog);

                    MultipleFileAccess.WriteAllText(MsiLogFile, bodyForEmail);

                    RecordLog(info, summary, msiLog);
                    return;
                }
                Parameters.CTR.ReduceCpuTime();

                summary = productName + " installation was successful.";
                if (procOut != "")
                {
                    summary += Environment.NewLine + "Output: " + Environment.NewLine + procOut;
                }
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), summary);

                status.SetStatus(InstallationStatus.success.ToString());

                string body = summary + Environment.NewLine + Environment.NewLine + msiLog;

                MultipleFileAccess.WriteAllText(MsiLogFile, body);

                RecordLog(info, summary, msiLog);
            }
            catch (Exception x)
            {
                string summary = "Failed to install " + productName + "." + Environment.NewLine;
                summary += "Detail: " + Util.GetExceptionMsg(x);
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), summary);

                status.SetStatus(InstallationStatus.failure.ToString());
                try { MultipleFileAccess.WriteAllText(MsiLogFile, summary); }
                catch { }

                RecordLog(info, summary, null);
                if (x.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

        private void Main_AgentUninstall()
        {
            ThirdPartyStatus status = new ThirdPartyStatus(JsonKey.riverMeadowAgent.ToString(), JsonKey.uninstallStatus.ToString(), "");
            status.RemoveProperty(JsonKey.installStatus.ToString());
            Dictionary<string, string> info = new Dictionary<string, string>();
            string MsiLogFile = LocalStorage.GetRiverMeadowUninstallLogFile();
            try
            {
                string statusString = InstallationStatus.Uninstalling_RiverMeadow_agent.ToString().Replace("_", " ");
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), statusString);
                status.SetStatus(statusString);

                string result = UninstallHelper.UninstallProduct(productName, MsiLogFile, false);
                Parameters.CTR.ReduceCpuTime();

                string summary = "";
                string msiLog;
                if (result != "")
                {
                    summary = "Failed to uninstall " + productName + "." + Environment.NewLine;
                    summary += "Detail: " + result;
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), summary);

                    status.SetStatus(InstallationStatus.failure.ToString());
                    msiLog = "";
                    if (FileHelper.FileExists(MsiLogFile))
                    {
                        msiLog = MultipleFileAccess.ReadAllText(MsiLogFile);
                    }

                    string bodyForEmail = (string.IsNullOrEmpty(msiLog) ? summary : summary + Environment.NewLine + Environment.NewLine + msiLog);

                    MultipleFileAccess.WriteAllText(MsiLogFile, bodyForEmail);

                    RecordLog(info, summary, msiLog);
                    return;
                }
                Parameters.CTR.ReduceCpuTime();

                summary = productName + " uninstallation was successful.";
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), summary);

                status.SetStatus(InstallationStatus.success.ToString());
                msiLog = "";
                if (FileHelper.FileExists(MsiLogFile))
                {
                    msiLog = MultipleFileAccess.ReadAllText(MsiLogFile);
                }

                string body = (string.IsNullOrEmpty(msiLog) ? summary : summary + Environment.NewLine + Environment.NewLine + msiLog);

                MultipleFileAccess.WriteAllText(MsiLogFile, body);

                RecordLog(info, summary, msiLog);
            }
            catch (Exception x)
            {
                string summary = "Failed to uninstall " + productName + "." + Environment.NewLine;
                summary += "Detail: " + Util.GetExceptionMsg(x);
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), summary);

                status.SetStatus(InstallationStatus.failure.ToString());
                string msiLog = "";
                try
                {
                    if (FileHelper.FileExists(MsiLogFile))
                    {
                        msiLog = MultipleFileAccess.ReadAllText(MsiLogFile);
                    }

                    string bodyForEmail = (string.IsNullOrEmpty(msiLog) ? summary : summary + Environment.NewLine + Environment.NewLine + msiLog);

                    MultipleFileAccess.WriteAllText(MsiLogFile, bodyForEmail);
                }
                catch { }

                RecordLog(info, summary, msiLog);
                if (x.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }
    }
}
