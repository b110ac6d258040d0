/*
 * Runs a WMI query on a background thread so that a hanging query cannot block the caller beyond a
 * timeout. Run disposes the previous result, starts WmiThread and waits on it; WmiThread stores
 * its result in the shared coll field, which Run then returns. On timeout Run interrupts the
 * thread, then aborts it, and if it is still alive, marks the query type as hanging in a shared
 * table. Set scope, query and queryType before calling Run.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Threading;
using System.Management;

namespace Utility
{
    public class WmiRunner
    {
        public ManagementScope scope = new ManagementScope();
        public string query = "";
        public QueryType queryType;
        
		private bool logException = false;
		/// <summary>
		/// Result of the last query, written by the worker thread and read by Run after Join;
		/// disposed at the start of the next Run.
		/// </summary>
		private ManagementObjectCollection coll = null;
		
        public ManagementObjectCollection Run(int millisecondsTimeout = 30000, bool logException = false)
        {
            try
            {
                this.logException = logException;
                if (coll != null)
                {
                    coll.Dispose();
                    coll = null;
                }
                var thread = new System.Threading.Thread(WmiThread);
                thread.IsBackground = true;
                thread.Start();
                // A false Join means the wait ran out; any partial result is dropped and null is
                // returned.
                if (! thread.Join(millisecondsTimeout) || thread.IsAlive)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Running a WMI query timed out. Query = " + query + ".", "", true);
                    thread.Interrupt();
					// After Interrupt, waits up to 4000 ms more before falling back to Abort.
					if (! thread.Join(4000) || thread.IsAlive)
					{
						thread.Abort();
						if (thread.IsAlive)
						{
							Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Aborting the WMI thread failed. This WMI query will not be used anymore.", "", true);
							// Keyed by the integer value of queryType.
							Parameters.FuncHangingOrNotDic[(int) queryType] = true;
						}
					}
					return null;
                }
                else
                {
                    return coll;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                // A thread interruption is rethrown as a new instance so it reaches the caller;
                // any other exception ends with null.
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return null;
        }

        public void WmiThread()
        {
            try
            {
                ObjectQuery objectQuery = new ObjectQuery(query);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, objectQuery))
                {
                    coll = searcher.Get();
                    // Reading Count walks the results, so the fetching happens on this worker
                    // thread, inside Run's timeout.
                    int countNotUsed = coll.Count;
                }
            }
            catch (Exception ex)
            {
                // If Get throws, coll stays null and Run returns null; the error is logged only
                // when Run was asked to log.
                if (logException)
                {
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                }
            }
        }
    }
}
