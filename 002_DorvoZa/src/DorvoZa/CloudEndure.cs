/*
 * Installs and uninstalls the replication agent on background threads and reports progress through
 * a shared status file plus one recorded message per run. Install and Uninstall only start a
 * thread running Main_Install or Main_Uninstall and then return. The worker writes each stage
 * label to the status file, which GetInstallationStatus reads back. Every exit path of a worker
 * writes a final success or failure label and records a message under the same tag. The option
 * field must be set before Install is called, because the worker thread parses it later.
 * GetAgentStatus works on its own and checks only the state of the main agent service.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.IO;
using System.Threading;
using Utility;

namespace DorvoZa
{
    public class CloudEndure
    {
        /// <summary>
        /// Product label that the workers put into every logged and recorded message.
        /// </summary>
        private string productName = "AWS Replication Agent";
        /// <summary>
        /// Raw command line that is passed to the installer and also parsed by Main_Install for the
        /// region and the two key options. A null value makes the parse throw inside the worker's
        /// try block, so the run ends as an install failure.
        /// </summary>
        public string option = "";
        /// <summary>
        /// Holds the thread from the most recent Install call. A second call replaces the reference
        /// without waiting for the earlier thread, and both threads then write to the same status
        /// file.
        /// </summary>
        public Thread installThread = null;
        public Thread uninstallThread = null;

        /// <summary>
        /// Returns as soon as the worker thread has started. The install result is only visible
        /// later through GetInstallationStatus and the recorded data. Any exception is logged. A
        /// ThreadInterruptedException is raised again as a new instance, so the caller still sees
        /// the interruption.
        /// </summary>
        public void Install()
        {
            try
            {
                installThread = new Thread(Main_Install);
                // A background thread does not keep the process alive, so an install can be cut
                // off if the host process exits.
                installThread.IsBackground = true;
                installThread.Start();
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Uses the same pattern as Install. The outcome is reported only through the status file
        /// and the record written by Main_Uninstall.
        /// </summary>
        public void Uninstall()
        {
            try
            {
                uninstallThread = new Thread(Main_Uninstall);
                uninstallThread.IsBackground = true;
                uninstallThread.Start();
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Runs the stages in order: check options, stop the running agent, download, install, and
        /// optionally download and install again from a URL the installer prints. Each failure
        /// writes the Install failure label, records the message and returns, so later stages never
        /// run after a failure.
        /// </summary>
        private void Main_Install()
        {
            // One dictionary is reused for the single record a run writes, always under the key
            // "data".
            Dictionary<string, string> newData = new Dictionary<string, string>();
            string commonTag = TagName.CLOUDENDURE_INSTALLATION_OUTPUT_DATA.ToString();
            try
            {
                // Deletes the previous status file and bin file first, so a status read during
                // this run does not return the result of an earlier run.
                FileHelper.DeleteFile(LocalStorage.GetCloudEndureInstallationStatusFile());
                FileHelper.DeleteFile(LocalStorage.GetCloudEndureBinFile());

                // Stage labels come from the enum member name with underscores replaced by spaces.
                // For example, Checking_options becomes "Checking options", which is the exact
                // text written to the status file.
                string s = InstallationStatus.Checking_options.ToString().Replace("_", " ");
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), s + ".");
                MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), s);

                string region = "";
                bool isKeyId = false;
                bool isSecretAccessKey = false;
                string secureOption = "";

                // Check region, IAM user settings and get secure option.
                string[] arrOption = System.Text.RegularExpressions.Regex.Split(option, "[ ]+");
                // Splits the options on runs of spaces and builds a masked copy for the log. For
                // "--region eu-west-1 --aws-access-key-id ID --aws-secret-access-key SK" the
                // result is region = eu-west-1, and secureOption becomes "--region eu-west-1
                // --aws-access-key-id *** --aws-secret-access-key *** ".
                for (int i = 0; i < arrOption.Length; i++)
                {
                    if (arrOption[i] == "--region")
                    {
                        // The region value is read but its index is not skipped. The next loop
                        // pass appends it as an ordinary token, so it shows unmasked in the log.
                        if (i + 1 < arrOption.Length) region = arrOption[i + 1];
                        secureOption += arrOption[i] + " ";
                    }
                    else if (arrOption[i] == "--aws-access-key-id")
                    {
                        // The flag is set only when a value token follows the option. The i++ then
                        // skips that value, so it is never appended to the log text.
                        if (i + 1 < arrOption.Length) isKeyId = true;
                        secureOption += arrOption[i] + " *** ";
                        i++;
                    }
                    else if (arrOption[i] == "--aws-secret-access-key")
                    {
                        if (i + 1 < arrOption.Length) isSecretAccessKey = true;
                        secureOption += arrOption[i] + " *** ";
                        i++;
                    }
                    else secureOption += arrOption[i] + " ";
                }
                // Only the masked copy is logged; the unmasked option string is used later as the
                // installer arguments.
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), "Cmd = " + LocalStorage.GetCloudEndureAgentFile() + " " + secureOption);

                string message = "";
                // All three options are required. The message names each missing one, and TrimEnd
                // drops the final comma. For example, a missing key id alone gives "Command-line
                // option does not include --aws-access-key-id."
                if (region == "" || !isKeyId || !isSecretAccessKey)
                {
                    string s2 = "Command-line option does not include";
                    if (region == "") s2 += " --region,";
                    if (!isKeyId) s2 += " --aws-access-key-id,";
                    if (!isSecretAccessKey) s2 += " --aws-secret-access-key,";
                    s2 = s2.TrimEnd(',') + ".";
                    message = "Failed to install " + productName + "." + Environment.NewLine;
                    message += "Detail: " + s2;
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                    MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Install_failure.ToString().Replace("_", " "));
                    newData["data"] = message;
                    FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
                    return;
                }

                // Stop agent process.
                string fn = Path.GetFileNameWithoutExtension(LocalStorage.GetCloudEndureAgentFile());
                // Kills every running process whose name matches the agent file name without its
                // extension, before a new file is downloaded to that path and run.
                foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName(fn))
                {
                    ProcessHelper.KillProcess(process, fn);
                }

                s = InstallationStatus.Downloading_installer_file.ToString().Replace("_", " ");
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), s + ".");
                MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), s);

                // Download installer file. The legacy installer is used for Windows Vista / Server 2008 and older.
                bool isNewOs = true;
                string osError = "";
                // The OS version list is read as major and minor numbers. If fewer than two
                // entries come back, isNewOs stays true. With operator precedence, 5.2 and 6.0
                // select the legacy installer, while 6.1 and 10.0 select the current one.
                List<int> osVersion = Wmi.GetOsVersion(new System.Management.ManagementScope(), ref osError);
                if (osVersion.Count >= 2)
                {
                    if (osVersion[0] < 6 || osVersion[0] == 6 && osVersion[1] == 0) isNewOs = false;
                }
                string url = "https://aws-application-migration-service-";
                // The current URL puts the region in both the bucket name and the S3 host. The
                // legacy URL puts it only in the bucket name. For region eu-west-1 the current
                // host starts "aws-application-migration-service-eu-west-1.s3.eu-west-1.".
                if (isNewOs) url = url + region + ".s3." + region + "." + Parameters.CloudEndureS3Domain + "/latest/windows/AwsReplicationWindowsInstaller.exe";
                else url = url + region + ".s3." + Parameters.CloudEndureS3Domain + "/latest/windows_legacy/AwsReplicationWindowsLegacyInstaller.exe";
                // The installer is saved to the agent file path, which is also the command that is
                // run below.
                bool isDownloaded = Curl.DownloadFile(url, null, null, "", LocalStorage.GetCloudEndureAgentFile(), Parameters.CurlWaitingTime_FileDownload);
                Parameters.CTR.ReduceCpuTime();
                if (!isDownloaded)
                {
                    message = "Failed to download the installer file." + Environment.NewLine;
                    message += "Download link: " + url;
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                    MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Install_failure.ToString().Replace("_", " "));
                    newData["data"] = message;
                    FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
                    return;
                }

                s = InstallationStatus.Installing_agent.ToString().Replace("_", " ");
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), s + ".");
                MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), s);
                
                // Run installer file.
                ProcessHelper ps = new ProcessHelper();
                string cmd = LocalStorage.GetCloudEndureAgentFile();
                string arg = option;
                // Appends --no-prompt unless the options already contain it; the check ignores
                // case. The installer receives the unmasked options, keys included.
                if (!option.ToLower().Contains("--no-prompt")) arg = arg + " --no-prompt";
                TimeSpan waitingTime = Parameters.WaitingTime_InstallCloudEndureAgent;
                string stdout = ps.StartProcess(cmd, arg, out string startError, out bool finishedInTime, out int exitCode, out string stderr, waitingTime,
                    Parameters.SleepTime_AsynchronousReadType1, false, ReadLineAsyncType.normal, null, "y" + Environment.NewLine, null);
                Parameters.CTR.ReduceCpuTime();
                // A non-empty startError means the process did not start, so there is no output to
                // add to the message.
                if (startError != "")
                {
                    message = "Failed to install " + productName + "." + Environment.NewLine;
                    message += "Detail: " + startError;
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                    MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Install_failure.ToString().Replace("_", " "));
                    newData["data"] = message;
                    FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
                    return;
                }
                // On a timeout, the message includes the time limit in minutes and any output
                // captured so far.
                if (!finishedInTime)
                {
                    message = "Failed to install " + productName + "." + Environment.NewLine;
                    message += "Detail: The running time of " + Path.GetFileName(cmd) + " was more than " + waitingTime.TotalMinutes.ToString() + " min.";
                    if (stdout != "") message += Environment.NewLine + "Output: " + Environment.NewLine + stdout;
                    if (stderr != "") message += Environment.NewLine + "Error: " + Environment.NewLine + stderr;
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                    MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Install_failure.ToString().Replace("_", " "));
                    newData["data"] = message;
                    FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
                    return;
                }

                // A non-zero exit on the first run is only logged at this point. The retry below
                // may still succeed. If no retry happens, the same exit code fails the install at
                // the later exit-code check.
                if (exitCode != 0)
                {
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), productName + " installation failed in 1st attempt. Exit code = " + exitCode.ToString() + ".");
                }

                // In some cases, the installer output gives a new download URL for the installer file.
                string findStr = "You can download the appropriate installer from:";
                // Splits the combined stdout and stderr on the marker text, which holds no regex
                // metacharacters. If the marker is present, the array has at least two parts, and
                // only the text after the first occurrence is used.
                arrOption = System.Text.RegularExpressions.Regex.Split(stdout + Environment.NewLine + stderr, findStr);
                Parameters.CTR.ReduceCpuTime();
                if (arrOption.Length >= 2)
                {
                    string newUrl = arrOption[1].Trim().Split('\n')[0].Trim();
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), "New download URL for " + productName + " installer is found. New URL = " + newUrl + ".");

                    s = InstallationStatus.Downloading_another_installer_file.ToString().Replace("_", " ");
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), s + ".");
                    MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), s);
                    // The second installer overwrites the same agent file path, so cmd and arg
                    // stay the same for the rerun.
                    bool isDownloadedAgain = Curl.DownloadFile(newUrl, null, null, "", LocalStorage.GetCloudEndureAgentFile(), Parameters.CurlWaitingTime_FileDownload);
                    Parameters.CTR.ReduceCpuTime();
                    if (!isDownloadedAgain)
                    {
                        message = "Failed to download the installer file with new download URL." + Environment.NewLine;
                        message += "Download link: " + newUrl;
                        Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                        MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Install_failure.ToString().Replace("_", " "));
                        newData["data"] = message;
                        FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
                        return;
                    }

                    s = InstallationStatus.Installing_agent.ToString().Replace("_", " ");
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), s + ".");
                    MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), s);

                    // The rerun replaces stdout, stderr, exitCode and the other out values. All
                    // later checks therefore judge the second run only.
                    stdout = ps.StartProcess(cmd, arg, out startError, out finishedInTime, out exitCode, out stderr, waitingTime, 
                        Parameters.SleepTime_AsynchronousReadType1, false, ReadLineAsyncType.normal, null, "y" + Environment.NewLine, null);
                    Parameters.CTR.ReduceCpuTime();
                    if (startError != "")
                    {
                        message = "Failed to install " + productName + " with new download URL." + Environment.NewLine;
                        message += "Detail: " + startError;
                        Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                        MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Install_failure.ToString().Replace("_", " "));
                        newData["data"] = message;
                        FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
                        return;
                    }
                    if (!finishedInTime)
                    {
                        message = "Failed to install " + productName + " with new download URL." + Environment.NewLine;
                        message += "Detail: The running time of " + Path.GetFileName(cmd) + " was more than " + waitingTime.TotalMinutes.ToString() + " min.";
                        if (stdout != "") message += Environment.NewLine + "Output: " + Environment.NewLine + stdout;
                        if (stderr != "") message += Environment.NewLine + "Error: " + Environment.NewLine + stderr;
                        Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                        MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Install_failure.ToString().Replace("_", " "));
                        newData["data"] = message;
                        FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
                        return;
                    }
                }

                // This checks the exit code of whichever run happened last: the first run when no
                // new URL was printed, otherwise the rerun.
                if (exitCode != 0)
                {
                    message = "Failed to install " + productName + ". Exit code = " + exitCode.ToString() + ".";
                    if (stdout != "") message += Environment.NewLine + "Output: " + Environment.NewLine + stdout;
                    if (stderr != "") message += Environment.NewLine + "Error: " + Environment.NewLine + stderr;
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                    MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Install_failure.ToString().Replace("_", " "));
                    newData["data"] = message;
                    FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
                    return;
                }
                Parameters.CTR.ReduceCpuTime();

                // Success needs both a zero exit code and the marker sentence in stdout. The check
                // is case-sensitive, and stderr is not searched.
                if (!stdout.Contains("Agent was successfully installed"))
                {
                    message = "Failed to install " + productName + ". The string, \"Agent was successfully installed\", does not exist in the output.";
                    if (stdout != "") message += Environment.NewLine + "Output: " + Environment.NewLine + stdout;
                    if (stderr != "") message += Environment.NewLine + "Error: " + Environment.NewLine + stderr;
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                    MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Install_failure.ToString().Replace("_", " "));
                    newData["data"] = message;
                    FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
                    return;
                }

                message = productName + " installation was successful.";
                if (stdout != "") message += Environment.NewLine + "Output: " + Environment.NewLine + stdout;
                if (stderr != "") message += Environment.NewLine + "Error: " + Environment.NewLine + stderr;
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                // The success label is written last, after the stage labels, so a status read
                // afterwards returns "Install success".
                MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Install_success.ToString().Replace("_", " "));
                newData["data"] = message;
                FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
            }
            catch (Exception ex)
            {
                // Any exception in a stage becomes an install failure. The status file and the
                // record are written before any rethrow.
                string message = "Failed to install " + productName + "." + Environment.NewLine;
                message += "Detail: " + Util.GetExceptionMsg(ex);
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Install_failure.ToString().Replace("_", " "));
                newData["data"] = message;
                FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);

                // The interruption is raised again after logging, so it leaves the thread method
                // instead of being swallowed.
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Copies the agent dist directory, then runs the uninstall file with --remove. The copy
        /// must succeed before the uninstaller runs. Every failure writes the Uninstall failure
        /// label and records a message.
        /// </summary>
        private void Main_Uninstall()
        {
            string commonTag = TagName.CLOUDENDURE_INSTALLATION_OUTPUT_DATA.ToString();
            Dictionary<string, string> newData = new Dictionary<string, string>();
            try
            {
                string s = InstallationStatus.Copying_agent_dist_directory.ToString().Replace("_", " ");
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), s);
                MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), s);

                string distDir = "";
                // Prefers the 64-bit dist folder and falls back to the 32-bit folder only when the
                // 64-bit folder is missing.
                if (FileHelper.DirectoryExists(LocalStorage.GetCloudEndureDistFolder_64Bit()))
                {
                    distDir = LocalStorage.GetCloudEndureDistFolder_64Bit();
                }
                else if (FileHelper.DirectoryExists(LocalStorage.GetCloudEndureDistFolder_32Bit()))
                {
                    distDir = LocalStorage.GetCloudEndureDistFolder_32Bit();
                }

                string message = "";
                // If neither folder exists, distDir stays empty and the uninstall stops before
                // anything is copied or run.
                if (distDir == "")
                {
                    message = "Failed to uninstall " + productName + "." + Environment.NewLine;
                    message += "Detail: Agent dist directory does not exist.";
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                    MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Uninstall_failure.ToString().Replace("_", " "));
                    newData["data"] = message;
                    FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
                    return;
                }
                if (!FileHelper.CopyDirectory(distDir, LocalStorage.GetCloudEndureCopiedDistFolder(), true, Parameters.CTR))
                {
                    message = "Failed to uninstall " + productName + "." + Environment.NewLine;
                    message += "Detail: Copying Agent dist directory failed.";
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                    MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Uninstall_failure.ToString().Replace("_", " "));
                    newData["data"] = message;
                    FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
                    return;
                }

                s = InstallationStatus.Uninstalling_agent.ToString().Replace("_", " ");
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), s);
                MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), s);

                ProcessHelper ps = new ProcessHelper();
                string cmd = LocalStorage.GetCloudEndureUninstallFile();
                string arg = "--remove";
                // The uninstaller uses the same time limit as the installer.
                TimeSpan waitingTime = Parameters.WaitingTime_InstallCloudEndureAgent;
                // Unlike the install runs, no "y" input text is passed, and the fifth argument is
                // true.
                string stdout = ps.StartProcess(cmd, arg, out string startError, out bool finishedInTime, out int exitCode, out string stderr, waitingTime, 
                    Parameters.SleepTime_AsynchronousReadType1, true, ReadLineAsyncType.normal, null, null, null);
                Parameters.CTR.ReduceCpuTime();
                if (startError != "")
                {
                    message = "Failed to uninstall " + productName + "." + Environment.NewLine;
                    message += "Detail: " + startError;
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                    MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Uninstall_failure.ToString().Replace("_", " "));
                    newData["data"] = message;
                    FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
                    return;
                }
                if (!finishedInTime)
                {
                    message = "Failed to uninstall " + productName + "." + Environment.NewLine;
                    message += "Detail: The running time of " + Path.GetFileName(cmd) + " was more than " + waitingTime.TotalMinutes.ToString() + " min.";
                    if (stdout != "") message += Environment.NewLine + "Output: " + Environment.NewLine + stdout;
                    if (stderr != "") message += Environment.NewLine + "Error: " + Environment.NewLine + stderr;
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                    MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Uninstall_failure.ToString().Replace("_", " "));
                    newData["data"] = message;
                    FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
                    return;
                }

                Parameters.CTR.ReduceCpuTime();
                // For uninstall, a zero exit code alone means success; no output text is checked.
                if (exitCode != 0)
                {
                    message = "Failed to uninstall " + productName + ". Exit code = " + exitCode.ToString() + ".";
                    if (stdout != "") message += Environment.NewLine + "Output: " + Environment.NewLine + stdout;
                    if (stderr != "") message += Environment.NewLine + "Error: " + Environment.NewLine + stderr;
                    Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                    MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Uninstall_failure.ToString().Replace("_", " "));
                    newData["data"] = message;
                    FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
                    return;
                }

                message = productName + " uninstallation was successful.";
                if (stdout != "") message += Environment.NewLine + "Output: " + Environment.NewLine + stdout;
                if (stderr != "") message += Environment.NewLine + "Error: " + Environment.NewLine + stderr;
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                // "Uninstall success" is the final label written on this path.
                MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Uninstall_success.ToString().Replace("_", " "));
                newData["data"] = message;
                FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);
            }
            catch (Exception ex)
            {
                string message = "Failed to uninstall " + productName + "." + Environment.NewLine;
                message += "Detail: " + Util.GetExceptionMsg(ex);
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), message);
                MultipleFileAccess.WriteAllText(LocalStorage.GetCloudEndureInstallationStatusFile(), InstallationStatus.Uninstall_failure.ToString().Replace("_", " "));
                newData["data"] = message;
                FileDbHelper.Record("", newData, commonTag, DateTime.UtcNow, null, Parameters.CTR);

                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Returns the last label written by a worker, for example "Downloading installer file" or
        /// "Install failure". Returns an empty string after any exception other than an
        /// interruption.
        /// </summary>
        public string GetInstallationStatus()
        {
            try
            {
                return MultipleFileAccess.ReadAllText(LocalStorage.GetCloudEndureInstallationStatusFile());
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
            return "";
        }

        /// <summary>
        /// Service names of the agent. GetAgentStatus checks only the first one.
        /// </summary>
        public const string AgentServiceName = "AwsReplicationService";
        public const string AgentServiceName2 = "AwsReplicationPostConvertService";
        public const string AgentServiceName3 = "AwsReplicationVolumeUpdaterService";
        public const string AgentServiceName4 = "AwsReplicationDriverLogger";
        public const string AgentServiceName5 = "AwsReplicationLogger";
        /// <summary>
        /// All five process-name constants hold the same value.
        /// </summary>
        public const string AgentServiceProcessNameWithoutExt = "windows_service_wrapper";
        public const string AgentServiceProcessNameWithoutExt2 = "windows_service_wrapper";
        public const string AgentServiceProcessNameWithoutExt3 = "windows_service_wrapper";
        public const string AgentServiceProcessNameWithoutExt4 = "windows_service_wrapper";
        public const string AgentServiceProcessNameWithoutExt5 = "windows_service_wrapper";

        /// <summary>
        /// Maps the main service state to a label. Running gives "RUN", any other existing state
        /// gives "STOP", and a missing service gives "NOT INSTALLED" with a space. Returns an empty
        /// string after a non-interrupt exception.
        /// </summary>
        public string GetAgentStatus()
        {
            try
            {
                // The initial value is only a default; the out argument of DoesServiceExist
                // replaces it.
                ServiceControllerStatus serviceStatus = ServiceControllerStatus.Stopped;
                if (ServiceHelper.DoesServiceExist(AgentServiceName, out serviceStatus))
                {
                    return serviceStatus == ServiceControllerStatus.Running ? AllStatus.RUN.ToString() : AllStatus.STOP.ToString();
                }
                return AllStatus.NOT_INSTALLED.ToString().Replace("_", " ");
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
            return "";
        }
    }
}
