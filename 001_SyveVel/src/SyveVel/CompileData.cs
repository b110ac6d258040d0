/*
 * Runs a background thread that periodically gathers the contents of the non-empty files in the
 * SCRATCH folder and writes them as one compressed batch into the DATA folder, plus the TEMP
 * folder when the debug flag is set. Each file's text is wrapped in an element named after the
 * file, and the whole batch goes inside a CCAgent root element. Run loops until stopFlag is set or
 * the monitor thread is found stopped, and calls Compile once per AgentCompileInterval. Compile
 * reads and truncates each scratch file under one exclusive handle. The shared Parameters.CTR
 * throttles CPU between steps.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Utility;

namespace SyveVel
{
    // Compile data files into a file and store into DATA folder.
    // NOTE: Collect data files only from SCRATCH folder.
    class CompileData : ThreadBase
    {
        /// <summary>
        /// Passes the class's own name, "CompileData", to ThreadBase through reflection.
        /// </summary>
        public CompileData()
            : base(MethodBase.GetCurrentMethod().DeclaringType.Name)
        {
            // Do nothing.
        }

        protected override void Run()
        {
            // The three timestamps start at DateTime.MinValue. If the startup block throws before
            // they are set, both interval checks fire on the first loop pass.
            DateTime UtcNow = new DateTime();
            DateTime lastExeTime = new DateTime();
            DateTime lastTime4CheckMonitorThread = new DateTime();
            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is started.", "", true);
                // The timestamps are taken after this delay, so the first compile runs one
                // AgentCompileInterval after the delay ends, not at once.
                Thread.Sleep(Parameters.InitialDelay);

                UtcNow = DateTime.UtcNow;
                lastExeTime = UtcNow;
                lastTime4CheckMonitorThread = UtcNow;
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
            }

            // The loop ends only on stopFlag or a failed monitor check. An exception in an
            // iteration is logged at the catch below, and the loop goes on.
            while (true)
            {
                try
                {
                    if (stopFlag)
                    {
                        break;
                    }
                    else
                    {
                        UtcNow = DateTime.UtcNow;
                        // Once per CheckMonitorThreadInteral the thread asks SyveVelService
                        // whether MonitorA is running. If it is not, this thread leaves its loop
                        // too.
                        if ((lastTime4CheckMonitorThread + Parameters.CheckMonitorThreadInteral) <= UtcNow)
                        {
                            if (!SyveVelService.IsMonitorThreadRunning())
                            {
                                Logger.WriteLine(MethodBase.GetCurrentMethod(), "MonitorA thread is stopped.", "", true);
                                break;
                            }
                            lastTime4CheckMonitorThread = UtcNow;
                        }

                        // With an interval of 60 s and lastExeTime 10:00:00, the compile fires on
                        // the first wake at or after 10:01:00. lastExeTime then becomes that wake
                        // time, so the sleep granularity shifts later passes.
                        if ((lastExeTime + Parameters.AgentCompileInterval) <= UtcNow)
                        {
                            Compile(Parameters.CTR);
                            lastExeTime = UtcNow;
                        }

                        // DefaultSleepTime sets how often the stop flag and both timers are
                        // checked.
                        Thread.Sleep(Parameters.DefaultSleepTime);
                    }
                }
                catch (Exception x)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
                }
            }

            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is stopped.", "", true);
        }

        /// <summary>
        /// Builds one batch from the scratch files in listing order, then compresses it to a file
        /// named after the current time. Files read in this pass are left empty, so their rows are
        /// not read again.
        /// </summary>
        private void Compile(CpuTimeReduction CTR)
        {
            try
            {
                int fileCount = new DirectoryInfo(LocalStorage.GetDataFolder()).GetFiles().Length;
                // With more than 10000 files in DATA the whole pass is skipped. The scratch files
                // are left untouched and keep growing until a later pass finds DATA smaller.
                if (fileCount > 10000)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Skipped due to too many files in DATA folder. # of files = " + fileCount.ToString() + ".", "", true);
                    return;
                }
                CTR.ReduceCpuTime();

                StringBuilder data = new StringBuilder();
                string fileData = "";
                DirectoryInfo dirInfo = new DirectoryInfo(LocalStorage.GetScratchFolder());
                foreach (FileInfo fileInfo in dirInfo.GetFiles())
                {
                    CTR.ReduceCpuTime();

                    // A file that cannot be opened or read here is logged and skipped. It is tried
                    // again on the next pass.
                    try
                    {
                        if (fileInfo.Length == 0)
                        {
                            continue;
                        }
                        else
                        {
                            // A file over 5,000,000 bytes is emptied without being read, so its
                            // rows are dropped, and only the event is logged.
                            if (fileInfo.Length > 5000000L)
                            {
                                MultipleFileAccess.WriteAllText(fileInfo.FullName, String.Empty);
                                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Too big file. Size = " + fileInfo.Length.ToString() + ". File = " + fileInfo.Name + ".", "", true);
                                continue;
                            }

                            // For example, "Memory_DATA.txt" gives the tag "Memory". A name
                            // without that suffix keeps its whole name, extension included.
                            string fileTag = fileInfo.Name.Replace("_DATA.txt", "");

                            // Read and empty the file under one exclusive handle, so that no row appended in between is lost.
                            using (FileStream fs = File.Open(fileInfo.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                            using (StreamReader sr = new StreamReader(fs))
                            {
                                fileData = sr.ReadToEnd();
                                fs.SetLength(0);
                            }
                            // The file can already be empty by the time it is opened, and then it
                            // adds nothing to the batch.
                            if (fileData.Length > 0)
                            {
                                // The file text is appended as is between an opening tag and a
                                // closing tag named fileTag.
                                data.Append("<" + fileTag + ">" + Environment.NewLine);
                                data.Append(fileData);
                                data.Append("</" + fileTag + ">" + Environment.NewLine);

                                // The size is checked after the append, so a batch can pass
                                // 5,000,000 characters by up to one file. Files not yet reached
                                // stay for the next pass.
                                if (data.Length > 5000000L)
                                {
                                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Too big data. Size = " + data.Length.ToString() + ".", "", true);
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);

                        // An interrupt is rethrown to leave the file loop. The outer catch
                        // rethrows it again to Run.
                        if (x.GetType() == typeof(ThreadInterruptedException))
                        {
                            throw new ThreadInterruptedException();
                        }
                    }
                }

                // An empty batch writes no file.
                if (data.Length > 0)
                {
                    CTR.ReduceCpuTime();
                    string systemKey = XmlTemplate.GetSystemKey(LocalStorage.GetSystemKeyFile(), true);
                    string accountId = JsonTemplate.GetAccountId(LocalStorage.GetAccountIdFile(), true);

                    // In the aspect of performance, do not use XmlDocument.CreateElement(), XmlAttribute.CreateAttribute() and XmlAttribute.SetAttributeNode().
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, the document cannot load external resources.
                    doc.XmlResolver = null;
                    // An attribute node is used only to render escaped text. OuterXml gives
                    // name="value" with special characters escaped; a value a&b becomes
                    // customerKey="a&amp;b".
                    XmlAttribute xmlAttrCK = doc.CreateAttribute("customerKey");
                    xmlAttrCK.InnerText = Parameters.CustomerKey;
                    string xmlAttrCK2 = xmlAttrCK.OuterXml;
                    XmlAttribute xmlAttrSK = doc.CreateAttribute("systemKey");
                    xmlAttrSK.InnerText = systemKey;
                    string xmlAttrSK2 = xmlAttrSK.OuterXml;

                    CTR.ReduceCpuTime();
                    XmlAttribute xmlAttrAID = doc.CreateAttribute("accountId");
                    xmlAttrAID.InnerText = accountId;
                    string xmlAttrAID2 = xmlAttrAID.OuterXml;

                    // The root element carries the version, osType and the three escaped
                    // attributes, then a newline and the batch.
                    string body = String.Format("<CCAgent agentVersion=\"{0}\" osType=\"Windows\" {1} {2} {3}>{4}{5}</CCAgent>",
                        Parameters.Version,
                            xmlAttrCK2,
                            xmlAttrSK2,
                            xmlAttrAID2,
                        Environment.NewLine,
                        data.ToString());
                    // The name is "data_" followed by the current Unix time in milliseconds.
                    string fileName = String.Format("{0}_{1}", "data", Util.GetUnixMilliSec(DateTime.UtcNow));

                    // Create compressed files in the DATA folder for main thread.
                    FileDbHelper.CompressToFile(body, fileName, LocalStorage.GetDataFolder(), CTR);

                    // Create compressed files in the TEMP folder for debugging.
                    if (Parameters.IsDebugMsi)
                    {
                        // The same body and name are written a second time, here into TEMP.
                        FileDbHelper.CompressToFile(body, fileName, LocalStorage.GetTempFolder(), CTR);
                    }

                    // Help garbase collector.
                    data = null;
                    // The references to the large strings are dropped before a forced collection,
                    // so that the collection can reclaim them.
                    body = null;
                    GC.Collect();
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
