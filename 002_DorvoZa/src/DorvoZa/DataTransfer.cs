using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Security.Permissions;

using Utility;

namespace DorvoZa
{
    internal class DataTransfer : ThreadBase
    {
        int sleepTime = (int)Parameters.WatchdogConsecutiveDataSendInterval.TotalSeconds;
        protected override void Run()
        {
            DateTime now = default(DateTime), lastCheckTime = default(DateTime), lastWatchdogCheckTime = default(DateTime);
            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is started.");
                Thread.Sleep(Parameters.InitialDelay);
                now = DateTime.UtcNow;
                lastCheckTime = now;
                lastWatchdogCheckTime = now;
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

                    if (lastCheckTime + Parameters.WatchdogDataSendInterval <= now)
                    {
                        Transfer(Parameters.CTR);
                        lastCheckTime = now;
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

        private void Transfer(CpuTimeReduction CTR)
        {
            try
            {
                DirectoryInfo dataFoder = new DirectoryInfo(LocalStorage.GetDataFolder());

                int numOfFailedUploads = 0;
                int numOfFilesDeleted = 0;

                System.Random random = new Random(Guid.NewGuid().GetHashCode());
                int oldSleepTime = this.sleepTime;

                foreach (FileInfo fileInfo in dataFoder.GetFiles())
                {
                    CTR.ReduceCpuTime();
                    if (fileInfo.Name.Contains("not_done"))
                    {
                        continue;
                    }

                    if (fileInfo.Length > 5000000)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "Too big file. Size = " + fileInfo.Length + ". File = " + fileInfo.Name + ".");
                        FileHelper.DeleteFile(fileInfo.FullName);
                        continue;
                    }
                        FileType fileType = GetFileType(fileInfo.Name);

                        if (fileType == FileType.Unknown || (Parameters.CmdEnabled[(int)AllCommand.STOP_SENDING_LOG] && fileType == FileType.WindowsLog) || (Parameters.CmdEnabled[(int)AllCommand.STOP_SENDING_DATA] && fileType == FileType.WindowsData))
                        {
                            FileHelper.DeleteFile(fileInfo.FullName);
                            continue;
                        }

                        bool uploaded = Curl.UploadFile(Parameters.UploadURL, Parameters.SystemKey, Parameters.AccountId, fileInfo.FullName, fileInfo.Name, 1, Parameters.CurlWaitingTime, fileType);
                        if (uploaded == true)
                        {
                            FileHelper.DeleteFile(fileInfo.FullName);
                        }
                        else
                        {
                            numOfFailedUploads++;
                        }

                        if (numOfFailedUploads > 10000)
                        {
                            FileHelper.DeleteFile(fileInfo.FullName);
                            numOfFilesDeleted++;
                        }

                        if (uploaded)
                        {
                            this.sleepTime = Math.Max((int)Parameters.WatchdogConsecutiveDataSendInterval.TotalSeconds, this.sleepTime / 2);
                        }
                        else
                        {
                            this.sleepTime = Math.Min((int)Parameters.WatchdogMaxConsecutiveDataSendInterval.TotalSeconds, this.sleepTime * 2);
                            if (this.sleepTime >= Parameters.WatchdogMaxConsecutiveDataSendInterval.TotalSeconds)
                            {
                                this.sleepTime += (int)(100.0 * random.NextDouble());
                            }
                        }

                    if (oldSleepTime != this.sleepTime)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "Changing sleep time from " + oldSleepTime + " to " + this.sleepTime + " seconds.");
                        oldSleepTime = this.sleepTime;
                    }

                    Thread.Sleep(this.sleepTime * 1000);
                    
                }
                if (numOfFilesDeleted > 0)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Files were deleted due to too many files. Num of files deleted = " + numOfFilesDeleted + ".");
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

        public static FileType GetFileType(string fileName)
        {
            try
            {
                int splitIndex = fileName.IndexOf('_');
                if (splitIndex >= 0)
                {
                    string filePrefix = fileName.Substring(0, splitIndex);
                    FileType fileType;
                    if (Parameters.FileTypeDic.TryGetValue(filePrefix, out fileType))
                    {
                        return fileType;
                    }
                    else
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "Failed to find a file type. File name = " + fileName);
                    }
                }
                else
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "File name don't include '_'. File name = " + fileName);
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
            return FileType.Unknown;
        }

        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        public static void SendLogImmediately(string url, string systemKey, string accountId, CpuTimeReduction CTR, int NumOfAttempts, TimeSpan CurlWaitingTime)
        {
            try
            {
                string logFile = LocalStorage.GetLogFile();

                if (!File.Exists(logFile))
                {
                    return;
                }

                string log = MultipleFileAccess.ReadAllText(logFile);
                MultipleFileAccess.WriteAllText(logFile, string.Empty);
                CTR.ReduceCpuTime();
                if (log != "")
                {
                    string fileName = string.Format("{0}_{1}", "log", Util.GetUnixMilliSec(DateTime.UtcNow));

                    string result = FileDbHelper.CompressToFile(log, fileName, LocalStorage.GetTempFolder(), CTR);
                    if (result != "")
                    {

                        if (Curl.UploadFile(url, systemKey, accountId, result, fileName, NumOfAttempts, CurlWaitingTime, FileType.WindowsLog))
                        {
                            if (!Parameters.IsDebugMsi)
                            {
                                FileHelper.DeleteFile(result);
                            }
                        }
                        else
                        {
                            string finalFilePath = Path.Combine(LocalStorage.GetDataFolder(), fileName);
                            string tempFilePath = finalFilePath + "_not_done";
                            if (Parameters.IsDebugMsi)
                            {
                                FileHelper.CopyFile(result, tempFilePath);
                            }
                            else
                            {
                                File.Move(result, tempFilePath);
                            }

                            if (FileHelper.FileExists(tempFilePath))
                            {
                                File.Move(tempFilePath, finalFilePath);
                            }
                        }
                    }
                    else
                    {
                        MultipleFileAccess.AppendText(logFile, log.TrimEnd()); // Put back what was not compressed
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
