/*
 * Restarts a Windows service named on the command line. It asks the service to stop, waits for a
 * process with the same name to exit, and kills any that remain. It starts the service again only
 * once no such process is left. Each step and any exception is written through Logger rather than
 * thrown.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Utility;

namespace RestartService
{
    class RestartService
    {
        static void Main(string[] args)
        {
            try
            {
                // Exactly one argument is required; with any other count the usage line is printed
                // and nothing is stopped or started.
                if (args.Length != 1)
                {
                    Console.WriteLine("Usage: programName serviceName");
                    return;
                }
                string serviceName = args[0];

                Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Stopping the service, " + serviceName + ".", "");
                bool successfuly_stopped = false;
                // A failed stop request is only logged, because the process checks below decide
                // whether stopping succeeded.
                if (ServiceHelper.GetServiceStatus(serviceName) != ServiceControllerStatus.Stopped)
                {
                    if (ServiceHelper.StopService(serviceName))
                        Logger.WriteLine(MethodInfo.GetCurrentMethod(), "The service is stopped normally.", "");
                    else
                        Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Failed to stop the service normally.", "");
                }
                // The process is looked up by the service name itself, so it is only found when
                // the executable carries that name.
                string processName = serviceName;
                Process[] proc = Process.GetProcessesByName(processName);
                // A still-running process gets 7 seconds to exit before the re-check; if none is
                // found, there is no wait.
                if (proc.Length != 0)
                    Thread.Sleep(7000);
                proc = Process.GetProcessesByName(processName);
                if (proc.Length == 0)
                    successfuly_stopped = true;
                else
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Killing the process, " + processName + ".exe, forcibly.",
                        "");
                    foreach (Process p in proc)
                        ProcessHelper.KillProcess(p, processName);
                    // The 5-second wait lets killed processes finish exiting before the final
                    // check.
                    Thread.Sleep(5000);
                    proc = Process.GetProcessesByName(processName);
                    if (proc.Length == 0)
                    {
                        Logger.WriteLine(MethodInfo.GetCurrentMethod(), "The process, " + processName + ".exe, is successfuly killed.",
                            "");
                        successfuly_stopped = true;
                    }
                    else
                        Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Failed to kill the process, " + processName + ".exe.", "");
                }
                // If any process survives the kill, the restart stops here and the service is not
                // started.
                if (!successfuly_stopped)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Stoping the service, " + serviceName + ", is failed. No need to start the service.", "");
                    return;
                }
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Stopping the service, " + serviceName + ", is successful.", "");

                Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Starting the service, " + serviceName + ".", "");
                // If the service already reports Running at this point, no start is attempted.
                if (ServiceHelper.GetServiceStatus(serviceName) == ServiceControllerStatus.Running)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "The service, " + serviceName + ", is already running.", "");
                    return;
                }
                MethodBase m = MethodBase.GetCurrentMethod();
                // The second argument is the caller name built by reflection, here
                // "RestartService.Main()".
                if (ServiceHelper.StartService(serviceName, m.DeclaringType.Name + "." + m.Name + "()"))
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Starting the service, " + serviceName + ", is successful.", "");
                else
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Starting the service, " + serviceName + ", is failed.", "");
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the program still ends normally.
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(e), "");
            }
        }
    }
}
