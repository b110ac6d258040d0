/*
 * Reads Windows performance counters for one category and writes one row per instance through
 * FileDbHelper.Record. It first resolves the category and counter names by trying localized names
 * and then English ones, and keeps one list of open counters per instance. A caller runs
 * SetNameMap, then SetInstanceCounter (or SetMsSqlInstanceCounter for per-database SQL
 * categories), may call AddNewInstances from time to time, and then calls one Record method each
 * cycle; GetDriveTotalSize and GetTotalMemorySize fill in values that the disk and memory
 * recorders add to their rows. nameMap decides both which counters are opened and the column names
 * of each row, while instanceCounterD and sqlInstanceNameD own the open counters that the Release
 * methods dispose. Almost every method logs and swallows its exceptions but rethrows
 * ThreadInterruptedException, and the static helpers at the end read one process's memory or CPU
 * share and the total CPU, keeping counters between calls through ref parameters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Security.Permissions;
namespace Utility
{
    /// <summary>
    /// Helper class for performance counter(pc)
    /// </summary>
    public class PcHelper
    {
        /// <summary>
        /// English category name, also used as a key to get a localized name.
        /// </summary>
        private string englishCategoryName;
        /// <summary>
        /// The tag to pass to the CreateOutputString function when we record performance data
        /// </summary>
        private string tagName;
        /// <summary>
        /// Key = English pc counter name, value = formatted json parameter name.The order of keys decides the
        /// actual order to invoke pc instances.
        /// </summary>
        private Dictionary<string, string> nameMap;
        /// <summary>
        /// Key = instance name, value = performance counter list. The order of keys is ambiguous.
        /// </summary>
        private Dictionary<string, List<PerfCounterInfo>> instanceCounterD = new Dictionary<string, List<PerfCounterInfo>>();
        /// <summary>
        /// Key = MS-SQL instance name, value = database name to performance counter list. An element of value is supposed
        /// to be disposed when a process ends.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<PerfCounterInfo>>> sqlInstanceNameD
            = new Dictionary<string, Dictionary<string, List<PerfCounterInfo>>>();
        /// <summary>
        /// Key = logical disk name, value = total memory in MByte.
        /// </summary>
        private Dictionary<string, long> driveTotalSizeDic = new Dictionary<string, long>();
        /// <summary>
        /// Key = instance name, value = virtual storage Device Counters.
        /// </summary>
        private Dictionary<string, VirtualStorageDeviceCounters> prevCounters
            = new Dictionary<string, VirtualStorageDeviceCounters>();
        /// <summary>
        /// Total physical memory
        /// </summary>
        private ulong totalMemorySize;
        /// <summary>
        ///  Constructor for all pc.
        /// </summary>
        /// <param name="categoryName">Category name. Used as a key to get a localized name.</param>
        /// <param name="tagName">A tag for the output file base name of this pc.Only used as a part of the log msg.</param>
        public PcHelper(string categoryName, string tagName)
        {
            // The English category name is the key for PerformanceDataHelper.GetLocalizedName and
            // Parameters.GetNameMap, and GetCounterList also uses it to localize counter names;
            // SetMsSqlInstanceCounter overwrites it once for each SQL instance it builds.
            this.englishCategoryName = categoryName;
            // Every recorder passes tagName to FileDbHelper.Record, and SetInstanceCounter
            // compares it with TagName.SMB_SERVER_SHARES_DATA to decide which instances it keeps.
            this.tagName = tagName;
        }
        /// <summary>
        /// Set nameMap.
        /// </summary>
        public void SetNameMap(CpuTimeReduction CTR)
        {
            // GetCounterList opens the keys of this map, English counter names, in key order, and
            // the recorders use its values as column names, so this must run before
            // SetInstanceCounter, SetMsSqlInstanceCounter, AddNewInstances or any recorder; while
            // nameMap is still null, GetCounterList throws inside its own catch and returns an
            // empty list, which leaves every instance without counters.
            this.nameMap = Parameters.GetNameMap(this.englishCategoryName, CTR);
        }
        /// <summary>
        /// Set instanceCounterD. If no pc is registered with current category name, this function can set
        /// dummy pc instances which are supposed to return fixed zero values. If no instances exist, this
        /// function sets a dummy instance.
        /// </summary>
        public void SetInstanceCounter(CpuTimeReduction CTR)
        {
            // Rebuilds instanceCounterD from scratch: it resolves the category and its instances,
            // disposes the old counters, and then opens one counter list for each instance it
            // keeps. It handles three shapes: a Hyper-V category with no instances records
            // nothing, any other category with no instances is single-instance and is stored under
            // the key "Singleton", and a non-empty list gives one entry per kept instance. When
            // counters fail to open, the failures are logged together with every counter name the
            // category really offers, so a name that does not match can be found.
            try {
                // A category is looked up with an empty second argument, while counter lookups in
                // GetCounterList pass their English category as the second argument.
                string localizedCategoryName = PerformanceDataHelper.GetLocalizedName(englishCategoryName, "");
                string actualCategoryName = "";
                // A non-null placeholder, so logging ex never meets null; TryToGetInstanceNames
                // replaces it with the exception from the localized attempt.
                Exception ex = new Exception();
                // actualCategoryName receives whichever name, localized or English, returned
                // instance names, and every counter below is opened under that name.
                string[] instanceNameList = TryToGetInstanceNames(localizedCategoryName,
                    englishCategoryName, ref actualCategoryName, true, ref ex, CTR);
                // null means that both names failed, while an empty array counts as success; the
                // flag in Parameters.PcCategoryErrorDic marks the category as unusable, and
                // because this return comes before ReleasePerformanceCounters the previous
                // counters stay in place.
                if (instanceNameList == null) {// All languages failed.
                    Parameters.PcCategoryErrorDic[englishCategoryName] = true;
                    return;
                }
                // CTR.ReduceCpuTime is called between steps here and in every loop of this class.
                CTR.ReduceCpuTime();

                // Old counters are disposed only after the category has resolved, so a lookup that
                // fails above never leaves the helper with nothing.
                ReleasePerformanceCounters(CTR);
                // An empty instance list for a category named in Parameters.hypervCategoryL is
                // read as no running virtual machines, so instanceCounterD stays empty and the
                // recorders write no rows.
                if (instanceNameList.Length == 0 && Parameters.hypervCategoryL.Contains(englishCategoryName)) {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), String.Format("No virtual machines are" +
                        " running in Hyper-V. English category name = {0}.", englishCategoryName), "", true);
                    return;
                }
                else if (instanceNameList.Length == 0) {
                    CTR.ReduceCpuTime();
                    // GetInstanceNames returns an empty array for a single-instance category; with
                    // an empty instance name, GetCounterList opens each counter through the
                    // constructor that takes no instance.
                    List<string> exceptionMsgL = new List<string>();
                    List<PerfCounterInfo> actualPcL = GetCounterList(actualCategoryName, "",
                        exceptionMsgL, true, CTR);
                    // The rows of this category carry "Singleton" in their "name" column; if not
                    // one counter opened, no entry is added and the recorders write nothing.
                    if (actualPcL.Count > 0)
                        instanceCounterD.Add("Singleton", actualPcL);
                    // Each collected failure is logged, then all counter names of the resolved
                    // category, so a name in nameMap that does not match can be compared against
                    // the real ones.
                    if (exceptionMsgL.Count > 0) {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "Here are all exceptions.", "", true);
                        foreach (var item in exceptionMsgL) {
                            CTR.ReduceCpuTime();
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), item, "", true);
                        }
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "Here are all actual counter names."
                                        + " English category name = " + englishCategoryName + ","
                                        + " localized category name = " + localizedCategoryName + ","
                                        + " actual category name = " + actualCategoryName + ".", "", true);
                        // GetCounters with no argument lists the counters of a single-instance
                        // category; the multi-instance branch below passes an instance name
                        // instead.
                        PerformanceCounterCategory actualPcc = new PerformanceCounterCategory(actualCategoryName);
                        foreach (var item in actualPcc.GetCounters()) {
                            CTR.ReduceCpuTime();
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Actual counter name = "
                                            + item.CounterName, "", true);
                        }
                    }
                } // end else if
                else {
                    // Only the first instance that is processed collects failure messages, so a
                    // counter that fails is reported for one instance and not again for each one;
                    // later instances still leave out their failing counters without a word.
                    bool recordExceptionMsg = true;
                    List<string> exceptionMsgL = new List<string>();
                    // Holds the last instance that was actually processed; it is used only to list
                    // the category's counter names after failures.
                    string representativeInstance = "";
                    foreach (var instanceName in instanceNameList) {
                        // The SMB server shares tag keeps only "_Total", and every other tag keeps
                        // every instance except "_Total". Example: for instances {"_Total", "A",
                        // "B"} the keys are A and B for most tags, but only _Total for the SMB
                        // tag.
                        if (tagName == TagName.SMB_SERVER_SHARES_DATA.ToString()) {
                            if (instanceName != "_Total")
                                continue;
                        }
                        else {
                            if (instanceName == "_Total")
                                continue;
                        }
                        CTR.ReduceCpuTime();
                        representativeInstance = instanceName;
                        List<PerfCounterInfo> actualPcL = new List<PerfCounterInfo>();
                        if (recordExceptionMsg == true) {
                            recordExceptionMsg = false;
                            // With collectExceptionMsg true, GetCounterList appends one message to
                            // exceptionMsgL for each counter that fails.
                            actualPcL = GetCounterList(actualCategoryName, instanceName, exceptionMsgL, true, CTR);
                        }
                        else {
                            actualPcL = GetCounterList(actualCategoryName, instanceName, exceptionMsgL, false, CTR);
                        }
                        // An instance whose counters all failed gets no key. If an instance name
                        // comes twice, Add throws; the outer catch logs it, and the instances
                        // after it are not added.
                        if (actualPcL.Count > 0)
                            instanceCounterD.Add(instanceName, actualPcL);
                    }
                    // This runs only when the first processed instance had failures, because later
                    // instances never add messages.
                    if (exceptionMsgL.Count > 0) {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "Here are all exceptions.", "", true);
                        foreach (var item in exceptionMsgL) {
                            CTR.ReduceCpuTime();
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), item, "", true);
                        }
                        // If the filter skipped every instance, the first name from the list is
                        // used to query counter names.
                        if (representativeInstance == "")
                            representativeInstance = instanceNameList[0];
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "Here are all actual counter names."
                                        + " English category name = " + englishCategoryName + ","
                                        + " localized category name = " + localizedCategoryName + ","
                                        + " actual category name = " + actualCategoryName + ","
                                        + " representative actual instance name = " + representativeInstance + ".", "", true);
                        PerformanceCounterCategory actualPcc = new PerformanceCounterCategory(actualCategoryName);
                        // GetCounters(instance) lists the counters that exist for the given
                        // instance of a multi-instance category.
                        foreach (var item in actualPcc.GetCounters(representativeInstance)) {
                            CTR.ReduceCpuTime();
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Actual counter name = "
                                            + item.CounterName + ".", "", true);
                        }
                    }
                }
                CTR.ReduceCpuTime();
                // Util.CheckMemory receives a label that names the calling method, here and in the
                // other builders.
                Util.CheckMemory("In SetInstanceCounter()");
            }
            catch (Exception exc) {
                // If another failure happens partway, instanceCounterD keeps whatever instances
                // were added before it.
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                // ThreadInterruptedException is rethrown as a new instance so an interrupted
                // worker thread still stops; the catches across this class follow the same
                // pattern.
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        } // The end of SetInstanceCounter
        /// <summary>
        /// Free all performance counters.
        /// </summary>
        public void ReleasePerformanceCounters(CpuTimeReduction CTR)
        {
            // Disposes every counter of every instance and then replaces the dictionary with an
            // empty one; if a Dispose throws, the catch runs before the replacement, so the
            // dictionary keeps its old entries.
            try {
                foreach (var pc_List in instanceCounterD.Values) {
                    CTR.ReduceCpuTime();
                    foreach (PerfCounterInfo item in pc_List) {
                        CTR.ReduceCpuTime();
                        item.Dispose();
                    }
                }
                // A new dictionary is assigned, not cleared, so no caller keeps a reference to the
                // disposed lists through this field.
                instanceCounterD = new Dictionary<string, List<PerfCounterInfo>>();
            }
            catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }
        /// <summary>
        /// Free all MS-SQL performance counters.
        /// </summary>
        public void ReleaseMsSqlPerformanceCounters(CpuTimeReduction CTR)
        {
            // Does the same as ReleasePerformanceCounters for the two-level SQL map, which runs
            // from SQL instance to database to counters.
            try {
                foreach (var pcL_D in sqlInstanceNameD.Values) {
                    foreach (List<PerfCounterInfo> pcL in pcL_D.Values) {
                        CTR.ReduceCpuTime();
                        foreach (var item in pcL) {
                            CTR.ReduceCpuTime();
                            item.Dispose();
                        }
                    }
                }
                // After the loop sqlInstanceNameD is empty, so GetNumOfMsSqlInstances returns 0
                // until SetMsSqlInstanceCounter rebuilds it.
                sqlInstanceNameD = new Dictionary<string, Dictionary<string,List<PerfCounterInfo>>>();
            }
            catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }
        /// <summary>
        /// Set MS-SQL performance counters.
        /// </summary>
        public void SetMsSqlInstanceCounter(string subCategoryName, CpuTimeReduction CTR)
        {
            try {
                // Every SQL instance is rebuilt below, so counters from an earlier call are
                // disposed first.
                ReleaseMsSqlPerformanceCounters(CTR); // There might be performance counter instances leftover in the sqlInstanceNameD.
                // Only the keys of this map, the SQL instance names, are used; its values are
                // never read.
                Dictionary<string, string> instanceNameD = RegistryHelper.GetMsSqlInstanceAndClusterName();
                foreach (string instanceName in instanceNameD.Keys) {
                    // Overwrites the englishCategoryName field, which GetCounterList reads when it
                    // localizes counter names and RecordMsSqlCounter prints in its log lines;
                    // after the loop it holds the category of the last instance.
                    englishCategoryName = "";
                    // Example with subCategoryName "Databases": the default instance
                    // "MSSQLSERVER", in any letter case, gives "SQLServer:Databases", and an
                    // instance named "SALES" gives "MSSQL$SALES:Databases".
                    if (instanceName.ToUpperInvariant() == "MSSQLSERVER")
                        englishCategoryName = "SQLServer:" + subCategoryName;
                    else
                        englishCategoryName = "MSSQL$" + instanceName + ":" + subCategoryName;
                    string localizedCategoryName = PerformanceDataHelper.GetLocalizedName(englishCategoryName, "");
                    string actualCategoryName = "";
                    Exception exc = new Exception();
                    // generateLogMsg is false, so a SQL instance whose category cannot be found is
                    // skipped without a log line, and a null result goes straight to the next
                    // instance.
                    string[] actualDatabaseNameL = TryToGetInstanceNames(localizedCategoryName,
                        englishCategoryName, ref actualCategoryName, false, ref exc, CTR);
                    if (actualDatabaseNameL != null) {
                        CTR.ReduceCpuTime();
                        // A category with no database instances is logged and gets no entry in
                        // sqlInstanceNameD.
                        if (actualDatabaseNameL.Length == 0) {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "No instance exists. English"
                                            + " category name = " + englishCategoryName + ".", "", true);
                        }
                        else {
                            bool recordExceptionMsg = true;
                            List<string> exceptionMsgL = new List<string>();
                            string representativeInstance = "";
                            Dictionary<string, List<PerfCounterInfo>> actualDbNameD
                                = new Dictionary<string, List<PerfCounterInfo>>();
                            // Per-database counters are built as in the multi-instance branch of
                            // SetInstanceCounter: "_Total" is skipped, only the first database
                            // collects failure messages, and a database with no working counter is
                            // left out.
                            foreach (var databaseName in actualDatabaseNameL) {
                                if (databaseName != "_Total") {
                                    CTR.ReduceCpuTime();
                                    representativeInstance = databaseName;
                                    List<PerfCounterInfo> actualPcL = new List<PerfCounterInfo>();
                                    if (recordExceptionMsg == true) {
                                        recordExceptionMsg = false;
                                        actualPcL = GetCounterList(actualCategoryName, databaseName, exceptionMsgL, true, CTR);
                                    }
                                    else {
                                        actualPcL = GetCounterList(actualCategoryName, databaseName, exceptionMsgL, false, CTR);
                                    }
                                    if (actualPcL.Count > 0)
                                        actualDbNameD.Add(databaseName, actualPcL);
                                }
                            } // end for
                            // Indexer assignment replaces any earlier entry for this SQL instance;
                            // the entry is stored even when no database produced counters, so
                            // GetNumOfMsSqlInstances still counts it.
                            sqlInstanceNameD[instanceName] = actualDbNameD;
                            if (exceptionMsgL.Count > 0) {
                                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Here are all exceptions.", "", true);
                                foreach (var item in exceptionMsgL) {
                                    CTR.ReduceCpuTime();
                                    Logger.WriteLine(MethodBase.GetCurrentMethod(), item, "", true);
                                }
                                if (representativeInstance == "")
                                    representativeInstance = actualDatabaseNameL[0];
                                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Here are all actual counter names."
                                                + " English category name = " + englishCategoryName + ","
                                                + " localized category name = " + localizedCategoryName + ","
                                                + " actual category name = " + actualCategoryName + ","
                                                + " representative actual instance name = " + representativeInstance + ".", "", true);
                                // Lists the counters of one database instance so that names in
                                // nameMap that do not match can be compared against them.
                                PerformanceCounterCategory actualPcc = new PerformanceCounterCategory(actualCategoryName);
                                foreach (var item in actualPcc.GetCounters(representativeInstance)) {
                                    CTR.ReduceCpuTime();
                                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Actual counter name = "
                                                    + item.CounterName + ".", "", true);
                                }
                            }
                            CTR.ReduceCpuTime();
                        }
                    }
                } // end for
            }
            catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }
        /// <summary>
        /// Get a performance counter object list. The variable 'nameMap' decides
        /// a performance counter list and the variables 'actualCategoryName' and 'actualInstanceName'
        /// are used to create a performance counter object.
        /// </summary>
        private List<PerfCounterInfo> GetCounterList(string actualCategoryName, string actualInstanceName,
            List<string> ExceptionMsgL, bool collectExceptionMsg, CpuTimeReduction CTR)
        {
            // Walks nameMap in key order, localizes each English counter name, and opens it
            // through TryToGetPerformanceCounter. The result holds only the counters that opened,
            // in the same order, each tagged with its English name so the recorders can look up
            // its column in nameMap.
            try {
                List<PerfCounterInfo> actualPcL = new List<PerfCounterInfo>();
                foreach (var item in nameMap) {
                    CTR.ReduceCpuTime();
                    string englishCounterName = item.Key;
                    string localizedCounterName = PerformanceDataHelper.GetLocalizedName(
                        englishCounterName, englishCategoryName);
                    PerfCounterInfo counterInfo = new PerfCounterInfo();
                    counterInfo.englishCounterName = englishCounterName;
                    // Placeholder that TryToGetPerformanceCounter replaces with the exception from
                    // its first attempt.
                    Exception exc = new Exception();
                    counterInfo.pc = TryToGetPerformanceCounter(actualCategoryName, localizedCounterName, actualInstanceName,
                        englishCategoryName, englishCounterName, ref exc, CTR);
                    // A counter that fails under every name variant is left out; its message is
                    // kept only when collectExceptionMsg is true.
                    if (counterInfo.pc == null) {
                        if (collectExceptionMsg) {
                            ExceptionMsgL.Add("English category name = " + englishCategoryName
                            + ", English counter name = " + englishCounterName + "."
                            + " Actaul category name = " + actualCategoryName
                            + ", actual instance name = " + actualInstanceName + "."
                            + " Localized counter name = " + localizedCounterName + ". "
                            + Util.GetExceptionMsg(exc));
                        }
                    }
                    else {
                        // The order of the list follows the order of nameMap, which decides the
                        // order in which the recorders read counters and add columns.
                        actualPcL.Add(counterInfo);
                    }
                }
                Util.CheckMemory("In GetCounterList()");
                return actualPcL;
            }
            catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
            // Reached only after an exception; callers take an empty list to mean that the
            // instance has no counters.
            return new List<PerfCounterInfo>();
        }
        /// <summary>
        /// Add new instance(s) if new instances appear. If this pc might have its new instaces because
        /// its root counter can have instance names, this function repeats the same task periodically.
        /// </summary>
        public void AddNewInstances(CpuTimeReduction CTR)
        {
            // Adds counters for instances that appeared since the last build and leaves the
            // existing ones alone, so it can be called again and again; it never removes instances
            // that vanished, which RecordProcessCounter handles for processes by dropping ones
            // that fail. It resolves the category the same way and does not report failures of
            // single counters.
            try {
                string localizedCategoryName = PerformanceDataHelper.GetLocalizedName(this.englishCategoryName, "");
                string actualCategoryName = "";
                Exception exc = new Exception();
                string[] actualInstanceNameL = TryToGetInstanceNames(localizedCategoryName, this.englishCategoryName,
                                                    ref actualCategoryName, true, ref exc, CTR);
                // If the category cannot be resolved, the current counters stay as they are.
                if (actualInstanceNameL == null) {
                    return;
                } // end if
                else {
                    List<string> exceptionMsgL = new List<string>();
                    foreach (string actualInstanceName in actualInstanceNameL) {
                        CTR.ReduceCpuTime();
                        // Skips "_Total" and any instance that already has a key, so repeated
                        // calls open each new instance once. Example: with existing keys {A} and
                        // current names {_Total, A, B}, only B is added.
                        if (actualInstanceName != "_Total" && !instanceCounterD.ContainsKey(actualInstanceName)) {
                            CTR.ReduceCpuTime();
                            // A new instance whose counters all fail gets no key, so the next call
                            // tries it again.
                            List<PerfCounterInfo> actualPcL = GetCounterList(actualCategoryName, actualInstanceName, exceptionMsgL, false, CTR);
                            if (actualPcL.Count > 0)
                                instanceCounterD.Add(actualInstanceName, actualPcL);
                        } // end if
                    } // end foreach
                    Util.CheckMemory("In AddNewInstances()");
                } // end else
            }
            catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        } // The end of AddNewInstances
        /// <summary>
        /// Record process performance counter.
        /// </summary>
        public void RecordProcessCounter(DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            // Writes one row per process instance. It skips processes whose % Processor Time reads
            // zero, and afterwards it disposes and removes every instance whose reading or
            // recording threw, so instances that can no longer be read stop being sampled.
            try {
                // Failed keys are gathered here and removed after the loop, because removing from
                // instanceCounterD while enumerating it would break the enumeration.
                List<string> instanceDecomposeL = new List<string>();
                foreach (var tmp in instanceCounterD) {
                    try {
                        CTR.ReduceCpuTime();
                        bool isDeadProcess = false;
                        Dictionary<string, string> resultD = new Dictionary<string, string>();
                        // Instance name format: "process name#1123".
                        resultD.Add("name", tmp.Key);
                        foreach (PerfCounterInfo item in tmp.Value) {
                            CTR.ReduceCpuTime();
                            float counterValue = item.pc.NextValue();
                            // A zero % Processor Time marks the process as dead and stops reading
                            // its other counters; counters ahead of it in nameMap order have
                            // already been sampled, but no row is written for that instance this
                            // cycle.
                            if (item.englishCounterName == "% Processor Time" && counterValue == 0) {
                                isDeadProcess = true;
                                break;
                            }
                            // Add throws if two counters map to the same column, and that sends
                            // the instance to instanceDecomposeL like any other failure.
                            resultD.Add(nameMap[item.englishCounterName], FloatToString(counterValue));
                        }
                        // On Windows server 2008 R2, for example, a service process often leaves perf counters as
                        // a dead process, even though it is not killed. A dead process does not record
                        // property data at all.
                        if (isDeadProcess)
                            continue; // Go for the next process.
                        // Rows are written with an empty first argument, the recorder's tag and
                        // both timestamps, the same as in every other recorder here.
                        FileDbHelper.Record("", resultD, tagName,
                            currTime, new DateTime?(prevTime), CTR);
                    }
                    catch (Exception exc) {
                        // Any exception, including one from FileDbHelper.Record, marks the
                        // instance for removal, and none of them is logged.
                        instanceDecomposeL.Add(tmp.Key);
                        if (exc.GetType() == typeof(ThreadInterruptedException))
                            throw new ThreadInterruptedException();
                    }
                }
                // Each failed instance's counters are disposed before its key is dropped;
                // AddNewInstances can add the instance back if it appears again.
                foreach (string item in instanceDecomposeL) {
                    CTR.ReduceCpuTime();
                    List<PerfCounterInfo> tmpL;
                    if (instanceCounterD.TryGetValue(item, out tmpL)) {
                        foreach (PerfCounterInfo innerItem in tmpL) {
                            innerItem.Dispose();
                        }
                    }
                    instanceCounterD.Remove(item);
                }
            } catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }
        /// <summary>
        /// Record counter performance data
        /// </summary>
        public void RecordCounter(DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            // The general recorder writes one row per instance, with a "name" column and each
            // counter's formatted NextValue under its nameMap column. An instance that fails is
            // skipped for this cycle but kept, and failures are logged after the loop once for
            // each exception type, using the first message of that type, so a failure that repeats
            // on every instance gives one log line.
            try {
                Dictionary<string, string> errD = new Dictionary<string, string>();
                foreach (var inst in instanceCounterD) {
                    CTR.ReduceCpuTime();
                    try {
                        Dictionary<string, string> resultD = new Dictionary<string, string>();
                        resultD.Add("name", inst.Key);
                        foreach (PerfCounterInfo item in inst.Value) {
                            resultD.Add(nameMap[item.englishCounterName], FloatToString(item.pc.NextValue()));
                            CTR.ReduceCpuTime();
                        }
                        FileDbHelper.Record("", resultD, tagName,
                                        currTime, new DateTime?(prevTime), CTR);
                    } catch (Exception exc) {
                        // The exception type name is the key, so later messages of the same type
                        // are dropped and only the first one is logged.
                        if (!errD.ContainsKey(exc.GetType().Name))
                            errD.Add(exc.GetType().Name, Util.GetExceptionMsg(exc));
                        if (exc.GetType() == typeof(ThreadInterruptedException))
                            throw new ThreadInterruptedException();
                    }
                } // end for
                foreach (var err in errD) {
                    // Log lines here name englishCategoryName, so the category can be found among
                    // helpers that share the log.
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "English category = " + englishCategoryName
                                + ". " + err.Value, "", true);
                }
            } catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }
        /// <summary>
        /// Record network interface counter.
        /// </summary>
        public void RecordNetworkInterfaceCounter(DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            // Uses the same row layout and error grouping as RecordCounter, except that "Output
            // Queue Length" is written as "0" without its counter being read.
            try {
                Dictionary<string, string> errD = new Dictionary<string, string>();
                foreach (var inst in instanceCounterD) {
                    CTR.ReduceCpuTime();
                    try {
                        Dictionary<string, string> resultD = new Dictionary<string, string>();
                        resultD.Add("name", inst.Key);
                        foreach (PerfCounterInfo item in inst.Value) {
                            // The counter for this name is opened and kept, but its value is never
                            // sampled.
                            if (item.englishCounterName == "Output Queue Length")
                                resultD.Add(nameMap[item.englishCounterName], "0");
                            else
                                resultD.Add(nameMap[item.englishCounterName], FloatToString(item.pc.NextValue()));
                            CTR.ReduceCpuTime();
                        }
                        FileDbHelper.Record("", resultD, tagName, currTime, new DateTime?(prevTime), CTR);
                    }
                    catch (Exception exc) {
                        if (!errD.ContainsKey(exc.GetType().Name))
                            errD.Add(exc.GetType().Name, Util.GetExceptionMsg(exc));
                        if (exc.GetType() == typeof(ThreadInterruptedException))
                            throw new ThreadInterruptedException();
                    }
                } // end foreach
                foreach (var err in errD) {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), err.Value, "", true);
                }
            }
            catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }
        /// <summary>
        /// Record http service request queues counter.
        /// </summary>
        public void RecordHttpServiceRequestQueuesCounter(DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            // Uses the same row layout and error grouping as RecordCounter, but a row is written
            // only when it has an "arrival_rate" column whose formatted value is not "0";
            // FloatToString(0) gives "0", so idle queues produce no row, and if nameMap has no
            // column with that name, nothing is ever written.
            try {
                Dictionary<string, string> errD = new Dictionary<string, string>();
                foreach (var inst in instanceCounterD) {
                    CTR.ReduceCpuTime();
                    try {
                        Dictionary<string, string> resultD = new Dictionary<string, string>();
                        resultD.Add("name", inst.Key);
                        foreach (PerfCounterInfo item in inst.Value) {
                            resultD.Add(nameMap[item.englishCounterName], FloatToString(item.pc.NextValue()));
                            CTR.ReduceCpuTime();
                        } // end foreach
                        string arrivalRate = "";
                        if(resultD.TryGetValue("arrival_rate", out arrivalRate) && arrivalRate != "0")
                            FileDbHelper.Record("", resultD, tagName, currTime, new DateTime?(prevTime), CTR);
                    }
                    catch (Exception exc) {
                        if (!errD.ContainsKey(exc.GetType().Name))
                            errD.Add(exc.GetType().Name, Util.GetExceptionMsg(exc));
                        if (exc.GetType() == typeof(ThreadInterruptedException))
                            throw new ThreadInterruptedException();
                    }
                } // end foreach
                foreach (var err in errD) {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), err.Value, "", true);
                }
            }
            catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }
        /// <summary>
        /// Record http service url groups counter.
        /// </summary>
        public void RecordHttpServiceUrlGroupsCounter(DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            // Uses the same row layout and error grouping as RecordCounter, but writes a row only
            // when all three byte-rate columns exist and at least one of them is not "0".
            try {
                Dictionary<string, string> errD = new Dictionary<string, string>();
                foreach (var inst in instanceCounterD) {
                    CTR.ReduceCpuTime();
                    try {
                        Dictionary<string, string> resultD = new Dictionary<string, string>();
                        resultD.Add("name", inst.Key);
                        foreach (PerfCounterInfo item in inst.Value) {
                            resultD.Add(nameMap[item.englishCounterName], FloatToString(item.pc.NextValue()));
                            CTR.ReduceCpuTime();
                        }
                        string bytesReceivedRate = "";
                        string bytesSentRate = "";
                        string bytesTransferredRate = "";
                        if (resultD.TryGetValue("bytes_received_rate", out bytesReceivedRate)
                            && resultD.TryGetValue("bytes_sent_rate", out bytesSentRate)
                            && resultD.TryGetValue("bytes_transferred_rate", out bytesTransferredRate)) {
                            // Example: received "0", sent "12.5" and transferred "12.5" write the
                            // row, while "0" for all three skips it.
                            if (bytesReceivedRate != "0" || bytesSentRate != "0" || bytesTransferredRate != "0") {
                                FileDbHelper.Record("", resultD, tagName,
                                        currTime, new DateTime?(prevTime), CTR);
                            }
                        }
                    }
                    catch (Exception exc) {
                        if (!errD.ContainsKey(exc.GetType().Name))
                            errD.Add(exc.GetType().Name, Util.GetExceptionMsg(exc));
                        if (exc.GetType() == typeof(ThreadInterruptedException))
                            throw new ThreadInterruptedException();
                    }
                } // end foreach
                foreach (var err in errD) {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), err.Value, "", true);
                }
            }
            catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }
        /// <summary>
        /// Record logical disk counter.
        /// </summary>
        public void RecordLogicalDiskCounter(DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            // Rows also get a total_space_megabytes column taken from driveTotalSizeDic by
            // instance name, so GetDriveTotalSize must have run before this.
            try {
                CTR.ReduceCpuTime();
                Dictionary<string, string> errD = new Dictionary<string, string>();
                foreach (var inst in instanceCounterD) {
                    CTR.ReduceCpuTime();
                    try {
                        Dictionary<string, string> resultD = new Dictionary<string, string>();
                        resultD.Add("name", inst.Key);
                        foreach (PerfCounterInfo item in inst.Value) {
                            CTR.ReduceCpuTime();
                            resultD.Add(nameMap[item.englishCounterName], FloatToString(item.pc.NextValue()));
                        }
                        long tmpTotalSize = 0;
                        // When the key is missing, TryGetValue sets tmpTotalSize to 0, so a drive
                        // that was not ready when the sizes were read reports "0".
                        driveTotalSizeDic.TryGetValue(inst.Key, out tmpTotalSize);
                        // Integer megabytes are written with ToString and not FloatToString,
                        // because the size is a long.
                        resultD.Add("total_space_megabytes", tmpTotalSize.ToString());
                        CTR.ReduceCpuTime();
                        FileDbHelper.Record("", resultD, tagName,
                            currTime, new DateTime?(prevTime), CTR);
                    }
                    catch (Exception exc) {
                        if (!errD.ContainsKey(exc.GetType().Name))
                            errD.Add(exc.GetType().Name, Util.GetExceptionMsg(exc));
                        if (exc.GetType() == typeof(ThreadInterruptedException))
                            throw new ThreadInterruptedException();
                    }
                } // end foreach
                foreach (var err in errD) {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), err.Value, "", true);
                }
            } catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }
        /// <summary>
        /// Record memory counter.
        /// </summary>
        public void RecordMemoryCounter(DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            // Rows also get total_mbytes, the physical memory that GetTotalMemorySize stored, in
            // whole megabytes; before that method runs the value is 0.
            try {
                Dictionary<string, string> errD = new Dictionary<string, string>();
                foreach (var inst in instanceCounterD) {
                    CTR.ReduceCpuTime();
                    try {
                        Dictionary<string, string> resultD = new Dictionary<string, string>();
                        resultD.Add("name", inst.Key);
                        foreach (PerfCounterInfo item in inst.Value) {
                            CTR.ReduceCpuTime();
                            resultD.Add(nameMap[item.englishCounterName], FloatToString(item.pc.NextValue()));
                        } // end foreach
                        // Integer division cuts off the rest: if the total is 17,179,869,184
                        // bytes, dividing twice by 1024 gives 16384.
                        resultD.Add("total_mbytes", (totalMemorySize / 1024 / 1024).ToString());
                        FileDbHelper.Record("", resultD, tagName,
                                        currTime, new DateTime?(prevTime), CTR);
                    } catch (Exception exc) {
                        if (!errD.ContainsKey(exc.GetType().Name))
                            errD.Add(exc.GetType().Name, Util.GetExceptionMsg(exc));
                        if (exc.GetType() == typeof(ThreadInterruptedException))
                            throw new ThreadInterruptedException();
                    }
                } // end foreach
                foreach (var err in errD) {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), err.Value, "", true);
                }
            } catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        } // The end of RecordMemoryCounter
        /// <summary>
        /// Record virtual storage device data.
        /// </summary>
        /// <remarks>
        /// There are two compatible counter types: Counter and Formatted Counter.
        /// The performance counter data from the PerformanceCounter class should be the same with
        /// the one from Windows Management Instrumentation (WMI): read_count, write_count,
        /// and flush_count should be the same. All following 28 counts are from a virtual storage device
        /// (a virtual hard disk) and mostly the same between tables.
        /// 
        /// AvailableMBytes, AverageDiskBytesPerRead, ClusterMetadataFlushesPersec, ClusterMetadataWritesPersec,
        /// ClusterSharedVolumeRenamesInProgress, ClusterSharedVolumeRenamesPersec, ErrorCount, FlushCount,
        /// FlushedMBytesPersec, Frequency_Object, Frequency_PerfTime, Frequency_Sys100NS, LatencyBase,
        /// must be same in both counter types.
        /// 
        /// ClusterSharedVolumeCompressedReads, ClusterSharedVolumeCompressedWrites, ClusterSharedVolumeDecompressedReads,
        /// ClusterSharedVolumeDecompressedWrites, ClusterSharedVolumeDeviceDumpReads,ClusterSharedVolumeDeviceDumpWrites,
        /// ClusterSharedVolumeMemDumpReads, ClusterSharedVolumeMemDumpWrites, ClusterSharedVolumeQueueLength, CommitSizeMB,
        /// LargeBlockFlushes, LogFlush, LogSize, Merging, Normal, QueueLength, are different between tables.
        /// </remarks>
        public void RecordVirtualStorageDevice(DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            // Writes one row per virtual storage device with its counters, plus read, write and
            // flush counts and how much each grew since the previous call for the same instance.
            // The counts come from the performance counters when any of the three is not zero, and
            // otherwise from two WMI classes in turn. Problems are only flagged inside the loop
            // and are logged once each after it.
            try {
                CTR.ReduceCpuTime();
                Dictionary<string, string> errD = new Dictionary<string, string>();
                // Both performance counter tables should fail.
                bool collectionFailure = false;
                // prevCounters has too many elements.
                bool tooManyPrevCounters = false;
                // Failed to parse count from a strnig.
                bool parsingFail = false;
                string parsingFailString = "";
                foreach (var currInstance in instanceCounterD) {
                    CTR.ReduceCpuTime();
                    try {
                        Dictionary<string, string> resultD = new Dictionary<string, string>();
                        // Indexer assignment, unlike Add in the other recorders, lets a later
                        // column overwrite an earlier one without throwing.
                        resultD["name"] = currInstance.Key;
                        foreach (PerfCounterInfo item in currInstance.Value) {
                            CTR.ReduceCpuTime();
                            resultD[nameMap[item.englishCounterName]] = FloatToString(item.pc.NextValue());
                        } // end foreach
                        string read_countS = "0";
                        string write_countS = "0";
                        string flush_countS = "0";
                        // When a column is missing, TryGetValue sets the out value to null, so it
                        // is reset to "0"; otherwise the parse below would fail and set
                        // parsingFail.
                        if (!resultD.TryGetValue("read_count", out read_countS))
                            read_countS = "0";
                        if (!resultD.TryGetValue("write_count", out write_countS))
                            write_countS = "0";
                        if (!resultD.TryGetValue("flush_count", out flush_countS))
                            flush_countS = "0";
                        VirtualStorageDeviceCounters currVDC = new VirtualStorageDeviceCounters();
                        float readParsing = 0.0F;
                        // The strings come from FloatToString; a string that does not parse counts
                        // as 0, and the last such string is kept for the log message.
                        if (!float.TryParse(read_countS, out readParsing)) {
                            currVDC.read_count = 0.0F;
                            parsingFail = true;
                            parsingFailString = read_countS;
                        }
                        else {
                            currVDC.read_count = readParsing;
                        }
                        float writeParsing = 0.0F;
                        if (!float.TryParse(write_countS, out writeParsing)) {
                            currVDC.write_count = 0.0F;
                            parsingFail = true;
                            parsingFailString = write_countS;
                        }
                        else {
                            currVDC.write_count = writeParsing;
                        }
                        float flushParsing = 0.0F;
                        if (!float.TryParse(flush_countS, out flushParsing)) {
                            currVDC.flush_count = 0.0F;
                            parsingFail = true;
                            parsingFailString = flush_countS;
                        }
                        else {
                            currVDC.flush_count = flushParsing;
                        }
                        // If any count is not zero, the counters are taken to work, and the parsed
                        // values are written back in the same format.
                        if (currVDC.read_count != 0.0F || currVDC.write_count != 0.0F || currVDC.flush_count != 0.0F) {
                            resultD["read_count"] = FloatToString(currVDC.read_count);
                            resultD["write_count"] = FloatToString(currVDC.write_count);
                            resultD["flush_count"] = FloatToString(currVDC.flush_count);
                        }
                        else { // try to get WMI data
                            // All three counts are zero, so WMI is queried, first the raw-data
                            // class and then the formatted-data class; collectionFailure is set
                            // only when both calls return false.
                            if (!Wmi.GetCountsForVirtualStorageDevice(new ManagementScope(), "Win32_PerfRawData_Counters_HyperVVirtualStorageDevice",
                                currInstance.Key, ref currVDC)) {
                                if (!Wmi.GetCountsForVirtualStorageDevice(new ManagementScope(), "Win32_PerfFormattedData_StorageStats_HyperVVirtualStorageDevice",
                                    currInstance.Key, ref currVDC)) {
                                    collectionFailure = true;
                                }
                            }
                            // If WMI also gives three zeros, the columns read from the counters
                            // stay as they were; otherwise the WMI counts replace them or add
                            // them.
                            if (currVDC.read_count != 0.0F || currVDC.write_count != 0.0F || currVDC.flush_count != 0.0F) {
                                resultD["read_count"] = FloatToString(currVDC.read_count);
                                resultD["write_count"] = FloatToString(currVDC.write_count);
                                resultD["flush_count"] = FloatToString(currVDC.flush_count);
                            }
                        }
                        CTR.ReduceCpuTime();
                        VirtualStorageDeviceCounters prevVDC;
                        // The first time an instance is seen, all three diffs are "0" and its
                        // counts become the base for the next call.
                        if (!prevCounters.TryGetValue(currInstance.Key, out prevVDC)) {
                            resultD["read_count_diff"] = "0";
                            resultD["write_count_diff"] = "0";
                            resultD["flush_count_diff"] = "0";
                            // instanceCounterD is supposed to have its same maximum size with prevCounters,
                            // in theory. If the inequality of the next syntax is true, it might be caused
                            // by a logical error.
                            if (prevCounters.Count <= 500000)
                                prevCounters.Add(currInstance.Key, currVDC);
                            else {
                                // Above 500,000 stored devices the whole history is cleared and
                                // starts again with this device, so the next diff of every other
                                // device is "0" again.
                                prevCounters.Clear();
                                prevCounters.Add(currInstance.Key, currVDC);
                                tooManyPrevCounters = true;
                            }
                        }
                        else {
                            // If any count went down, all three diffs are "0" rather than
                            // negative. Example: previous 100/40/5 and current 150/40/7 give diffs
                            // 50/0/2, while current 90/40/7 gives 0/0/0.
                            if (currVDC.read_count - prevVDC.read_count < 0.0F || currVDC.write_count - prevVDC.write_count < 0.0F
                                || currVDC.flush_count - prevVDC.flush_count < 0.0F) {
                                resultD["read_count_diff"] = "0";
                                resultD["write_count_diff"] = "0";
                                resultD["flush_count_diff"] = "0";
                            }
                            else {
                                resultD["read_count_diff"] = FloatToString(currVDC.read_count - prevVDC.read_count);
                                resultD["write_count_diff"] = FloatToString(currVDC.write_count - prevVDC.write_count);
                                resultD["flush_count_diff"] = FloatToString(currVDC.flush_count - prevVDC.flush_count);    
                            }
                            // The current counts are assigned to prevVDC as the base for the next
                            // difference.
                            prevVDC.read_count = currVDC.read_count;
                            prevVDC.write_count = currVDC.write_count;
                            prevVDC.flush_count = currVDC.flush_count;
                        }
                        CTR.ReduceCpuTime();
                        FileDbHelper.Record("", resultD, tagName,
                                        currTime, new DateTime?(prevTime), CTR);
                    } catch (Exception exc) {
                        if (!errD.ContainsKey(exc.GetType().Name))
                            errD.Add(exc.GetType().Name, Util.GetExceptionMsg(exc));
                        if (exc.GetType() == typeof(ThreadInterruptedException))
                            throw new ThreadInterruptedException();
                    }
                } // end foreach
                foreach (var err in errD) {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), err.Value, "", true);
                }
                // Each flag gives at most one log line per call, however many instances set it.
                if (collectionFailure) {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Both perforamnce tables did not "
                                     + "work. Check OS version and its performance table.", 
                                     "", true);
                }
                if (tooManyPrevCounters) {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Too many virtual storage devices "
                                     + "(i.e., too many dictionary elements)",
                                     "", true);
                }
                if (parsingFail == true) {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Count from PerformanceCounter cannot "
                                     + "be parsed at float. One of read, write, and flush count = " + parsingFailString, 
                                     "", true);
                }
            } catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        } // The end of RecordVirtualStorageDevice
        /// <summary>
        /// Record MS-SQL counter.
        /// </summary>
        public void RecordMsSqlCounter(DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            // Writes one row per SQL instance and database, with "instance_name" and "db_name"
            // columns, by walking the map built by SetMsSqlInstanceCounter. Failures are grouped
            // by exception type as in RecordCounter, and the log line names englishCategoryName,
            // which holds the category of the last SQL instance that was built.
            try {
                Dictionary<string, string> errD = new Dictionary<string, string>();
                foreach (var instanceNameD in sqlInstanceNameD) {
                    CTR.ReduceCpuTime();
                    foreach (var dbPcL in instanceNameD.Value) {
                        CTR.ReduceCpuTime();
                        try {
                            Dictionary<string, string> resultD = new Dictionary<string, string>();
                            resultD.Add("instance_name", instanceNameD.Key);
                            resultD.Add("db_name", dbPcL.Key);
                            foreach (PerfCounterInfo item in dbPcL.Value) {
                                resultD.Add(nameMap[item.englishCounterName], FloatToString(item.pc.NextValue()));
                                CTR.ReduceCpuTime();
                            }
                            FileDbHelper.Record("", resultD, tagName,
                                            currTime, new DateTime?(prevTime), CTR);
                        } catch (Exception exc) {
                            if (!errD.ContainsKey(exc.GetType().Name))
                                errD.Add(exc.GetType().Name, Util.GetExceptionMsg(exc));
                            if (exc.GetType() == typeof(ThreadInterruptedException))
                                throw new ThreadInterruptedException();
                        }
                    } // end foreach
                } // end foreach
                foreach (var err in errD) {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "English category = " + englishCategoryName
                                + ". " + err.Value, "", true);
                }
            } catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }
        /// <summary>
        /// Get total memeory size, which can be macheing memory size in task manager, unlike memory size from
        /// Microsoft.VisualBasic.Devices.ComputerInfo().
        /// Reference 1: http://support.microsoft.com/kb/942041.
        /// Reference 2: http://msdn.microsoft.com/en-us/library/aa394239(v=VS.85).aspx
        /// </summary>
        public void GetTotalMemorySize(CpuTimeReduction CTR)
        {
            try {
                // Stored for RecordMemoryCounter; if the query throws, the previous value stays.
                this.totalMemorySize = Wmi.GetTotalPhysicalMemory(true, new ManagementScope());
            } catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }
        /// <summary>
        /// Get drive sizes in MB. Key = drive name without the trailing backslash, for example, "C:".
        /// </summary>
        public void GetDriveTotalSize(CpuTimeReduction CTR)
        {
            try {
                // The map is rebuilt on each call, so a drive that is no longer ready drops out
                // and LogicalDisk rows report 0 for it.
                driveTotalSizeDic = new Dictionary<string, long>();
                foreach (var item in System.IO.DriveInfo.GetDrives()) {
                    CTR.ReduceCpuTime();
                    // DriveInfo.TotalSize throws for a drive that is not ready, so only ready
                    // drives are read. The key is the root name up to its first backslash, so
                    // "C:\" becomes "C:", which matches logical disk instance names; a drive of
                    // 536,870,912,000 bytes stores 512000.
                    if (item.IsReady) {
                        // dir.Name - Gets the name of the root directory, such as C:\.
                        driveTotalSizeDic.Add(item.Name.Split('\\')[0], 
                                item.TotalSize / 1024 / 1024);
                    }
                }
            }
            catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }
        /// <summary>
        /// Get the number of instances.
        /// </summary>
        public int GetNumOfInstances()
        {
            try {
                // The count includes the "Singleton" key of single-instance categories; -1 is
                // returned only through the catch.
                return instanceCounterD.Count;
            }
            catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
            return -1;
        }
        /// <summary>
        /// Get the number of MS-SQL instances.
        /// </summary>
        public int GetNumOfMsSqlInstances()
        {
            try {
                // Counts SQL instances that had at least one database name, even when none of
                // those databases produced counters.
                return sqlInstanceNameD.Count;
            }
            catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
            return -1;
        }
        /// <summary>
        /// Convert float type f to string without scientific notation and trailing zeros.
        /// </summary>
        public static string FloatToString(float f)
        {
            // Fixed-point format with ten decimals avoids exponent notation, and then trailing
            // zeros and a separator left bare are trimmed. With a '.' separator in
            // Parameters.culture, 2.5f gives "2.5000000000" and then "2.5", 0f gives
            // "0.0000000000", then "0.", then "0", and 1e-12f also gives "0".
            return f.ToString("F10", Parameters.culture)
                .TrimEnd('0')
                .TrimEnd('.');
        }
        /// <summary>
        /// Check if any valid shared folder exists or not. The code is from
        /// http://social.msdn.microsoft.com/Forums/vstudio/en-US/8e038c66-282d-4777-848e-2772e82ac6fd/win32share-missing-some-shares?forum=csharpgeneral
        /// </summary>
        /// <returns></returns>
        public bool CheckSharedFolder(CpuTimeReduction CTR)
        {
            try {
                // Share names come from Wmi.GetSharedFolderNames.
                List<string> shareL = Wmi.GetSharedFolderNames(new ManagementScope(), CTR);
                foreach (var s in shareL) {
                    CTR.ReduceCpuTime();
                    // Returns true at the first share whose name does not end in "$"; names ending
                    // in "$", such as "C$" or "ADMIN$", are hidden administrative shares. An empty
                    // list or any failure gives false.
                    if (!s.EndsWith("$"))
                        return true;
                }
            }
            catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
            return false;
        }
        /// <summary>
        /// Get instance names of a category, trying the localized category name first and then the English one.
        /// </summary>
        public static string[] TryToGetInstanceNames(string localizedCategoryName, 
            string englishCategoryName, ref string actualCategoryName, bool generateLogMsg, ref Exception ex,
            CpuTimeReduction CTR)
        {
            // Store Exception in 'ex'. If this function fails to find instance names,
            // returun null. To get all exceptions from all catch blocks, you have to 
            // declare a 'ref Exception' variable.
            try {
                // The localized name is tried first; on success actualCategoryName is set to it,
                // and an empty array from a single-instance category counts as success.
                try {
                    string[] instanceNames = new PerformanceCounterCategory(localizedCategoryName).GetInstanceNames();
                    actualCategoryName = localizedCategoryName;
                    return instanceNames;
                }
                catch (Exception exc) {
                    // Only this first exception is kept in ex; the exception from the English
                    // attempt is dropped.
                    ex = exc;
                    if (exc.GetType() == typeof(ThreadInterruptedException))
                        throw new ThreadInterruptedException();
                }
                CTR.ReduceCpuTime();
                try {
                    // The English name is tried when the localized category cannot be opened.
                    string[] instanceNames = new PerformanceCounterCategory(englishCategoryName).GetInstanceNames();
                    actualCategoryName = englishCategoryName;
                    return instanceNames;
                }
                catch (Exception exc) {
                    if (exc.GetType() == typeof(ThreadInterruptedException))
                        throw new ThreadInterruptedException();
                }
                // When both names fail, actualCategoryName keeps the value the caller passed in,
                // so callers that start it as "" can test it to detect failure.
                if (generateLogMsg) {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Both English and localized category names failed. English category"
                                    + " name = " + englishCategoryName + ", localized category name = " + localizedCategoryName
                                    + ". " + Util.GetExceptionMsg(ex), "", true);
                }
            }
            catch (Exception exc) {
                // Only failures outside the two attempts, such as one while logging, reach this
                // catch; the method still returns null.
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
            // null signals failure and is kept apart from the empty array of a single-instance
            // category.
            return null; // All languages failed
        }
        /// <summary>
        /// Try all localization cases in performance data dictionary.
        /// </summary>
        public static PerformanceCounter TryToGetPerformanceCounter(string actualCategoryName,
            string localizedCounterName, string actualInstanceName, string englishCategoryName, string englishCounterName,  
            ref Exception ex, CpuTimeReduction CTR)
        {
            // Store Exception in 'ex'. If this function fails to find a pc,
            // returun null. To get all exceptions from all try-catch blocks, you have to 
            // declare a 'ref Exception' variable.
            try {
                // Makes up to four attempts and returns the first counter whose NextValue
                // succeeds: the resolved category with the localized counter name, then every
                // other name in Parameters.localizedNamesDic for the English counter, then the
                // resolved category with the English counter name, and last the English category
                // with the English counter name. An empty instance name selects the constructor
                // without an instance, for single-instance categories.
                PerformanceCounter counter
                    = actualInstanceName != "" ?
                        new PerformanceCounter(actualCategoryName, localizedCounterName, actualInstanceName) :
                        new PerformanceCounter(actualCategoryName, localizedCounterName);
                // Reading once here makes a missing or unreadable counter fail during lookup and
                // not during recording, and gives rate counters the first sample that the next
                // NextValue is measured against.
                counter.NextValue();
                return counter;
            } catch (Exception exc) {
                // ex keeps only the exception from this first attempt, which is the one callers
                // log.
                ex = exc;
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
            CTR.ReduceCpuTime();
            List<string> localizedNamesL;
            // If the English counter name has no entry in Parameters.localizedNamesDic, the search
            // goes straight to the English names.
            if (Parameters.localizedNamesDic.TryGetValue(englishCounterName, out localizedNamesL)) {
                foreach (string localizedCounterNameItem in localizedNamesL) {
                    CTR.ReduceCpuTime();
                    try {
                        PerformanceCounter counter
                            = actualInstanceName != "" ?
                                new PerformanceCounter(actualCategoryName, localizedCounterNameItem, actualInstanceName) :
                                new PerformanceCounter(actualCategoryName, localizedCounterNameItem);
                        counter.NextValue();
                        return counter;
                    } catch (Exception exc) {
                        if (exc.GetType() == typeof(ThreadInterruptedException))
                            throw new ThreadInterruptedException();
                    }
                } // end foreach
            } // end if
            CTR.ReduceCpuTime();
            try {
                PerformanceCounter counter
                    = actualInstanceName != "" ?
                        new PerformanceCounter(actualCategoryName, englishCounterName, actualInstanceName) :
                        new PerformanceCounter(actualCategoryName, englishCounterName);
                counter.NextValue();
                return counter;
            } catch (Exception exc) {
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
            CTR.ReduceCpuTime();
            try {
                // This might be unnecessary because actualCategoryName from TryToGetInstanceNames
                // will be the same with english category name most likely.
                PerformanceCounter counter
                    = actualInstanceName != "" ?
                        new PerformanceCounter(englishCategoryName, englishCounterName, actualInstanceName) :
                        new PerformanceCounter(englishCategoryName, englishCounterName);
                counter.NextValue();
                return counter;
            } catch (Exception exc) {
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
            // null means that every attempt failed; callers either leave the counter out or log
            // ex.
            return null;
        }
        /// <summary>
        /// Get the memory of a process.
        /// </summary>
        /// <remarks>
        /// The Working Set - Private performance counter of the process is used first. If it cannot be read,
        /// the working set of the first process with the given name is returned.
        /// The details of the differences in computing memory size between Windows versions can be found at
        /// http://msdn.microsoft.com/en-us/library/windows/desktop/aa965225(v=vs.85).aspx.
        /// </remarks>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        public static double GetProcessMemory(string processName, CpuTimeReduction CTR)
        {
            try
            {
                // GetProcessesByName matches the name without its extension. Two or more matches
                // are only logged, and the counter below uses the bare name as its instance, while
                // same-named processes get suffixed instance names.
                Process[] processesByName = Process.GetProcessesByName(processName);
                CTR.ReduceCpuTime();
                if (processesByName.Length >= 2)
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), String.Format("Error. Number of process {0}.exe = {1}.",
                                    processName, processesByName.Length), "", true);
                if (processesByName.Length >= 1)
                {
                    // Major algorithm: read the Working Set - Private performance counter of the process.
                    try {
                        string englishCategoryName = "Process";
                        string englishCouonterName = "Working Set - Private";
                        string localCategoryName = PerformanceDataHelper.GetLocalizedName(englishCategoryName, "");
                        string localCounterName = PerformanceDataHelper.GetLocalizedName(englishCouonterName, englishCategoryName);
                        // RawValue gives the current byte count of Working Set - Private without
                        // needing an earlier sample, and the using block disposes the counter
                        // after that one read.
                        using (PerformanceCounter pc = new PerformanceCounter(localCategoryName, localCounterName, processName)) {
                            CTR.ReduceCpuTime();
                            return pc.RawValue;
                        }
                    }
                    catch (Exception exc)
                    {
                        // If the counter cannot be opened or read, the method falls back to
                        // WorkingSet64 of the first matching process.
                        if (exc.GetType() == typeof(ThreadInterruptedException))
                            throw new ThreadInterruptedException();
                    }
                    // Minor algorithm: the working set of the first process with this name.
                    return processesByName[0].WorkingSet64;
                } // end if processesByName.Length >= 1
            }
            catch (Exception exc)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
            // 0.0 means that no process had that name or that something failed.
            return 0.0;
        }
        /// <returns>The ratio of memSize to total physical memory, or 0.0 on failure.</returns>
        public static double GetProcessMemoryPercent(double memSize, CpuTimeReduction CTR)
        {
            try {
                // Returns a fraction, not a percentage: if both values are in bytes, 536,870,912 /
                // 17,179,869,184 gives 0.03125.
                double totalPM = Wmi.GetTotalPhysicalMemory(true, new ManagementScope());
                // A zero total returns 0.0, so the result is never Infinity or NaN.
                if (totalPM == 0.0)
                    return 0.0;
                return memSize / totalPM;
            } catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
            return 0.0;
        }
        /// <summary>
        /// Get process memory percent using a process name.
        /// </summary>
        /// <returns>The ratio of the process memory to total physical memory, or 0.0 on failure.</returns>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        public static double GetProcessMemoryPercent(string serviceName, CpuTimeReduction CTR)
        {
            try {
                double memSize = GetProcessMemory(serviceName, CTR);
                // GetProcessMemory returns zero when no process matched or something failed, so
                // the WMI query is skipped in that case.
                if (memSize == 0.0)
                    return 0.0;
                double totalPM = Wmi.GetTotalPhysicalMemory(true, new ManagementScope());
                if (totalPM == 0.0)
                    return 0.0;
                // The result is a fraction of total memory, in the same form as the overload that
                // takes a size.
                return memSize / totalPM;
            } catch (Exception exc) {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
            return 0.0;
        }
        /// <summary>
        /// Get process CPU percent. "NextValue" can not be used to get an average after many values of Process Jobs are
        /// accumulated.
        /// c.f. http://support.microsoft.com/kb/2069045.
        /// Points to the article: NextValue is one of the methods to get a sample of a pc. For network counter
        /// categories and process counter category, we should not use NextValue because per-process counter
        /// samples are invalidated when one or more processses are added to or deleted from the monitored set.
        /// </summary>
        /// <remarks>
        /// The Process category % Processor Time counter returns the percentage that a given process is using the CPU, 
        /// and is scaled by the number of processors (i.e., a value of 100 means that the process would be consuming the entire CPU if it were using all
        /// of its execution time). The #instance_name parameter denotes the process ID of the specific instance named.
        /// 
        /// This number is divided by the number of logical processors to get the percentage used out of the
        /// total processor resources available.
        /// </remarks>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        public static float GetProcessCpuPercent(string processName, ref PerformanceCounter pc)
        {
            try
            {
                // The caller keeps pc between calls through the ref parameter: the first call
                // opens the counter and waits, and later calls only take a sample. Nothing is
                // sampled while no process with that name exists, so 0 is returned.
                Process[] processesByName = Process.GetProcessesByName(processName);
                if (processesByName.Length >= 2)
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), String.Format("Error. Number of process {0}.exe = {1}.",
                                    processName, processesByName.Length), "", true);
                if (processesByName.Length >= 1)
                {
                    if (pc == null)
                    {
                        // There is no CpuTimeReduction parameter, so the lookups below use
                        // Parameters.CTR.
                        string englishCategoryName = "Process";
                        string englishCounterName = "% Processor Time";
                        string localizedCategoryName = PerformanceDataHelper.GetLocalizedName(englishCategoryName, "");
                        string localizedCounterName = PerformanceDataHelper.GetLocalizedName(englishCounterName, englishCategoryName);
                        string actualCategoryName = "";
                        Exception ex = new Exception();
                        // The returned instance list is not used; the call only resolves
                        // actualCategoryName, and if it is still empty afterwards, both the
                        // localized and the English lookups failed.
                        string[] instanceNameList = TryToGetInstanceNames(localizedCategoryName,
                            englishCategoryName, ref actualCategoryName, true, ref ex, Parameters.CTR);
                        if (actualCategoryName == "") {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Failed to get an actual category name.", "", true);
                            return 0.0F;
                        }
                        // The process name itself is the counter instance, so with several
                        // same-named processes this reads the one whose instance carries the bare
                        // name.
                        pc = TryToGetPerformanceCounter(actualCategoryName, localizedCounterName,
                            processName, // Replaced with actualInstanceName
                            englishCategoryName, englishCounterName, ref ex, Parameters.CTR);
                        if (pc == null) {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Failed to get perf counter."
                                            + " English category name = " + englishCategoryName
                                            + ", English counter name = " + englishCounterName
                                            + ", localized category name = " + localizedCategoryName
                                            + ", localized counter name = " + localizedCounterName
                                            + ", actual category name = " + actualCategoryName
                                            + ". " + Util.GetExceptionMsg(ex), "", true);
                            return 0.0F;
                        }
                        // Opening the counter already took a first sample; waiting
                        // Parameters.SleepTime10s gives the next NextValue an interval to measure,
                        // because the first NextValue of a rate counter has no earlier sample to
                        // compare with.
                        Thread.Sleep(Parameters.SleepTime10s);
                    }
                    // % Processor Time of a process adds up across all logical processors, so
                    // dividing scales it to the whole machine. Example: 200 on 8 logical
                    // processors gives 25.
                    return pc.NextValue() / System.Environment.ProcessorCount;
                }
            }
            catch (Exception exc)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
            return 0.0F; // No process exists, user didn't wait for 10 seconds, or failed to get a Q.M.
        } // The end of GetProcessCpuPercent
        /// <summary>
        /// Get Total CPU percentage.
        /// </summary>
        public static float GetTotalCpuPercent(ref PerformanceCounter pc)
        {
            try
            {
                // Sets up the counter lazily, as GetProcessCpuPercent does, but on the "_Total"
                // instance of the Processor category, whose value is already averaged across
                // processors, so nothing is divided.
                if (pc == null)
                {
                    string englishCategoryName = "Processor";
                    string englishCounterName = "% Processor Time";
                    string localizedCategoryName = PerformanceDataHelper.GetLocalizedName(englishCategoryName, "");
                    string localizedCounterName = PerformanceDataHelper.GetLocalizedName(englishCounterName, englishCategoryName);
                    string actualCategoryName = "";
                    Exception ex = new Exception();
                    string[] instanceNameList = TryToGetInstanceNames(localizedCategoryName, englishCategoryName, 
                        ref actualCategoryName, true, ref ex, Parameters.CTR);
                    // An empty actualCategoryName means that both category names failed, because
                    // it started as "".
                    if (actualCategoryName == "") {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "Failed to get an actual category name.", "", true);
                        return 0.0F;
                    }
                    pc = TryToGetPerformanceCounter(actualCategoryName, localizedCounterName,
                        "_Total", // Replaced with actualInstanceName
                        englishCategoryName, englishCounterName, ref ex, Parameters.CTR);
                    if (pc == null)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "Failed to get perf counter."
                                        + " English category name = " + englishCategoryName
                                        + ", English counter name = " + englishCounterName
                                        + ", localized category name = " + localizedCategoryName
                                        + ", localized counter name = " + localizedCounterName
                                        + ", actual category name = " + actualCategoryName
                                        + ". " + Util.GetExceptionMsg(ex), "", true);
                        return 0.0F;
                    }
                    // This wait runs only on the call that creates the counter; after that, the
                    // caller's own spacing between calls sets the measurement interval.
                    Thread.Sleep(Parameters.SleepTime10s);
                }
                // A value of about 0 to 100 is returned as the share of all processors in use
                // since the previous sample.
                return pc.NextValue();
            }
            catch (Exception exc)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(exc), "", true);
                if (exc.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
            return 0.0F; // Logically not possible, user didn't wait for 10 seconds, or failed to get a Q.M.
        } // The end of GetTotalCpuPercent
    } // The end of PcHelper.cs
}
