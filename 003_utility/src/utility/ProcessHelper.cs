using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;

namespace Utility
{
    public class ProcessHelper
    {
        /// <summary>
        /// Runs a program and returns its standard output.
        /// error: why the program could not be started ("" when it ran); with ReadLineAsyncType.StandardError
        /// also what it wrote to standard error. finishedInTime: it ended within waitingTime (else it is killed).
        /// errorOutput: what it wrote to standard error (nothing with OnlyOutput). isLogged: each output line is
        /// written to the log too. standardInput is written to the program, environment is added to its own.
        /// </summary>
        public string StartProcess(string fileName, string arguments, out string error, out bool finishedInTime,
            out int exitCode, out string errorOutput, TimeSpan waitingTime, TimeSpan sleepTime, bool isLogged,
            ReadLineAsyncType readType = ReadLineAsyncType.normal, string workingDirectory = null,
            string standardInput = null, Dictionary<string, string> environment = null)
        {
            return Run(null, null, fileName, arguments, out error, out finishedInTime, out exitCode, out errorOutput,
                waitingTime, sleepTime, isLogged, readType, workingDirectory, standardInput, environment);
        }

        /// <summary>StartProcess as another user; output is what the program wrote, to either stream.</summary>
        public static string StartProcessWithUser(string userName, SecureString password, string fileName, string arguments,
            out string output, out bool finishedInTime, out int exitCode, TimeSpan waitingTime, TimeSpan sleepTime,
            bool isLogged, ReadLineAsyncType readType, string workingDirectory)
        {
            string errorOutput;
            string stdout = new ProcessHelper().Run(userName, password, fileName, arguments, out output, out finishedInTime,
                out exitCode, out errorOutput, waitingTime, sleepTime, isLogged, readType, workingDirectory, null, null);
            if (readType != ReadLineAsyncType.StandardError) output += errorOutput;
            return stdout;
        }

        private string Run(string userName, SecureString password, string fileName, string arguments,
            out string error, out bool finishedInTime, out int exitCode, out string errorOutput, TimeSpan waitingTime,
            TimeSpan sleepTime, bool isLogged, ReadLineAsyncType readType, string workingDirectory,
            string standardInput, Dictionary<string, string> environment)
        {
            error = "";
            errorOutput = "";
            finishedInTime = false;
            exitCode = -1;
            StringBuilder stdout = new StringBuilder();
            StringBuilder stderr = new StringBuilder();
            Process process = new Process();
            try
            {
                ProcessStartInfo psi = process.StartInfo;
                psi.FileName = fileName;
                psi.Arguments = arguments;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.RedirectStandardInput = standardInput != null;
                if (!string.IsNullOrEmpty(workingDirectory)) psi.WorkingDirectory = workingDirectory;
                if (userName != null)
                {
                    psi.UserName = userName;
                    psi.Password = password;
                }
                if (environment != null)
                {
                    foreach (KeyValuePair<string, string> item in environment) psi.EnvironmentVariables[item.Key] = item.Value;
                }
                process.OutputDataReceived += (s, e) => Collect(stdout, e.Data, isLogged);
                process.ErrorDataReceived += (s, e) => Collect(stderr, e.Data, isLogged);
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (standardInput != null)
                {
                    process.StandardInput.Write(standardInput);
                    process.StandardInput.Close();
                }

                DateTime end = DateTime.UtcNow + waitingTime;
                while (!process.HasExited && DateTime.UtcNow < end)
                {
                    Thread.Sleep(sleepTime);
                }
                finishedInTime = process.HasExited;
                if (finishedInTime)
                {
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                else
                {
                    KillProcess(process, fileName);
                    process.WaitForExit(5000);
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    KillProcess(process, fileName);
                    throw new ThreadInterruptedException();
                }
                error = "Failed to run " + fileName + ". " + Util.GetExceptionMsg(ex);
                Logger.WriteLine(MethodBase.GetCurrentMethod(), error, "", true);
            }
            finally
            {
                process.Dispose();
            }

            lock (stderr)
            {
                if (readType != ReadLineAsyncType.OnlyOutput) errorOutput = stderr.ToString().Trim();
                if (readType == ReadLineAsyncType.StandardError && errorOutput != "")
                {
                    error = error == "" ? errorOutput : error + Environment.NewLine + errorOutput;
                }
            }
            lock (stdout)
            {
                return stdout.ToString().Trim();
            }
        }

        private static void Collect(StringBuilder sb, string line, bool isLogged)
        {
            if (line == null) return;
            lock (sb)
            {
                sb.AppendLine(line);
            }
            if (isLogged) Logger.WriteLine(null, line, "", true);
        }

        /// <summary>Kills the process (and what it started) if it still runs.</summary>
        public static bool KillProcess(Process process, string name)
        {
            try
            {
                if (process.HasExited) return true;
                process.Kill();
                process.WaitForExit(5000);
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Killed a process. Name = " + name + ".", "", true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Name = " + name + ". " + Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
            return false;
        }

        /// <summary>Kills the processes of that name left from an earlier run, but not this one.</summary>
        public static void KillExistingProcess(string name)
        {
            int self;
            using (Process current = Process.GetCurrentProcess()) self = current.Id;
            foreach (Process process in Process.GetProcessesByName(name))
            {
                using (process) if (process.Id != self) KillProcess(process, name);
            }
        }

        /// <summary>
        /// Called when a file stayed locked through all retries: the handles this process no longer
        /// references are closed by their finalizers, which releases a file that one of them held.
        /// </summary>
        public static void CloseOpenedFile(string file, CpuTimeReduction CTR)
        {
            CTR.ReduceCpuTime();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
