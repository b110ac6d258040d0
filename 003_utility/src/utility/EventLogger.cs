/*
 * Writes a message to the Windows Application event log under a fixed source, and registers that
 * source first when it is absent. Failures go to the file Logger. Thread-interrupt and
 * install-cancel exceptions are raised again as new instances, so the caller still sees them.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;

namespace Utility
{
    public class EventLogger
    {
        const string log = "Application";
        static string source = "Garnerix Agent Installation";

        public static void WriteLine(string message, EventLogEntryType type)
        {
            try
            {
                // Empty messages are dropped before the event log is touched.
                if (message == "") return;

                if (!EventLog.SourceExists(source))
                    EventLog.CreateEventSource(source, log);

                EventLog.WriteEntry(source, message, type);
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
                if (ex.GetType() == typeof(InstallCanceledException)) throw new InstallCanceledException();
            }
        }
    }
}
