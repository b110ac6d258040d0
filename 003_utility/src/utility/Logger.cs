/*
 * Builds log lines with an optional UTC timestamp, the calling method written as Type.Method(),
 * and an optional host. Each line is appended to both a main log file and a backup log file.
 * WriteLine empties either file before appending once that file exceeds 2,000,000 bytes.
 * WriteLineOneTime passes the line and one shared ref string to MultipleFileAccess.AppendOneTime
 * for each file. Logging errors are swallowed, and only thread interrupts are raised again.
 */
using System;
using System.IO;
using System.Threading;

namespace Utility
{
    public class Logger
    {
        /// <summary>
        /// Unlike GetFinalMsg, this does no null check, so a null methodBase throws.
        /// </summary>
        public static string GetFullFuncName(System.Reflection.MethodBase methodBase)
        {
            return methodBase.DeclaringType.Name + "." + methodBase.Name + "()";
        }

        static string GetFinalMsg(System.Reflection.MethodBase methodBase, string message, 
                                    string host, bool isTimestampAdded)
        {
            try
            {
                string finalOutput = "";
                if (isTimestampAdded) finalOutput = Util.GetTimestampStr(DateTime.UtcNow, true) + " ";
                // Example: message "x" from EnumHelper.GetProductType with host "srv1" gives
                // "<timestamp> EnumHelper.GetProductType(): Host = srv1. x".
                if (methodBase != null) finalOutput += methodBase.DeclaringType.Name + "." + methodBase.Name + "(): ";
                if (host != "") finalOutput += "Host = " + host  + ". ";
                finalOutput = finalOutput + message;

                return finalOutput;
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }

            return "";
        }

        public static void WriteLine(System.Reflection.MethodBase methodBase, string message,
                                                        string host = "", bool isTimestampAdded=true)
        {
            try
            {
                // An empty message is dropped before any file is touched; a null message passes
                // this check.
                if (message == "") return;

                string finalOutput = GetFinalMsg(methodBase, message, host, isTimestampAdded);

                //write to log file
                //empty the file when its size exceeds 2MB
                string file = LocalStorage.GetLogFile();
                // The size check runs before the append, so a file can exceed 2,000,000 bytes by
                // the most recent line. An emptied file restarts with the current line.
                if (File.Exists(file) && (new FileInfo(file)).Length > 2000000)
                {
                    MultipleFileAccess.WriteAllText(file, string.Empty);
                }
                MultipleFileAccess.AppendText(file, finalOutput);

                // The backup log receives the same line, with its own size check.
                file = LocalStorage.GetBackupLogFile();
                if (File.Exists(file) && (new FileInfo(file)).Length > 2000000)
                {
                    MultipleFileAccess.WriteAllText(file, string.Empty);
                }
                MultipleFileAccess.AppendText(file, finalOutput);
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }

        public static void WriteLineOneTime(System.Reflection.MethodBase methodBase, string message,
                                                        string host = "", bool isTimestampAdded = true)
        {
            try
            {
                if (message == "") return;
                string finalOutput = GetFinalMsg(methodBase, message, host, isTimestampAdded);

                // The same ref string is passed to both AppendOneTime calls, so whatever the first
                // call stores in it is seen by the second call.
                string alreadyWrittenContent = "";

                //write to log file
                string file = LocalStorage.GetLogFile();
                MultipleFileAccess.AppendOneTime(file, finalOutput, ref alreadyWrittenContent);
 
                file = LocalStorage.GetBackupLogFile();
                MultipleFileAccess.AppendOneTime(file, finalOutput, ref alreadyWrittenContent);              
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }
    }
}
