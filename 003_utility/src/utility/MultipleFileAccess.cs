/*
 * Reads and writes text files that other processes may hold open at the same time, by repeating
 * single attempts with randomized, growing sleeps between failures. AppendText, WriteAllText and
 * the one-argument ReadAllText each loop over a one-shot helper. After the last failed attempt
 * they log and call ProcessHelper.CloseOpenedFile. Files above a size cap are emptied before an
 * append, or instead of being read. Failures come back as false, an empty string or an error text
 * rather than as exceptions; the exception is a thread interrupt, which is rethrown as
 * ThreadInterruptedException.
 */
using System;
using System.Threading;
using System.IO;

namespace Utility
{
    public class MultipleFileAccess
    {
        /// <summary>
        /// The loops stop only once the counter exceeds this value, so a call makes at most 31
        /// attempts and 30 sleeps.
        /// </summary>
        private const int MaxTrials = 30;
        /// <summary>
        /// Size cap in bytes, printed in the log as 4882 KB (5000000 / 1024 with integer division).
        /// </summary>
        private const long MaxFileSizeToWrite = 5000000;

        /// <summary>
        /// Appends content and a line break, creating the file if it is missing. Nothing is
        /// returned, so a caller cannot tell whether the text was written; failures other than an
        /// interrupt end only in the log.
        /// </summary>
        public static void AppendText(string file, string content)
        {
            try
            {
                if(FileHelper.FileExists(file))
                {
                    FileInfo fi = new FileInfo(file);
                    // The size check runs once, before the retry loop. WriteOneTime's result is
                    // ignored, so if emptying fails the append still goes ahead on the large file.
                    if(fi.Length > MaxFileSizeToWrite)
                    {
                        Logger.WriteLineOneTime(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("File size {0} KB exceeds threshold {1} KB. File = {2}. Make file size zero.", fi.Length / 1024, MaxFileSizeToWrite / 1024, file), "", true);
                        WriteOneTime(file, string.Empty);
                    }
                }

                int numberofTrials = 0;
                // Seeding from a new Guid's hash gives each call its own random sequence, so
                // processes retrying on the same file at the same moment draw different delays
                // instead of colliding again in step.
                var rand = new Random(Guid.NewGuid().GetHashCode());
                int sleepTimeInMs = (int)Parameters.InitialSleepTimeAfterFileConfliction.TotalMilliseconds;
                while (true)
                {
                    string exceptionMsg = "";
                    bool isSuccess = AppendOneTime(file, content, ref exceptionMsg);
                    numberofTrials++;

                    //stop if succeeded or tried more than max trials.
                    if (isSuccess || numberofTrials > MaxTrials)
                    {
                        // Reached at most once, after the 31st failure. Only the last attempt's
                        // error is logged, because exceptionMsg is reset on each pass.
                        if (numberofTrials > MaxTrials)
                            Logger.WriteLineOneTime(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Max trials {0} were reached maybe due to lack of disk space or unclosed file. File = {1}. {2}", MaxTrials, file, exceptionMsg), "", true);

                        if (numberofTrials > MaxTrials)
                            ProcessHelper.CloseOpenedFile(file, Parameters.CTR_NoSleep);

                        break;
                    }

                    //sleep a little. the smaller the higher chance to succeed appending in next trial. Since other processes are also wishing to space and in our calculation one specific process is not dominant, deterministicly shorter sleepTime doesn't make sense.
                    if (numberofTrials > 1)
                        sleepTimeInMs = Math.Min((int)Parameters.MaxSleepTimeAfterFileConfliction.TotalMilliseconds, sleepTimeInMs * 2);

                    // The window doubles only from the second failure on and is capped at the
                    // maximum, and Random.Next excludes its upper bound. With an initial of 100 ms
                    // and a maximum of 1000 ms, the waits are drawn below 100, 200, 400 and 800
                    // ms, then below 1000 ms for every later failure.
                    Thread.Sleep(rand.Next(0, sleepTimeInMs));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineOneTime(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                // An interrupt, whether raised in Thread.Sleep or during an attempt, is thrown
                // again as a new ThreadInterruptedException so the thread still stops; every other
                // exception is logged and swallowed.
                if(ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
                //this is common usually so logging should be once in every day.
            }
        }

        /// <summary>
        /// Replaces the whole file with the same retry loop and reports the outcome as text: empty
        /// on success, an error message otherwise. No size check is made here.
        /// </summary>
        public static string WriteAllText(string file, string content)
        {
            try
            {
                int numberofTrials = 0;
                var rand = new Random(Guid.NewGuid().GetHashCode());
                int sleepTimeInMs = (int)Parameters.InitialSleepTimeAfterFileConfliction.TotalMilliseconds;
                while (true)
                {
                    bool isSuccess = true;
                    string exceptionMsg = "";
                    try
                    {
                        File.WriteAllText(file, content);
                    }
                    catch (Exception ex)
                    {
                        exceptionMsg = Util.GetExceptionMsg(ex);
                        if (ex.GetType() == typeof(ThreadInterruptedException))
                        {
                            throw new ThreadInterruptedException();
                        }
                        else if(ex.GetType() == typeof(UnauthorizedAccessException))
                        {
                            // Access denied ends the method at once with no retry. The returned
                            // message names the data root, and building it calls GetRootFolder,
                            // which creates that folder if it is missing.
                            Logger.WriteLineOneTime(System.Reflection.MethodBase.GetCurrentMethod(), exceptionMsg, "", true);
                            return "Failed to write to a file. Please check your account permission on " + LocalStorage.GetRootFolder() + ". " + ex.GetType().Name + " = " + ex.Message;
                        }
                        isSuccess = false;
                    }

                    numberofTrials++;

                    //stop if succeeded or tried more than max trials.
                    if (isSuccess || numberofTrials > MaxTrials)
                    {
                        if (numberofTrials > MaxTrials)
                            Logger.WriteLineOneTime(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Max trials {0} were reached maybe due to lack of disk space or unclosed file. File = {1}. {2}", MaxTrials, file, exceptionMsg), "", true);

                        if (numberofTrials > MaxTrials)
                            ProcessHelper.CloseOpenedFile(file, Parameters.CTR_NoSleep);

                        // isSuccess is false here only when the attempts are used up; the message
                        // carries the file name and the last error.
                        if (!isSuccess) return "Failed to write to a file. File = " + file + ". " + exceptionMsg;
                        break;
                    }

                    //sleep a little. the smaller the higher chance to succeed appending in next trial. Since other processes are also wishing to space and in our calculation one specific process is not dominant, deterministicly shorter sleepTime doesn't make sense.
                    if (numberofTrials > 1)
                        sleepTimeInMs = Math.Min((int)Parameters.MaxSleepTimeAfterFileConfliction.TotalMilliseconds, sleepTimeInMs * 2);

                    Thread.Sleep(rand.Next(0, sleepTimeInMs));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineOneTime(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
                //this is common usually so logging should be once in every day.
            }

            return "";
        }

        /// <summary>
        /// A missing file, an oversize file, exhausted retries and an unexpected error all return
        /// the empty string, the same value an existing empty file gives.
        /// </summary>
        public static string ReadAllText(string file)
        {
            try
            {
                if (!FileHelper.FileExists(file))
                    return "";

                FileInfo fi = new FileInfo(file);
                // An oversize file is emptied through the retrying WriteAllText and its text is
                // discarded, so later reads see an empty file.
                if (fi.Length > MaxFileSizeToWrite)
                {
                    Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("File size {0} KB exceeds threshold {1} KB. File = {2}. Make file size zero.", fi.Length / 1024, MaxFileSizeToWrite / 1024, file), "", true);
                    WriteAllText(file, string.Empty);
                    return "";
                }

                string content = "";
                int numberofTrials = 0;
                var rand = new Random(Guid.NewGuid().GetHashCode());
                int sleepTimeInMs = (int)Parameters.InitialSleepTimeAfterFileConfliction.TotalMilliseconds;
                while (true)
                {
                    string exceptionMsg = "";
                    // ReadOneTime assigns content only on success, so if every attempt fails,
                    // content keeps its initial empty string.
                    bool isSuccess = ReadOneTime(file, ref content, ref exceptionMsg);
                    numberofTrials++;

                    //stop if succeeded or tried more than max trials.
                    if (isSuccess || numberofTrials > MaxTrials)
                    {
                        if (numberofTrials > MaxTrials)
                            Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Max trials {0} were reached maybe due to lack of disk space or unclosed file. File = {1}. {2}", MaxTrials, file, exceptionMsg), "", true);

                        if (numberofTrials > MaxTrials)
                            ProcessHelper.CloseOpenedFile(file, Parameters.CTR_NoSleep);


                        break;
                    }

                    //sleep a little. the smaller the higher chance to succeed appending in next trial. Since other processes are also wishing to space and in our calculation one specific process is not dominant, deterministicly shorter sleepTime doesn't make sense.
                    if (numberofTrials > 1)
                        sleepTimeInMs = Math.Min((int)Parameters.MaxSleepTimeAfterFileConfliction.TotalMilliseconds, sleepTimeInMs * 2);

                    Thread.Sleep(rand.Next(0, sleepTimeInMs));
                }

                return content;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }

            return "";
        }

        /// <summary>
        /// Polls in whole seconds until the file has non-empty text or the window ends, with no
        /// size check. With initial 3, max 10 and step 1, it sleeps 2 s, then reads for i = 3 to 10
        /// with 1 s between reads, about 10 s in all if the file stays empty. If initialSleepInSec
        /// exceeds maxSleepInSec, no read happens.
        /// </summary>
        public static string ReadAllText(string file, int initialSleepInSec, int maxSleepInSec, int defaultSleepInSec = 1)
        {
            try
            {
                string content = "";
                // The first read comes one step before initialSleepInSec, because the loop sleeps
                // after each read. Math.Max keeps the wait from going negative when
                // initialSleepInSec is below the step.
                Thread.Sleep(Math.Max(0, initialSleepInSec - defaultSleepInSec) * 1000);
                for (int i = initialSleepInSec; i <= maxSleepInSec; i+=defaultSleepInSec)
                {
                    string exceptionMsg = "";
                    // The success flag is ignored: a missing, locked or empty file leaves content
                    // empty either way, and polling goes on.
                    ReadOneTime(file, ref content, ref exceptionMsg);
                    if (content != "")
                        break;

                    Thread.Sleep(defaultSleepInSec * 1000);
                }

                return content;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }

            return "";
        }

        /// <summary>
        /// File.AppendText opens the file for appending or creates it. The using block releases the
        /// handle before the caller's next attempt. A failure other than an interrupt returns false
        /// and its text in exceptionMsg.
        /// </summary>
        public static bool AppendOneTime(string file, string content, ref string exceptionMsg)
        {
            try
            {
                using (StreamWriter fs = File.AppendText(file))
                {
                    fs.WriteLine(content);
                    fs.Flush();
                }
                return true;
            }
            catch (Exception ex)
            {
                exceptionMsg = Util.GetExceptionMsg(ex);
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike the other one-shot helpers, it reports no error text, only false.
        /// </summary>
        public static bool WriteOneTime(string file, string content)
        {
            try
            {
                System.IO.File.WriteAllText(file, content);
                return true;
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }

            return false;
        }

        /// <summary>
        /// File.ReadAllText opens the file with read-only sharing, so it can fail while another
        /// process holds the file open for writing. That failure is what the ReadAllText loop
        /// retries.
        /// </summary>
        public static bool ReadOneTime(string file, ref string content, ref string exceptionMsg)
        {
            try
            {
                content = System.IO.File.ReadAllText(file);
                return true;
            }
            catch (Exception ex)
            {
                exceptionMsg = Util.GetExceptionMsg(ex);
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }

            return false;
        }

        /// <summary>
        /// FileShare.ReadWrite lets the read succeed while another handle is writing, so content
        /// may reflect a write still in progress. A ThreadAbortException also reaches the caller as
        /// ThreadInterruptedException.
        /// </summary>
        public static bool ReadOneTimeWithRwShare(string file, ref string content, ref string exceptionMsg)
        {
            try
            {
                using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs))
                {
                    content = sr.ReadToEnd();
                }
                return true;
            }
            catch (Exception ex)
            {
                exceptionMsg = Util.GetExceptionMsg(ex);
                if (ex.GetType() == typeof(ThreadInterruptedException) || ex.GetType() == typeof(ThreadAbortException))
                {
                    throw new ThreadInterruptedException();
                }
            }

            return false;
        }
    }
}
