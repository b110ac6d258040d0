/*
 * Runs a background loop that periodically queries every known SQL Server instance with
 * sqlcmd.exe, turns the returned per-database read/write counters into per-second rates and stores
 * them through FileDbHelper.Record. Run drives everything: it checks the monitor thread, asks
 * SelectiveDc whether collection is on, reinitialises when that setting changes, and fires
 * recording, instance refresh and error-flag reset each on its own interval. Three dictionaries
 * keyed by instance name hold the shared state: the last sample per database, the cluster name
 * used to build the connection string, and an error flag that makes recording skip an instance.
 * RecordMsSqlDbIo relies on Initialize or UpdateSqlInstance having filled the instance keys first,
 * because it iterates only over those keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using System.Threading;
using Utility;

namespace SyveVel
{
    class MsSqlDbIo : ThreadBase
    {
        /// <summary>
        /// One CpuTimeReduction instance is shared by every loop in this class and is also handed
        /// to FileDbHelper and Parser, so they all use the same object.
        /// </summary>
        protected CpuTimeReduction CTR = new CpuTimeReduction();
        /// <summary>
        /// Serves as the SelectiveDc key and, as a string, as the scratch-file and record tag name.
        /// </summary>
        private TagName tagName = TagName.MS_SQL_DB_IO_DATA;
        /// <summary>
        /// These four timestamps record when each periodic action last ran; Run compares each one
        /// plus its Parameters interval against the current UTC time.
        /// </summary>
        private DateTime previousTime_checkMonitor;
        private DateTime previousTime_record;
        private DateTime previousTime_updateSqlInst;
        private DateTime previousTime_updateHasError;
        /// <summary>
        /// An inner dictionary that is empty, or an entry whose four counters are all zero, means
        /// no baseline sample exists yet for that database.
        /// </summary>
        private Dictionary<string, Dictionary<string, MsSqlDbIoValues>> sqlInstanceDbIoDic = new Dictionary<string, Dictionary<string, MsSqlDbIoValues>>(); //key1 = sqlInstanceName, key2 = dbname
        private Dictionary<string, string> sqlInstanceClusterDic = new Dictionary<string, string>(); //key = sqlInstanceName, value = clusterName
        /// <summary>
        /// An instance mapped to true is skipped by RecordMsSqlDbIo until Run clears the whole
        /// dictionary on the AgentUpdateMsSqlInstanceHasError interval.
        /// </summary>
        private Dictionary<string, bool> sqlInstanceHasErrorDic = new Dictionary<string, bool>(); //key = sqlInstanceName, value = hasError

        /// <summary>
        /// The base constructor receives this class's own name, "MsSqlDbIo".
        /// </summary>
        public MsSqlDbIo() : base(MethodBase.GetCurrentMethod().DeclaringType.Name)
        {
        }

        /// <summary>
        /// Backdating the record timestamp by one interval makes the very next check fire at once:
        /// with a 60 s interval and current time T, previous is T-60 s, and (T-60 s)+60 s &lt;= T
        /// holds; the other timers start at T, so each waits a full interval.
        /// </summary>
        private void SetPreviousTimes(DateTime currentTime)
        {
            try
            {
                previousTime_checkMonitor = currentTime;
                previousTime_record = currentTime - Parameters.AgentMsSqlDbIoRecordInterval;
                previousTime_updateSqlInst = currentTime;
                previousTime_updateHasError = currentTime;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);

                // Only an exception whose exact type is ThreadInterruptedException is rethrown;
                // every other exception is logged and swallowed.
                if (e.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

        protected override void Run()
        {
            DateTime currTime = default(DateTime);

            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is started.", "", true);

                // Nothing is sampled until the initial delay has passed.
                Thread.Sleep(Parameters.InitialDelay);

                // Initialize runs at start only if collection is enabled then; the timers are set
                // either way, so a later enable is handled through enableChanged in the loop.
                if (SelectiveDc.GetStatus(tagName, out bool enableChanged, out bool enable))
                {
                    Initialize();
                }
                currTime = DateTime.UtcNow;
                SetPreviousTimes(currTime);
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
            }

            while (true)
            {
                try
                {
                    // The loop ends either when stopFlag is set or when the monitor thread is
                    // found stopped; an exception in one pass is logged and the next pass still
                    // runs.
                    if (stopFlag)
                    {
                        break;
                    }

                    currTime = DateTime.UtcNow;

                    if (previousTime_checkMonitor + Parameters.CheckMonitorThreadInteral <= currTime)
                    {
                        if (!SyveVelService.IsMonitorThreadRunning())
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "MonitorA thread is stopped.", "", true);
                            break;
                        }

                        previousTime_checkMonitor = currTime;
                    }

                    // The value returned by GetStatus gates all periodic work, while enableChanged
                    // alone triggers reinitialisation, even on a change to disabled.
                    bool status = SelectiveDc.GetStatus(tagName, out bool enableChanged, out bool enable);

                    if (enableChanged)
                    {
                        Initialize();
                        // Resetting the timers after Initialize means the record branch just below
                        // fires in this same pass if status is true.
                        SetPreviousTimes(currTime);
                    }

                    if (status)
                    {
                        if (previousTime_record + Parameters.AgentMsSqlDbIoRecordInterval <= currTime)
                        {
                            RecordMsSqlDbIo(currTime, previousTime_record);
                            previousTime_record = currTime;
                        }

                        if (previousTime_updateSqlInst + Parameters.AgentUpdateMsSqlInstances <= currTime)
                        {
                            UpdateSqlInstance();
                            previousTime_updateSqlInst = currTime;
                        }

                        if (previousTime_updateHasError + Parameters.AgentUpdateMsSqlInstanceHasError <= currTime)
                        {
                            // Clearing every flag lets instances that failed earlier be queried
                            // again on the next recording pass.
                            sqlInstanceHasErrorDic.Clear();
                            previousTime_updateHasError = currTime;
                        }
                    }

                    // The sleep length bounds how precisely the interval checks above fire.
                    Thread.Sleep(Parameters.DefaultSleepTime);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                }
            }

            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is stopped.", "", true);
        }

        //Purpose: we are in a separate thread here. Wipe scrath file and read in instance names.
        private void Initialize()
        {
            // Existing instance entries are replaced with empty dictionaries, which discards all
            // baselines; instances no longer returned keep their keys until UpdateSqlInstance
            // removes them, and error flags are left as they are.
            try
            {
                //clear the scratch file
                FileDbHelper.WipeScratchFile(tagName.ToString(), CTR);

                Dictionary<string, string> sqlInstDic = RegistryHelper.GetMsSqlInstanceAndClusterName();

                foreach (KeyValuePair<string, string> entry in sqlInstDic)
                {
                    CTR.ReduceCpuTime();

                    sqlInstanceDbIoDic[entry.Key] = new Dictionary<string, MsSqlDbIoValues>();
                    sqlInstanceClusterDic[entry.Key] = entry.Value;
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);

                if (e.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Keeps the instance keys in step with the current list, with no effect on the stored
        /// samples of instances that remain.
        /// </summary>
        private void UpdateSqlInstance()
        {
            try
            {
                Dictionary<string, string> sqlInstDic = RegistryHelper.GetMsSqlInstanceAndClusterName();

                List<string> removeInst = new List<string>();

                foreach (string inst in sqlInstanceDbIoDic.Keys)
                {
                    CTR.ReduceCpuTime();

                    if (!sqlInstDic.TryGetValue(inst, out string _))
                    {
                        // Removal is deferred to a separate list because removing from a
                        // Dictionary while enumerating its Keys throws InvalidOperationException.
                        removeInst.Add(inst);
                    }
                }

                foreach (string inst in removeInst)
                {
                    sqlInstanceDbIoDic.Remove(inst);
                    sqlInstanceClusterDic.Remove(inst);
                }

                foreach (KeyValuePair<string, string> entry in sqlInstDic)
                {
                    CTR.ReduceCpuTime();

                    // Only new instances are added, so a surviving instance keeps its baselines
                    // and its old cluster name even if the fresh list maps it to a different one.
                    if (!sqlInstanceDbIoDic.TryGetValue(entry.Key, out Dictionary<string, MsSqlDbIoValues> _))
                    {
                        sqlInstanceDbIoDic[entry.Key] = new Dictionary<string, MsSqlDbIoValues>();
                        sqlInstanceClusterDic[entry.Key] = entry.Value;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);

                if (e.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// For each instance this fetches a fresh sample, makes the stored set of databases match
        /// it, and then compares each stored sample with the new one to decide whether to
        /// re-baseline or to record rates.
        /// </summary>
        private void RecordMsSqlDbIo(DateTime currTime, DateTime prevTime)
        {
            try
            {
                foreach (KeyValuePair<string, Dictionary<string, MsSqlDbIoValues>> sqlInstEntry in sqlInstanceDbIoDic)
                {
                    CTR.ReduceCpuTime();

                    if (sqlInstanceHasErrorDic.TryGetValue(sqlInstEntry.Key, out bool hasError) && hasError)
                    {
                        continue;
                    }

                    // A missing cluster entry falls back to an empty cluster name for the
                    // connection string.
                    if (!sqlInstanceClusterDic.TryGetValue(sqlInstEntry.Key, out string clusterName))
                    {
                        clusterName = "";
                    }

                    Dictionary<string, MsSqlDbIoValues> newDbValuesDic = GetDbIoValues(sqlInstEntry.Key, clusterName, out hasError);

                    if (hasError)
                    {
                        // The flag keeps this instance out of recording until the periodic clear
                        // in Run.
                        sqlInstanceHasErrorDic[sqlInstEntry.Key] = hasError;
                        continue;
                    }

                    // As in UpdateSqlInstance, names are gathered first because the inner
                    // dictionary cannot change while it is being enumerated.
                    List<string> remDbList = new List<string>();
                    foreach (KeyValuePair<string, MsSqlDbIoValues> prevDbEntry in sqlInstEntry.Value)
                    {
                        CTR.ReduceCpuTime();

                        if (!newDbValuesDic.TryGetValue(prevDbEntry.Key, out MsSqlDbIoValues _))
                        {
                            remDbList.Add(prevDbEntry.Key);
                        }
                    }

                    foreach (string dbName in remDbList)
                    {
                        sqlInstEntry.Value.Remove(dbName);
                    }

                    // Newly seen databases get a zeroed MsSqlDbIoValues, which the all-zero branch
                    // below treats as having no baseline.
                    foreach (KeyValuePair<string, MsSqlDbIoValues> newDbEntry in newDbValuesDic)
                    {
                        CTR.ReduceCpuTime();

                        if (!sqlInstEntry.Value.TryGetValue(newDbEntry.Key, out MsSqlDbIoValues _))
                        {
                            sqlInstEntry.Value[newDbEntry.Key] = new MsSqlDbIoValues();
                        }
                    }

                    // Enumerating here is allowed even though entries are updated, because only
                    // fields of the stored objects change, never the dictionary itself.
                    foreach (KeyValuePair<string, MsSqlDbIoValues> prevDbEntry in sqlInstEntry.Value)
                    {
                        CTR.ReduceCpuTime();

                        if (newDbValuesDic.TryGetValue(prevDbEntry.Key, out MsSqlDbIoValues currDbIoValues))
                        {
                            // A stored sample with all four counters zero is a fresh placeholder;
                            // the current sample becomes the baseline and nothing is recorded this
                            // pass.
                            if (prevDbEntry.Value.numReads == 0 && prevDbEntry.Value.numWrites == 0 && prevDbEntry.Value.readBytes == 0 && prevDbEntry.Value.writeBytes == 0)
                            {
                                prevDbEntry.Value.numReads = currDbIoValues.numReads;
                                prevDbEntry.Value.numWrites = currDbIoValues.numWrites;
                                prevDbEntry.Value.readBytes = currDbIoValues.readBytes;
                                prevDbEntry.Value.writeBytes = currDbIoValues.writeBytes;
                                prevDbEntry.Value.time = currDbIoValues.time;
                            }
                            else if (prevDbEntry.Value.numReads > currDbIoValues.numReads ||
                                     prevDbEntry.Value.numWrites > currDbIoValues.numWrites ||
                                     prevDbEntry.Value.readBytes > currDbIoValues.readBytes ||
                                     prevDbEntry.Value.writeBytes > currDbIoValues.writeBytes) //previous > current, instance is restarted
                            {
                                // Any counter going backwards is treated as a reset: the baseline
                                // is replaced with no record, so no negative rate is ever
                                // computed.
                                prevDbEntry.Value.numReads = currDbIoValues.numReads;
                                prevDbEntry.Value.numWrites = currDbIoValues.numWrites;
                                prevDbEntry.Value.readBytes = currDbIoValues.readBytes;
                                prevDbEntry.Value.writeBytes = currDbIoValues.writeBytes;
                                prevDbEntry.Value.time = currDbIoValues.time;
                            }
                            else if (prevDbEntry.Value.time != currDbIoValues.time)
                            {
                                // The time check on the branch above prevents division by zero;
                                // for example, reads rising from 1000 to 1600 over 30 s gives
                                // (1600-1000)/30 = 20 reads per second.
                                double elapsedTimeInSeconds = (currDbIoValues.time - prevDbEntry.Value.time).TotalSeconds;

                                double numReadsPerSec = (currDbIoValues.numReads - prevDbEntry.Value.numReads) / elapsedTimeInSeconds;
                                double numWritesPerSec = (currDbIoValues.numWrites - prevDbEntry.Value.numWrites) / elapsedTimeInSeconds;
                                double readBytessPerSec = (currDbIoValues.readBytes - prevDbEntry.Value.readBytes) / elapsedTimeInSeconds;
                                double writeBytessPerSec = (currDbIoValues.writeBytes - prevDbEntry.Value.writeBytes) / elapsedTimeInSeconds;

                                // A record is written only when at least one rate is positive, so
                                // an idle database produces no rows while its baseline still moves
                                // forward below.
                                if (numReadsPerSec > 0 || numWritesPerSec > 0 || readBytessPerSec > 0 || writeBytessPerSec > 0)
                                {
                                    Dictionary<string, string> customValueDic = new Dictionary<string, string>();

                                    customValueDic["sql_instance_name"] = sqlInstEntry.Key;
                                    customValueDic["db_name"] = prevDbEntry.Key;
                                    customValueDic["reads_per_sec"] = PcHelper.FloatToString((float)numReadsPerSec);
                                    customValueDic["writes_per_sec"] = PcHelper.FloatToString((float)numWritesPerSec);
                                    customValueDic["read_bytes_per_sec"] = PcHelper.FloatToString((float)readBytessPerSec);
                                    customValueDic["write_bytes_per_sec"] = PcHelper.FloatToString((float)writeBytessPerSec);

                                    // The current and previous sample times are both passed,
                                    // marking the span the rates cover.
                                    FileDbHelper.Record("", customValueDic, tagName.ToString(), currDbIoValues.time, prevDbEntry.Value.time, CTR);
                                }

                                // The baseline moves to the current sample only in this branch; if
                                // the two timestamps are equal, the stored sample is left
                                // unchanged.
                                prevDbEntry.Value.numReads = currDbIoValues.numReads;
                                prevDbEntry.Value.numWrites = currDbIoValues.numWrites;
                                prevDbEntry.Value.readBytes = currDbIoValues.readBytes;
                                prevDbEntry.Value.writeBytes = currDbIoValues.writeBytes;
                                prevDbEntry.Value.time = currDbIoValues.time;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);

                if (e.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

        /// <summary>
        /// Every failure path returns an empty dictionary with hasError set to true, so callers
        /// read hasError and never treat the empty result as an instance without databases.
        /// </summary>
        private Dictionary<string, MsSqlDbIoValues> GetDbIoValues(string sqlInstanceName, string clusterName, out bool hasError)
        {
            try
            {
                hasError = false;

                ProcessHelper ph = new ProcessHelper();

                string fileName = "sqlcmd.exe";

                string serverInstConnectionStr = Util.GetServerInstanceConnectionStr(sqlInstanceName, clusterName);

                // The query text is wrapped in double quotes so it reaches sqlcmd as the single
                // value of -Q.
                string arg = "-S " + serverInstConnectionStr + " -Q " + '"' + Script.msSqlDbIo + '"';

                TimeSpan waitingTime = Parameters.CurlWaitingTime;

                // The timestamp is taken before the process starts, so every database in this
                // result shares the query start time as its sample time.
                DateTime time = DateTime.UtcNow;

                // The process is given at most Parameters.CurlWaitingTime; hasExited reports
                // whether it finished within that time.
                string output = ph.StartProcess(fileName, arg, out string startError, out bool hasExited, out int exitCode, out string error, waitingTime, Parameters.SleepTime_AsynchronousReadType1, false);

                arg = "";

                CTR.ReduceCpuTime();

                string errMsg = "";

                // Failures are checked in order (start error, timeout, non-zero exit code, parse
                // error), and each one is logged with the connection string before returning.
                if (startError != "")
                {
                    hasError = true;
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), startError, "", true);
                    return new Dictionary<string, MsSqlDbIoValues>();
                }
                if (!hasExited)
                {
                    hasError = true;
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "The running time of " + Path.GetFileName(fileName) + " was more than " + waitingTime.TotalMinutes.ToString() + " min. SQL connection string = " + serverInstConnectionStr + ".", "", true);
                    return new Dictionary<string, MsSqlDbIoValues>();
                }
                else if (exitCode != 0)
                {
                    hasError = true;

                    errMsg = "Failed to run " + Path.GetFileName(fileName) + ". Exit code = " + exitCode + ". SQL connection string = " + serverInstConnectionStr + ".";

                    if (output != "")
                    {
                        errMsg = errMsg + Environment.NewLine + "Output: " + Environment.NewLine + output;
                    }
                    if (error != "")
                    {
                        errMsg = errMsg + Environment.NewLine + "Error: " + Environment.NewLine + error;
                    }

                    Logger.WriteLine(MethodBase.GetCurrentMethod(), errMsg.TrimEnd(), "", true);
                    return new Dictionary<string, MsSqlDbIoValues>();
                }

                CTR.ReduceCpuTime();

                errMsg = "";
                // The parser reports failure through errMsg being non-empty, not through an
                // exception or its return value.
                Dictionary<string, MsSqlDbIoValues> resultDic = Parser.ParseMsSqlDbIo(output, time, CTR, ref errMsg);

                if (errMsg != "")
                {
                    hasError = true;

                    errMsg = "Failed to run " + Path.GetFileName(fileName) + ". " + errMsg + ". SQL connection string = " + serverInstConnectionStr + ".";

                    if (output != "")
                    {
                        errMsg = errMsg + Environment.NewLine + "Output: " + Environment.NewLine + output;
                    }
                    if (error != "")
                    {
                        errMsg = errMsg + Environment.NewLine + "Error: " + Environment.NewLine + error;
                    }

                    Logger.WriteLine(MethodBase.GetCurrentMethod(), errMsg.TrimEnd(), "", true);
                    return new Dictionary<string, MsSqlDbIoValues>();
                }

                return resultDic;
            }
            catch (Exception e)
            {
                hasError = true;

                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);

                if (e.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }

            // Reached only after an exception other than ThreadInterruptedException was caught and
            // logged.
            return new Dictionary<string, MsSqlDbIoValues>();
        }
    }

    /// <summary>
    /// Holds one sample of a database's counters and its timestamp; the timestamp defaults to
    /// creation time, but RecordMsSqlDbIo decides whether a baseline exists from the zero counters
    /// alone.
    /// </summary>
    public class MsSqlDbIoValues
    {
        public double numReads = 0;
        public double numWrites = 0;
        public double readBytes = 0;
        public double writeBytes = 0;
        public DateTime time = DateTime.UtcNow;
    }
}
