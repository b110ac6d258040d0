/*
 * Installs, uninstalls and runs assessments with the Data Migration Assistant, each job on its own
 * background thread. Install downloads an MSI, checks its signature, runs msiexec silently and
 * judges the result from the exit code and the MSI log. Assessment parses the JSON in the option
 * field, checks it, then runs DmaCmd.exe once for each database and target platform pair. Each
 * worker reports progress through a ThirdPartyStatus under the dma key and stores results with
 * FileDbHelper.Record. Every failure path logs, sets a failure status, records one item and
 * returns; a ThreadInterruptedException is rethrown after recording.
 */
using System;
using System.ServiceProcess;
using System.Management;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security;

using Utility;
using static Utility.Util;
using static Utility.Logger;
using static Utility.FileHelper;

namespace DorvoZa
{
    /// <summary>
    /// A host and port pair; the defaults are an empty host and port -1.
    /// </summary>
    internal class ScanElement
    {
        public string host = "";
        public int port = -1;
    }
    /// <summary>
    /// Each public method assigns a new Thread to its field on every call, so a second call
    /// replaces the reference to an earlier thread that may still be running.
    /// </summary>
    internal class DMA
    {
        /// <summary>
        /// These fields hold the most recently started worker for each job. They are background
        /// threads, so they do not keep the process alive on their own.
        /// </summary>
        public Thread installThread;
        public Thread uninstallThread;
        public Thread assessmenThread;

        /// <summary>
        /// Appears only in messages; the uninstall looks the product up by the longer name passed
        /// to UninstallHelper.UninstallProduct, not by this value.
        /// </summary>
        string productName = "Data Migration Assistant";

        /// <summary>
        /// Returns as soon as the worker thread starts. The install outcome reaches callers only
        /// through the status entry and the recorded items, not through a return value.
        /// </summary>
        public void Install()
        {
            try
            {
                installThread = new Thread(Main_Install);
                installThread.IsBackground = true;
                installThread.Start();
            }
            catch (Exception ex)
            {
                // Failures to create or start the thread are logged and swallowed, so the caller
                // sees no error.
                WriteLine(MethodBase.GetCurrentMethod(),
                    Util.GetExceptionMsg(ex));

                // Interruption is rethrown as a new ThreadInterruptedException so it still reaches
                // the caller.
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Same pattern as Install: starts Main_Uninstall on a background thread and returns at
        /// once.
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
                WriteLine(MethodBase.GetCurrentMethod(),
                    Util.GetExceptionMsg(ex));

                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Starts Main_RunAssessment, which reads the option field only once the thread runs, so
        /// option must be assigned before this call.
        /// </summary>
        public void RunAssessment()
        {
            try
            {
                assessmenThread = new Thread(Main_RunAssessment);
                assessmenThread.IsBackground = true;
                assessmenThread.Start();
            }
            catch (Exception ex)
            {
                WriteLine(MethodBase.GetCurrentMethod(),
                    Util.GetExceptionMsg(ex));

                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Steps run in a fixed order: download, signature check, silent msiexec run, then four
        /// checks in turn: helper error, timeout, exit code, and the success phrase in the MSI log.
        /// The first failing check records its message and returns. The finally block then records
        /// the MSI log text whenever it was read, on success and on failure alike.
        /// </summary>
        void Main_Install()
        {
            // Declared outside the try so the finally block can see it. It stays empty when the
            // run stops before the log is read (download or signature failure), and then finally
            // records nothing.
            string installLogFileContents = "";

            // tmpLogTag tags the result-message records and outputTag tags the raw MSI log
            // records; uninstall uses the same two tags.
            string tmpLogTag = TagName.DMA_INSTALLATION_OUTPUT_DATA.ToString();
            string outputTag = TagName.DMA_INSTALLATION_LOG_DATA.ToString();

            // Writes to the installStatus property of the dma entry, starting with an empty value.
            ThirdPartyStatus thirdPartyStatus = new ThirdPartyStatus(
                JsonKey.dma.ToString(),
                JsonKey.installStatus.ToString(),
                ""
                );

            // Removes the uninstallStatus property, the one Main_Uninstall writes, before the
            // install writes its own status.
            thirdPartyStatus.RemoveProperty(JsonKey.uninstallStatus.ToString());

            // One dictionary serves every Record call in this method; only the "data" key is set,
            // and each call overwrites it.
            Dictionary<string, string> reportItem = new Dictionary<string, string>();

            try
            {
                // Download DMA installer
                string installerFileName = LocalStorage.DmaInstallerFileName;
                // localInstaller is the local path the download is written to and later run;
                // installerFileName is the name passed to the download.
                string localInstaller = LocalStorage.GetDmaInstallerFile();
                string resultText = "";
                string installProcessStdout = "";

                // Status texts come from enum names with underscores turned into spaces, for
                // example Downloading_installer_file becomes "Downloading installer file".
                string status = InstallationStatus.Downloading_installer_file.ToString().Replace("_", " ");
                WriteLine(MethodBase.GetCurrentMethod(), status);
                thirdPartyStatus.SetStatus(status);

                // The account parameters and a download-specific wait time go with the request; a
                // false result ends the install before anything is run.
                bool httpSuccess = Curl.DownloadFile(Parameters.DownloadURL, installerFileName,
                    Parameters.SystemKey, Parameters.AccountId, localInstaller, Parameters.CurlWaitingTime_FileDownload);
                Parameters.CTR.ReduceCpuTime();

                if (!httpSuccess)
                {
                    resultText = "Failed to download the installer file from Agent Manager.";
                    WriteLine(MethodBase.GetCurrentMethod(), resultText);

                    thirdPartyStatus.SetStatus(InstallationStatus.failure.ToString());
                    reportItem["data"] = resultText;
                    FileDbHelper.Record("",
                        reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                    return;
                }

                // Only a return code of 0 lets the installer run; any other value is put into the
                // message and the file is never executed.
                uint verifyReturnCode = CertificateHelper.WinVerifyTrust(localInstaller);
                if (verifyReturnCode != 0)
                {
                    resultText = "Failed to verify that the installer file is signed by a code signing certificate." +
                        " Verify return code = " + verifyReturnCode.ToString() + ".";
                    WriteLine(MethodBase.GetCurrentMethod(), resultText);

                    thirdPartyStatus.SetStatus(InstallationStatus.failure.ToString());
                    reportItem["data"] = resultText;
                    FileDbHelper.Record("",
                        reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                    return;
                }
                Parameters.CTR.ReduceCpuTime();

                // Execute the DMA installer
                status = InstallationStatus.Installing_DMA.ToString().Replace("_", " ");
                WriteLine(MethodBase.GetCurrentMethod(), status);
                thirdPartyStatus.SetStatus(status);

                ProcessHelper tmpProcessHelper = new ProcessHelper();

                // Start msiexec.exe
                var tmpExecutable = "cmd.exe";
                // Runs msiexec through cmd /C: /i installs the package, /qn shows no UI,
                // /norestart suppresses any reboot, and /l*vx writes a verbose log with extra
                // debug data to the DMA install log file. Both paths are quoted so spaces in them
                // survive.
                var tmpArguments = string.Format("/C msiexec /i \"{0}\" /qn /norestart /l*vx \"{1}\"",
                    localInstaller, LocalStorage.GetDmaInstallLogFile());
                string errorMsg = "";
                bool isFinished;
                // Only a starting value; StartProcess overwrites it through its out parameter.
                int exitCode = -2;
                string errorOutput;

                // The process timeout comes from Parameters.WaitingTime_InstallCloudEndureAgent;
                // the timeout message shows this value in minutes.
                TimeSpan totalWaitingTime = Parameters.WaitingTime_InstallCloudEndureAgent;
                // The return value is the process's standard output. errorMsg is non-empty when
                // the helper itself failed, and isFinished is false when the wait time ran out.
                installProcessStdout = tmpProcessHelper.StartProcess(tmpExecutable, tmpArguments,
                    out errorMsg, out isFinished, out exitCode, out errorOutput, totalWaitingTime,
                    Parameters.SleepTime_AsynchronousReadType1, true, ReadLineAsyncType.StandardError);

                // The log is read before any check, so the finally block can record it on every
                // later path, including exceptions thrown after this point.
                installLogFileContents = MultipleFileAccess.ReadAllText(LocalStorage.GetDmaInstallLogFile());

                // Checked first because a helper failure leaves isFinished and exitCode without
                // meaning.
                if (errorMsg != "")
                {
                    resultText = "Failed to install " + productName + "." + Environment.NewLine;
                    resultText += "Detail: " + errorMsg;
                    WriteLine(MethodBase.GetCurrentMethod(), resultText);

                    thirdPartyStatus.SetStatus(InstallationStatus.failure.ToString());
                    reportItem["data"] = resultText;
                    FileDbHelper.Record("",
                        reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                    return;
                }
                Parameters.CTR.ReduceCpuTime();

                // A timed-out run is reported with its limit in minutes and any output captured so
                // far.
                if (!isFinished)
                {
                    resultText = "Failed to install " + productName + "." + Environment.NewLine;
                    resultText += "Detail: The running time of msiexec.exe was more than " + totalWaitingTime.TotalMinutes.ToString() + " min.";
                    if (installProcessStdout != "")
                    {
                        resultText += Environment.NewLine + "Output: " + Environment.NewLine + installProcessStdout;
                    }
                    WriteLine(MethodBase.GetCurrentMethod(), resultText);

                    thirdPartyStatus.SetStatus(InstallationStatus.failure.ToString());
                    reportItem["data"] = resultText;
                    FileDbHelper.Record("",
                        reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                    return;
                }

                // Only exit code 0 passes; every other code is reported as a failure with the code
                // in the message.
                if (exitCode != 0)
                {
                    resultText = "Failed to install " + productName + ". Exit code = " + exitCode.ToString() + ".";
                    if (installProcessStdout != "")
                    {
                        resultText += Environment.NewLine + "Output: " + Environment.NewLine + installProcessStdout;
                    }
                    WriteLine(MethodBase.GetCurrentMethod(), resultText);

                    thirdPartyStatus.SetStatus(InstallationStatus.failure.ToString());
                    reportItem["data"] = resultText;
                    FileDbHelper.Record("",
                        reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                    return;
                }
                Parameters.CTR.ReduceCpuTime();

                // Exit code 0 alone is not enough: the MSI log must also contain this exact,
                // case-sensitive phrase. An empty or unreadable log therefore fails here.
                string messageOfSuccessfulInitilization = "Installation completed successfully";
                if (!installLogFileContents.Contains(messageOfSuccessfulInitilization))
                {
                    resultText = "Failed to install " + productName + ". The string, " + messageOfSuccessfulInitilization + ", does not exist in the MSI log file.";
                    if (installProcessStdout != "")
                    {
                        resultText += Environment.NewLine + "Output: " + Environment.NewLine + installProcessStdout;
                    }
                    WriteLine(MethodBase.GetCurrentMethod(), resultText);

                    thirdPartyStatus.SetStatus(InstallationStatus.failure.ToString());
                    reportItem["data"] = resultText;
                    FileDbHelper.Record("",
                        reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                    return;
                }
                Parameters.CTR.ReduceCpuTime();

                // Standard output, when present, is appended to the success text too, so the
                // record holds the full run output.
                resultText = productName + " installation was successful.";
                if (installProcessStdout != "")
                {
                    resultText += Environment.NewLine + "Output: " + Environment.NewLine + installProcessStdout;
                }
                WriteLine(MethodBase.GetCurrentMethod(), resultText);

                thirdPartyStatus.SetStatus(InstallationStatus.success.ToString());
                reportItem["data"] = resultText;
                FileDbHelper.Record("",
                    reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                return;
            }
            catch (Exception ex)
            {
                // Any exception in the steps above is reported as an install failure with the
                // exception text as detail.
                string resultText = "Failed to install " + productName + "." + Environment.NewLine;
                resultText += "Detail: " + Util.GetExceptionMsg(ex);
                WriteLine(MethodBase.GetCurrentMethod(), resultText);

                thirdPartyStatus.SetStatus(InstallationStatus.failure.ToString());
                reportItem["data"] = resultText;
                FileDbHelper.Record("",
                    reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                // Rethrown after recording so interruption still propagates; the finally block
                // still runs and may record the log.
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }

                return;
            }
            finally
            {
                // Runs after every return and after the rethrow. It reuses reportItem, replacing
                // the result message in "data" with the whole MSI log, and records it under the
                // log tag.
                if (installLogFileContents != "")
                {
                    reportItem["data"] = installLogFileContents;
                    FileDbHelper.Record("",
                        reportItem, outputTag, DateTime.UtcNow, null, Parameters.CTR);
                }
            }
        }

        /// <summary>
        /// JSON command text read by Main_RunAssessment; its expected shape is the sample inside
        /// that method. The password arrives in it as plain text.
        /// </summary>
        public string option = "";

        /// <summary>
        /// Uninstalls by product name through UninstallHelper, then records the result. Unlike
        /// install, the uninstall log is recorded only after a successful uninstall, not on failure
        /// or in the catch.
        /// </summary>
        void Main_Uninstall()
        {
            // Uses the same two tags as the install, so install and uninstall records share a tag.
            string tmpLogTag = TagName.DMA_INSTALLATION_OUTPUT_DATA.ToString();
            string outputTag = TagName.DMA_INSTALLATION_LOG_DATA.ToString();

            ThirdPartyStatus thirdPartyStatus = new ThirdPartyStatus(
                JsonKey.dma.ToString(),
                JsonKey.uninstallStatus.ToString(),
                ""
                );

            // The mirror of the install's step: removes installStatus before uninstallStatus is
            // written.
            thirdPartyStatus.RemoveProperty(JsonKey.installStatus.ToString());

            Dictionary<string, string> reportItem = new Dictionary<string, string>();

            try
            {
                // Uninstall 
                string uninstallLogFile = LocalStorage.GetDmaUninstallLogFile();

                string status = InstallationStatus.Uninstalling_DMA.ToString().Replace("_", " ");
                WriteLine(MethodBase.GetCurrentMethod(), status);
                thirdPartyStatus.SetStatus(status);

                // Results are judged by the returned text: an empty string means success and
                // anything else is error detail.
                string result = UninstallHelper.UninstallProduct("Microsoft Data Migration Assistant",
                    uninstallLogFile, false);
                Parameters.CTR.ReduceCpuTime();

                string resultText = "";
                if (result != "")
                {
                    resultText = "Failed to uninstall " + productName + "." + Environment.NewLine;
                    resultText += "Detail: " + result;
                    WriteLine(MethodBase.GetCurrentMethod(), resultText);

                    thirdPartyStatus.SetStatus(InstallationStatus.failure.ToString());
                    reportItem["data"] = resultText;
                    FileDbHelper.Record("",
                        reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                    return;
                }
                Parameters.CTR.ReduceCpuTime();

                resultText = productName + " uninstallation was successful.";
                WriteLine(MethodBase.GetCurrentMethod(), resultText);

                thirdPartyStatus.SetStatus(InstallationStatus.success.ToString());
                reportItem["data"] = resultText;
                FileDbHelper.Record("",
                    reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                // Reached only on success; a failed uninstall records its error text but never the
                // uninstall log.
                string uninstallLogFileContents = MultipleFileAccess.ReadAllText(LocalStorage.GetDmaUninstallLogFile());
                if (uninstallLogFileContents != "")
                {
                    reportItem["data"] = uninstallLogFileContents;
                    FileDbHelper.Record("",
                        reportItem, outputTag, DateTime.UtcNow, null, Parameters.CTR);
                }

                return;
            }
            catch (Exception ex)
            {
                string resultText = "Failed to uninstall " + productName + "." + Environment.NewLine;
                resultText += "Detail: " + Util.GetExceptionMsg(ex);
                WriteLine(MethodBase.GetCurrentMethod(), resultText);

                thirdPartyStatus.SetStatus(InstallationStatus.failure.ToString());
                reportItem["data"] = resultText;
                FileDbHelper.Record("",
                    reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }

                return;
            }
        }

        /// <summary>
        /// Parses option, checks that every key is present, then that every value is usable, and
        /// finds DmaCmd.exe. It then runs one assessment for each unique database and platform
        /// pair. The first failing pair records its failure and ends the method, so later pairs
        /// never run; earlier successes stay recorded. Each success records a message item and the
        /// JSON report.
        /// </summary>
        void Main_RunAssessment()
        {
            string tmpLogTag = TagName.DMA_ASSESSMENT_OUTPUT_DATA.ToString();

            ThirdPartyStatus thirdPartyStatus = new ThirdPartyStatus(
                JsonKey.dma.ToString(),
                JsonKey.assessmentStatus.ToString(),
                ""
                );

            // These start as "n/a" so failures before parsing still fill every report field. They
            // are updated as parsing and the loops go on, so a failure reports the instance,
            // database and platform being handled at that moment.
            string instanceName = "n/a";
            string databaseName = "n/a";
            string targetPlatform = "n/a";
            // Every record from this method carries instance_name, database_name and
            // target_platform besides data.
            Dictionary<string, string> reportItem = new Dictionary<string, string>();

            try
            {
                // Check json strings of option
                // The argument option was passed
                //     {
                //         "RUN_DMA_ASSESSMENT": {
                //             "authType": "[AUTH_TYPE]",
                //             "userName": "[USER_NAME]",
                //             "password": "[PASSWORD]",
                //             "instanceName": "[INSTANCE_NAME]",
                //             "databaseName": [
                //                         "[DB1_NAME]",
                //                         "[DB2_NAME]",
                //                  ],
                //             "targetPlatform": [
                //                         "[PLATFORM1]",
                //                         "[PLATFORM2]",
                //                  ]
                //         }
                //     }

                string runDmaAssessmentKey = "RUN_DMA_ASSESSMENT";
                // The status starts as this text and later changes to the pair being assessed,
                // then to success or a failure text.
                string resultText = "Assessment started";
                WriteLine(MethodBase.GetCurrentMethod(), resultText);
                thirdPartyStatus.SetStatus(resultText);

                // Parse option
                JObject jsonObject = null;
                try
                {
                    // Invalid JSON, or JSON whose root is not an object, throws here and is
                    // reported as a parse failure without reaching the key checks.
                    jsonObject = JObject.Parse(option);
                }
                catch (Exception ex)
                {
                    resultText = "Failed to run DMA assessment." + Environment.NewLine;
                    resultText += "Detail: Parsing the command option failed. " + Util.GetExceptionMsg(ex);
                    WriteLine(MethodBase.GetCurrentMethod(), resultText + " " + Util.GetExceptionMsg(ex));

                    thirdPartyStatus.SetStatus("failure (instance = " + instanceName +
                        ", db = " + databaseName +
                        ", platform = " + targetPlatform + ")");
                    reportItem["instance_name"] = instanceName;
                    reportItem["database_name"] = databaseName;
                    reportItem["target_platform"] = targetPlatform;
                    reportItem["data"] = resultText;
                    FileDbHelper.Record("",
                        reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                    return;
                }
                Parameters.CTR.ReduceCpuTime();

                string message = "";
                JObject downloadObject = null;
                string authType = "";
                string userName = "";
                SecureString password = null;
                JArray databaseNameArray = null;
                JArray targetPlatformArray = null;
                // Check necessary strings
                for (int i = 0; i < 1; i++)
                {
                    // The single-pass loop lets each missing key break out with its own message;
                    // only the first missing key is reported. A value that is present but not a
                    // JSON object makes this cast throw, which goes to the outer catch.
                    downloadObject = (JObject)jsonObject[runDmaAssessmentKey];
                    if (downloadObject == null)
                    {
                        message = "The command option does not include " + runDmaAssessmentKey + " key.";
                        break;
                    }

                    // The string conversion gives null when the key is missing and throws when the
                    // value is an object or array; numbers become their text.
                    authType = (string)downloadObject["authType"];
                    if (authType == null)
                    {
                        message = "The command option does not include authType key in " + runDmaAssessmentKey + " key.";
                        break;
                    }
                    Parameters.CTR.ReduceCpuTime();

                    userName = (string)downloadObject["userName"];
                    if (userName == null)
                    {
                        message = "The command option does not include userName key in " + runDmaAssessmentKey + " key.";
                        break;
                    }

                    string passwordOfString = (string)downloadObject["password"];
                    if (passwordOfString == null)
                    {
                        message = "The command option does not include password key in " + runDmaAssessmentKey + " key.";
                        break;
                    }
                    // The password is moved into a SecureString, and both the local copy and the
                    // value in the parsed tree are set to empty right after.
                    password = SecureStringHelper.GetSecureString(passwordOfString);
                    passwordOfString = "";
                    downloadObject["password"] = "";
                    Parameters.CTR.ReduceCpuTime();

                    string tmpInstanceName = (string)downloadObject["instanceName"];
                    if (tmpInstanceName == null)
                    {
                        message = "The command option does not include instanceName key in " + runDmaAssessmentKey + " key.";
                        break;
                    }
                    // Assigned only after the key is found, so the earlier failure messages keep
                    // "n/a".
                    instanceName = tmpInstanceName;

                    // A databaseName value that is a single string instead of an array makes this
                    // cast throw, which goes to the outer catch.
                    databaseNameArray = (JArray)downloadObject["databaseName"];
                    if (databaseNameArray == null)
                    {
                        message = "The command option does not include databaseName key in " + runDmaAssessmentKey + " key.";
                        break;
                    }

                    targetPlatformArray = (JArray)downloadObject["targetPlatform"];
                    if (targetPlatformArray == null)
                    {
                        message = "The command option does not include targetPlatform key in " + runDmaAssessmentKey + " key.";
                        break;
                    }
                }

                if (message != "")
                {
                    resultText = "Failed to run DMA assessment." + Environment.NewLine;
                    resultText += "Detail: " + message;
                    WriteLine(MethodBase.GetCurrentMethod(), resultText);

                    thirdPartyStatus.SetStatus("failure (instance = " + instanceName +
                        ", db = " + databaseName +
                        ", platform = " + targetPlatform + ")");
                    reportItem["instance_name"] = instanceName;
                    reportItem["database_name"] = databaseName;
                    reportItem["target_platform"] = targetPlatform;
                    reportItem["data"] = resultText;
                    FileDbHelper.Record("",
                        reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                    return;
                }

                // The dictionaries act as sets: the values are always 0 and the keys drop
                // duplicates. For example ["db1","db1","db2"] gives two keys, so db1 is assessed
                // once. A null element becomes a null key, and the indexer throws.
                Dictionary<string, int> databaseNameDic = new Dictionary<string, int>();
                foreach (JToken tmpJToken in databaseNameArray)
                {
                    string tmpString = (string)tmpJToken;
                    databaseNameDic[tmpString] = 0;
                }

                Dictionary<string, int> targetPlatformDic = new Dictionary<string, int>();
                foreach (JToken tmpJToken in targetPlatformArray)
                {
                    string tmpString = (string)tmpJToken;
                    targetPlatformDic[tmpString] = 0;
                }
                Parameters.CTR.ReduceCpuTime();

                // Check the arguments of option
                for (int i = 0; i < 1; i++)
                {
                    // A second single-pass loop checks values in order: authType, userName,
                    // password, instanceName, the two lists, then quotes. Only the first problem
                    // found is reported.
                    if (authType == "")
                    {
                        message = "authType value is empty.";
                        break;
                    }
                    // The match is exact and case-sensitive against the enum names, so "windows"
                    // or "sqlserver" is rejected.
                    if (authType != AuthenticationType.Windows.ToString())
                    {
                        if (authType != AuthenticationType.SqlServer.ToString())
                        {
                            message = "authType is " + authType + ". authType must be " + AuthenticationType.Windows.ToString() +
                            " or " + AuthenticationType.SqlServer.ToString() + ".";
                            break;
                        }
                    }

                    if (userName == "")
                    {
                        message = "userName value is empty.";
                        break;
                    }

                    // userName and password are required for both auth types: SqlServer puts them
                    // in the connection string, and Windows uses them to start DmaCmd.exe as that
                    // user.
                    if (SecureStringHelper.GetStringFromSS(password) == "")
                    {
                        message = "password value is empty.";
                        break;
                    }

                    if (instanceName == "")
                    {
                        message = "instanceName value is empty.";
                        break;
                    }

                    if (databaseNameDic.Count == 0)
                    {
                        message = "databaseName value is empty.";
                        break;
                    }

                    if (targetPlatformDic.Count == 0)
                    {
                        message = "targetPlatform value is empty.";
                        break;
                    }

                    // Every value is placed inside double-quoted command-line arguments, and a
                    // quote in any of them would end an argument early and change the command.
                    if (instanceName.Contains("\"") || userName.Contains("\"") ||
                        SecureStringHelper.GetStringFromSS(password).Contains("\"") ||
                        databaseNameDic.Keys.Any(x => x.Contains("\"")) ||
                        targetPlatformDic.Keys.Any(x => x.Contains("\"")))
                    {
                        message = "The command option must not contain double quotation marks.";
                        break;
                    }
                }
                Parameters.CTR.ReduceCpuTime();

                if (message != "")
                {
                    resultText = "Failed to run DMA assessment." + Environment.NewLine;
                    resultText += "Detail: " + message;
                    WriteLine(MethodBase.GetCurrentMethod(), resultText);

                    thirdPartyStatus.SetStatus("failure (instance = " + instanceName +
                        ", db = " + databaseName +
                        ", platform = " + targetPlatform + ")");
                    reportItem["instance_name"] = instanceName;
                    reportItem["database_name"] = databaseName;
                    reportItem["target_platform"] = targetPlatform;
                    reportItem["data"] = resultText;
                    FileDbHelper.Record("",
                        reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                    return;
                }

                // Create command
                string executable = "DmaCmd.exe";
                string executablePath = "";

                // Find DmaCmd.exe path
                string path1 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +
                    "\\Microsoft Data Migration Assistant\\" + executable;
                executablePath = path1;
                if (!FileHelper.FileExists(path1))
                {
                    string path2 = Environment.GetEnvironmentVariable("ProgramFiles(x86)") +
                        "\\Microsoft Data Migration Assistant\\" + executable;
                    // When both paths are equal the second check is skipped and the message lists
                    // the folder once.
                    if ((path1 == path2) || (!FileHelper.FileExists(path2)))
                    {
                        resultText = "Failed to find the executable file (" + executable + "). Please check that " +
                            productName + " was successfully installed." + Environment.NewLine;
                        resultText += "Searched directory: ";
                        if (path1 == path2)
                        {
                            resultText += path1;
                        }
                        else
                        {
                            resultText += path1 + ", " + path2;
                        }
                        Parameters.CTR.ReduceCpuTime();

                        WriteLine(MethodBase.GetCurrentMethod(), resultText);

                        thirdPartyStatus.SetStatus("failure (instance = " + instanceName +
                            ", db = " + databaseName +
                            ", platform = " + targetPlatform + ")");
                        reportItem["instance_name"] = instanceName;
                        reportItem["database_name"] = databaseName;
                        reportItem["target_platform"] = targetPlatform;
                        reportItem["data"] = resultText;
                        FileDbHelper.Record("",
                            reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                        return;
                    }
                    executablePath = path2;
                }

                string result = "";
                string output = "";
                // Runs every database against every platform; for example two databases and three
                // platforms give six DmaCmd.exe runs, one after another.
                foreach (string tmpDatabaseName in databaseNameDic.Keys)
                {
                    Parameters.CTR.ReduceCpuTime();

                    databaseName = tmpDatabaseName;
                    foreach (string tmpPlatformName in targetPlatformDic.Keys)
                    {
                        targetPlatform = tmpPlatformName;
                        resultText = "Assessing (instance = " + instanceName +
                            ", db = " + databaseName +
                            ", platform = " + targetPlatform + ")";
                        WriteLine(MethodBase.GetCurrentMethod(), resultText);
                        thirdPartyStatus.SetStatus(resultText);

                        // The instance name is compared in upper case, so "mssqlserver" also
                        // selects the bare machine name. Any other name gives MACHINE\instance,
                        // for example HOST1\SQL2019.
                        string instanceToAssess = (instanceName.ToUpper() == "MSSQLSERVER") ?
                            System.Environment.MachineName : System.Environment.MachineName + "\\" + instanceName;

                        // ex. "Server=sql_instance;Initial Catalog=test;Integrated Security=true"
                        string arg = "/AssessmentName=\"TestAssessment\" /AssessmentDatabases=\"Server=" + instanceToAssess + ";Initial Catalog=" + databaseName + ";";
                        // argWithoutPassword follows arg step by step but masks the password as
                        // ***; it is used only for logging, and only arg is passed to the process.
                        string argWithoutPassword = arg;
                        // In C#, "\\\"" becomes \" on the command line, so the password sits as
                        // \"secret\" inside the outer quoted argument and reaches DmaCmd.exe as a
                        // literal quoted value.
                        if (authType == AuthenticationType.SqlServer.ToString())
                        {
                            // db username/password authentication
                            arg += "User Id=" + userName + ";Password=\\\"" + SecureStringHelper.GetStringFromSS(password) + "\\\";\" ";
                            argWithoutPassword += "User Id=" + userName + ";Password=\\\"***\\\";\" ";
                        }
                        else if (authType == AuthenticationType.Windows.ToString())
                        {
                            // Integrated windows authentication
                            arg += "Integrated Security=true\" ";
                            argWithoutPassword += "Integrated Security=true\" ";
                        }

                        // The feature parity option is added only for these three exact platform
                        // names; any other platform gets an extra space in its place.
                        string optionForUsingCompatibilityAnalizer = "";
                        if (targetPlatform == "AzureSqlDatabase" ||
                            targetPlatform == "ManagedSqlServer" ||
                            targetPlatform == "SqlServerLinux2017")
                        {
                            optionForUsingCompatibilityAnalizer = "/AssessmentEvaluateFeatureParity";
                        }
                        // Every pair writes to the same report file path, and
                        // /AssessmentOverwriteResult lets each run replace it. That is why the
                        // report is read and recorded right after each run, before the next pair
                        // overwrites it.
                        string argEnd = "/AssessmentTargetPlatform=\"" + targetPlatform + "\" " +
                            "/AssessmentEvaluateCompatibilityIssues " +
                            optionForUsingCompatibilityAnalizer + " " +
                            "/AssessmentOverwriteResult " +
                            "/AssessmentResultJson=\"" + LocalStorage.GetDmaAssessmentReportFile() + "\"";
                        arg += argEnd;
                        argWithoutPassword += argEnd;

                        Parameters.CTR.ReduceCpuTime();

                        // DmaCmd.exe runs with its own folder as the working directory.
                        string workingDirectory = Path.GetDirectoryName(executablePath);

                        // Only the masked command line is logged.
                        WriteLine(MethodBase.GetCurrentMethod(), executablePath + " " + argWithoutPassword);
                        ProcessHelper tmpProcessHelper = new ProcessHelper();
                        bool isFinished;
                        int exitCode = -2;
                        string errorOutput;

                        // The assessment timeout comes from
                        // Parameters.WaitingTime_InstallAsrConfigServer.
                        TimeSpan totalWaitingTime = Parameters.WaitingTime_InstallAsrConfigServer;
                        // With Windows auth the process is started as the given account, so the
                        // connection string's integrated security signs in as that user. With
                        // SqlServer auth it runs under the current account and the credentials
                        // travel in the connection string.
                        if (authType == AuthenticationType.Windows.ToString())
                        {
                            // In both calls the return value goes to result and is treated as
                            // process output, while the first out parameter, output, is treated as
                            // the helper's error text.
                            result = ProcessHelper.StartProcessWithUser(userName, password,
                                executablePath, arg, out output, out isFinished, out exitCode,
                                totalWaitingTime, Parameters.SleepTime_AsynchronousReadType1, false, ReadLineAsyncType.StandardError, workingDirectory);
                        }
                        else
                        {
                            result = tmpProcessHelper.StartProcess(executablePath, arg,
                                out output, out isFinished, out exitCode, out errorOutput, totalWaitingTime,
                                Parameters.SleepTime_AsynchronousReadType1, false, ReadLineAsyncType.StandardError, workingDirectory);
                        }
                        // Cleared at once so the string holding the plain password is no longer
                        // referenced here.
                        arg = "";

                        // A non-empty output means the helper failed to run the process, so
                        // timeout and exit code are not checked for this pair.
                        if (output != "")
                        {
                            resultText = "Failed to run DMA assessment. Instance name = " + instanceName +
                                ", database name = " + databaseName +
                                ", target platform = " + targetPlatform + "." + Environment.NewLine;
                            resultText += "Detail: " + output;
                            WriteLine(MethodBase.GetCurrentMethod(), resultText);

                            thirdPartyStatus.SetStatus("failure (instance = " + instanceName +
                                ", db = " + databaseName +
                                ", platform = " + targetPlatform + ")");
                            reportItem["instance_name"] = instanceName;
                            reportItem["database_name"] = databaseName;
                            reportItem["target_platform"] = targetPlatform;
                            reportItem["data"] = resultText;
                            FileDbHelper.Record("",
                                reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                            return;
                        }
                        Parameters.CTR.ReduceCpuTime();

                        // On timeout the message reports the limit in minutes plus any output
                        // captured so far.
                        if (!isFinished)
                        {
                            resultText = "Failed to run DMA assessment. Instance name = " + instanceName +
                                ", database name = " + databaseName +
                                ", target platform = " + targetPlatform + "." + Environment.NewLine;
                            resultText += "Detail: The running time of " + executable + " was more than " + totalWaitingTime.TotalMinutes.ToString() + " min.";
                            if (result != "")
                            {
                                resultText += Environment.NewLine + "Output: " + Environment.NewLine + result;
                            }
                            WriteLine(MethodBase.GetCurrentMethod(), resultText);

                            thirdPartyStatus.SetStatus("failure (instance = " + instanceName +
                                ", db = " + databaseName +
                                ", platform = " + targetPlatform + ")");
                            reportItem["instance_name"] = instanceName;
                            reportItem["database_name"] = databaseName;
                            reportItem["target_platform"] = targetPlatform;
                            reportItem["data"] = resultText;
                            FileDbHelper.Record("",
                                reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                            return;
                        }

                        // Only exit code 0 counts as a successful assessment for this pair.
                        if (exitCode != 0)
                        {
                            resultText = "Failed to run DMA assessment. Instance name = " + instanceName +
                                ", database name = " + databaseName +
                                ", target platform = " + targetPlatform + "." + Environment.NewLine;
                            resultText += "Detail:  " + executable + " exit code is not zero. It is " + exitCode.ToString() + ".";
                            if (result != "")
                            {
                                resultText += Environment.NewLine + "Output: " + Environment.NewLine + result;
                            }
                            WriteLine(MethodBase.GetCurrentMethod(), resultText);

                            thirdPartyStatus.SetStatus("failure (instance = " + instanceName +
                                ", db = " + databaseName +
                                ", platform = " + targetPlatform + ")");
                            reportItem["instance_name"] = instanceName;
                            reportItem["database_name"] = databaseName;
                            reportItem["target_platform"] = targetPlatform;
                            reportItem["data"] = resultText;
                            FileDbHelper.Record("",
                                reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                            return;
                        }
                        Parameters.CTR.ReduceCpuTime();

                        // Log
                        resultText = "DMA assessment was successful. Instance name = " + instanceName +
                            ", database name = " + databaseName +
                            ", target platform = " + targetPlatform + ".";
                        // The record carries the process output, but the log line below leaves it
                        // out.
                        if (result != "")
                        {
                            resultText += Environment.NewLine + "Output: " + Environment.NewLine + result;
                        }
                        WriteLine(MethodBase.GetCurrentMethod(), "DMA assessment was successful. Instance name = " + instanceName +
                            ", database name = " + databaseName +
                            ", target platform = " + targetPlatform + ".");
                        reportItem["instance_name"] = instanceName;
                        reportItem["database_name"] = databaseName;
                        reportItem["target_platform"] = targetPlatform;
                        reportItem["data"] = resultText;
                        FileDbHelper.Record("",
                            reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                        // Report file
                        reportItem["instance_name"] = instanceName;
                        // reportItem still holds this pair's keys; only "data" changes, to the
                        // JSON text just written by DmaCmd.exe, recorded under its own report tag.
                        reportItem["database_name"] = databaseName;
                        reportItem["target_platform"] = targetPlatform;
                        reportItem["data"] = MultipleFileAccess.ReadAllText(LocalStorage.GetDmaAssessmentReportFile());
                        FileDbHelper.Record("",
                            reportItem, TagName.DMA_ASSESSMENT_REPORT_DATA.ToString(), DateTime.UtcNow, null, Parameters.CTR);
                    }
                }

                // Plain success is set only after every pair has passed; a failure in any pair
                // returns before reaching this point.
                thirdPartyStatus.SetStatus(InstallationStatus.success.ToString());
                WriteLine(MethodBase.GetCurrentMethod(), "DMA assessment finished successfully.");
                return;
            }
            catch (Exception ex)
            {
                string resultText = "Failed to run DMA assessment." + Environment.NewLine;
                resultText += "Detail: " + Util.GetExceptionMsg(ex);
                WriteLine(MethodBase.GetCurrentMethod(), resultText);

                // The status and record name whichever instance, database and platform were
                // current when the exception was thrown, or "n/a" if parsing had not set them yet.
                thirdPartyStatus.SetStatus("failure (instance = " + instanceName +
                        ", db = " + databaseName +
                        ", platform = " + targetPlatform + ")");
                reportItem["instance_name"] = instanceName;
                reportItem["database_name"] = databaseName;
                reportItem["target_platform"] = targetPlatform;
                reportItem["data"] = resultText;
                FileDbHelper.Record("",
                    reportItem, tmpLogTag, DateTime.UtcNow, null, Parameters.CTR);

                // Interruption is rethrown after the failure is recorded, as in the other workers.
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }

                return;
            }
        }
    }
}
