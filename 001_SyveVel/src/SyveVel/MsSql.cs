/*
 * Runs a background thread that periodically collects SQL Server instance data from the local
 * Windows host and records it under two tags through FileDbHelper. Run uses SelectiveDc status and
 * elapsed time to choose which collectors to run. One collector finds running sqlservr.exe
 * processes through WMI and reads the head of each ERRORLOG. The other walks the SQL Server
 * registry keys and adds database file lists, licence text from the error log, an optional
 * SqlServer PowerShell module query and a sqlcmd feature query. The registry collector builds one
 * MsSqlInfo object per instance, passes these objects through each enrichment step, and finally
 * flattens them into string dictionaries keyed 0, 1, 2 and so on. Helpers log and absorb ordinary
 * exceptions but rethrow thread interruption, and failures that matter to users are written to a
 * ThirdPartyStatus entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Utility;

namespace SyveVel
{
    //******************************************************************
    class MsSql : ThreadBase
    //******************************************************************
    {        
        /// <summary>
        /// Reads the declaring class's name through reflection, giving "MsSql", and passes it to
        /// ThreadBase, so the thread name always matches the class name even if the class is
        /// renamed.
        /// </summary>
        public  MsSql():
            base(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name)
        {}

        /// <summary>
        /// Time of the last check that the monitor thread is alive. Run compares it with
        /// CheckMonitorThreadInteral and moves it forward only after a check passes.
        /// </summary>
        private DateTime    previousTime_checkMonitor;
        /// <summary>
        /// Time of the last recording pass. A new pass is due once AgentMsSqlInfoInterval has
        /// elapsed since this value.
        /// </summary>
        private DateTime    previousTime_record;
        
        /// <summary>
        /// Resets both timers from one instant. The record timer is set one full interval in the
        /// past, so the record check in Run passes at the next iteration. For example, with a 60
        /// min interval and now = 12:00, previousTime_record becomes 11:00, and 11:00 + 60 min
        /// &lt;= 12:00 holds at once.
        /// </summary>
        private void SetPreviousTimes(DateTime currentTime)
        //--------------------------------------------------
        {
            try
            {
                previousTime_checkMonitor    = currentTime;
                previousTime_record          = currentTime - Parameters.AgentMsSqlInfoInterval;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                // Every helper in this class follows this pattern: it logs any exception, then
                // throws a fresh ThreadInterruptedException only when the caught one was exactly
                // that type. Interruption therefore reaches the caller, while all other errors
                // stop at the helper.
                if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
        }

        /// <summary>
        /// Caches a successful module install for the lifetime of this object. Each V2 collection
        /// retries InstallPsModule until the first success, and later collections skip straight to
        /// the module query.
        /// </summary>
        private bool            successfulPsModuleInstall    = false;
        /// <summary>
        /// CpuTimeReduction instances taken from Parameters. CTR paces most loops here, and
        /// CTR_logRetrieval is passed only to the trace-file scan in RetrieveMdfFiles.
        /// </summary>
        private CpuTimeReduction CTR                         = Parameters.CTR;
        private CpuTimeReduction CTR_logRetrieval            = Parameters.CTR_Type2;
        private CpuTimeReduction CTR_fileSearch              = Parameters.CTR_Type3;

        /// <summary>
        /// Selective tag for the registry-based V2 data. Run also checks MS_SQL_INFO_DATA on its
        /// own, and either tag being selected triggers a recording pass.
        /// </summary>
        private TagName          tagName                     = TagName.MS_SQL_INFO_V2_DATA;

        /// <summary>
        /// Thread body. It waits InitialDelay, wipes scratch data if the V2 tag is active, and
        /// primes the timers. It then loops, sleeping OtherInfoSleepTime between iterations, until
        /// stopFlag is set or the monitor thread is found stopped.
        /// </summary>
        protected override void Run()
        //---------------------------
        {
            DateTime    currTime    = new DateTime();
            bool        isSelected;
            bool        hasSelectiveChanged;
            try
            {                   
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is started.", "", true);               
                Thread.Sleep(Parameters.InitialDelay);
                // The two out arguments are required by GetStatus but are not read here; only the
                // return value decides whether the scratch files are wiped before the first pass.
                if (SelectiveDc.GetStatus(tagName, out hasSelectiveChanged, out isSelected) == true) { Initialize(); }
                currTime    = DateTime.UtcNow;
                // The timers are primed even when GetStatus returned false, so the first recording
                // happens as soon as a tag is active instead of one full interval later.
                SetPreviousTimes(currTime);                
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
            }
            // Each iteration has its own catch, so any exception is logged and the loop simply
            // goes on. Only the stopFlag check or a stopped monitor thread leaves the loop.
            while (true)
            {
                try
                {
                    if (stopFlag == true) { break; }
                    currTime    = DateTime.UtcNow;
                    // The liveness check runs at most once per CheckMonitorThreadInteral. If the
                    // monitor thread has stopped, this thread stops too, and the time is advanced
                    // only when the check passes.
                    if (previousTime_checkMonitor + Parameters.CheckMonitorThreadInteral <= currTime)
                    {
                        if (SyveVelService.IsMonitorThreadRunning() == false) { Logger.WriteLine(MethodBase.GetCurrentMethod(), "MonitorA thread is stopped.", "", true); break; }
                        previousTime_checkMonitor = currTime;
                    }
                    // Both tags are queried on every iteration. Each call returns whether its tag
                    // is collected now and reports through an out argument whether its selection
                    // changed. isSelected is overwritten by the second call and not used
                    // afterwards.
                    bool    selectiveCheck  = SelectiveDc.GetStatus(tagName, out hasSelectiveChanged, out isSelected);                                       
                    bool    infoCheck       = SelectiveDc.GetStatus(TagName.MS_SQL_INFO_DATA, out bool infoChanged, out isSelected);
                    // A change to either tag wipes both scratch files and resets the timers.
                    // Because SetPreviousTimes backdates the record timer, a still-selected tag is
                    // recorded again in this same iteration rather than one interval later.
                    if (hasSelectiveChanged == true || infoChanged == true)    { Initialize(); SetPreviousTimes(currTime); }
                    // Recording needs at least one active tag and a full interval since the last
                    // pass. With a 5 min interval and the last pass at 10:00, the first iteration
                    // at or after 10:05 records.
                    if ((selectiveCheck == true || infoCheck == true) && previousTime_record + Parameters.AgentMsSqlInfoInterval  <= currTime)
                    {
                        if (firstTime == true) { Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with MS_SQL_INFO_DATA and MS_SQL_INFO_V2_DATA.", "", true); }
                        // Each collector runs only for its own active tag. Both receive the same
                        // currTime and previous pass time, which FileDbHelper.Record takes for
                        // every instance written.
                        if (infoCheck == true)      { RecordMsSqlInfo(TagName.MS_SQL_INFO_DATA.ToString(), currTime, previousTime_record, CTR); }
                        if (selectiveCheck == true) { RecordMsSqlInfoV2(TagName.MS_SQL_INFO_V2_DATA.ToString(), currTime, previousTime_record, CTR); }
                        if (firstTime == true) { Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with MS_SQL_INFO_DATA and MS_SQL_INFO_V2_DATA.", "", true); firstTime = false; }
                        // The record timer moves to this iteration's time only after the
                        // collectors return, so the next pass is measured from here.
                        previousTime_record = currTime;
                    }
                    Thread.Sleep(Parameters.OtherInfoSleepTime);                    
                }
                catch (Exception e)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                }
            }
            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is stopped.", "", true);
        }

        /// <summary>
        /// True until the first recording pass after start or after Initialize. It only controls
        /// the "Start with" and "Done with" log lines, which mark that first pass.
        /// </summary>
        private bool firstTime = true;


        /// <summary>
        /// Wipes the scratch files of both tags, so data recorded before a selection change is not
        /// carried over. It also sets firstTime again so the next pass is logged.
        /// </summary>
        private void Initialize()
        //-----------------------
        {
            try
            {
                FileDbHelper.WipeScratchFile(TagName.MS_SQL_INFO_DATA.ToString(), CTR);
                FileDbHelper.WipeScratchFile(TagName.MS_SQL_INFO_V2_DATA.ToString(), CTR);
                firstTime       = true;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
        }

        /// <summary>
        /// Collects the process-based instance list and records each instance dictionary as its own
        /// Record call under tagName, with an empty first argument. An empty list records nothing.
        /// </summary>
        private void RecordMsSqlInfo(string tagName, DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        //------------------------------------------------------------------------------------------------------
        {
            try
            {
                CTR.ReduceCpuTime();
                Dictionary<int, Dictionary<string, string>> msSqlInfo = GetMsSqlInfo(CTR);
                foreach (KeyValuePair<int, Dictionary<string, string>> kvp in msSqlInfo)
                {
                    CTR.ReduceCpuTime();
                    Dictionary<string, string> D = kvp.Value;
                    FileDbHelper.Record("", D, tagName, currTime, prevTime, CTR);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
        }

        /// <summary>
        /// Same recording loop as RecordMsSqlInfo, but fed by the registry-based collector.
        /// GetMsSqlInfoV2 paces itself with the CTR field rather than the CTR argument passed in
        /// here.
        /// </summary>
        private void RecordMsSqlInfoV2(string tagName, DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        //------------------------------------------------------------------------------------------------------
        {
            try
            {
                CTR.ReduceCpuTime();
                Dictionary<int, Dictionary<string, string>> msSqlInfo = GetMsSqlInfoV2();
                foreach (KeyValuePair<int, Dictionary<string, string>> kvp in msSqlInfo)
                {
                    CTR.ReduceCpuTime();
                    Dictionary<string, string> D = kvp.Value;
                    FileDbHelper.Record("", D, tagName, currTime, prevTime, CTR);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
        }

        /// <summary>
        /// Builds one dictionary of name, product and edition per running SQL Server process
        /// directory. Instance data comes from the first and fourth lines of the ERRORLOG next to
        /// the binaries. Keys run 0, 1, 2 over the instances that yielded both values, and the
        /// result is empty on any failure.
        /// </summary>
        private Dictionary<int, Dictionary<string, string>> GetMsSqlInfo(CpuTimeReduction CTR)
        //------------------------------------------------------------------------------------
        {
            try
            {
                CTR.ReduceCpuTime();
                Dictionary<int, Dictionary<string, string>>  L    = new Dictionary<int, Dictionary<string, string>> ();
                int no                                            = 0;

            //  get the paths of the instances.
            //  ---------------------------------
                Dictionary<string, int>           binPathD  = new Dictionary<string, int> ();
                string                            binPath   = "";

                // Exact image name used both in the WMI filter and to cut the file name off
                // ExecutablePath, so both uses depend on this one length.
                string                            processName                 = "sqlservr.exe";
                // Asks WMI for the executable path of every process with this name; several
                // instances of the server each show up as their own process.
                using (ManagementObjectSearcher   mos                         = new ManagementObjectSearcher(String.Format("Select ExecutablePath from Win32_Process where Name='{0}'", processName)))
                using (ManagementObjectCollection moc = mos.Get())
                {
                    CTR.ReduceCpuTime();
                    foreach (ManagementObject mo in moc)
                    {
                        using(mo)
                        {
                            CTR.ReduceCpuTime();
                            // Processes whose ExecutablePath comes back null are skipped, so only
                            // processes with a known path contribute a directory.
                            object o = mo.GetPropertyValue("ExecutablePath");
                            if(o != null)
                            {
                                binPath = o.ToString();
                                // Cuts the file name off the end, keeping the trailing backslash.
                                // For example, "C:\X\INST\MSSQL\Binn\sqlservr.exe" becomes
                                // "C:\X\INST\MSSQL\Binn\".
                                binPath = binPath.Remove(binPath.Length - processName.Length);
                                // The dictionary acts as a set, so several processes started from
                                // the same directory are examined only once.
                                if(binPathD.ContainsKey(binPath) == false) { binPathD.Add(binPath, 1); }
                            }
                        }
                    }
                }

            //  get info from the event logs for the instances.
            //  -----------------------------------------------
                foreach(string key in binPathD.Keys)
                {
                    CTR.ReduceCpuTime();
                    // The log is looked up relative to the binary directory.
                    // "C:\X\INST\MSSQL\Binn\..\Log\ERRORLOG" resolves to
                    // C:\X\INST\MSSQL\Log\ERRORLOG, and directories without that file are skipped.
                    string errorLogFile         = key + @"..\Log\ERRORLOG";
                    if(FileHelper.FileExists(errorLogFile) == false) { continue; }
                    string firstLine            = "";
                    string forthLine            = "";
                    // FileShare.ReadWrite lets the log be opened while another process still holds
                    // it open for writing.
                    using(System.IO.StreamReader reader = new System.IO.StreamReader(System.IO.File.Open(errorLogFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
                    {
                        string line          = "";
                        // Reads at most four lines and keeps only the first and the fourth. A
                        // shorter file leaves the missing ones as "", which is logged below and
                        // makes the instance be dropped.
                        for(int i = 0; i < 4; i++)
                        {
                            CTR.ReduceCpuTime();
                            line             = reader.ReadLine();
                            if(line == null) { break; }
                            if(i == 0)      { firstLine  = line; }
                            else if(i == 3) { forthLine  = line; }
                        }
                        CTR.ReduceCpuTime();
                    }
                    if(firstLine == "") { Logger.WriteLine(MethodBase.GetCurrentMethod(), "Failed to get the first line.", "", true); }
                    if(forthLine == "") { Logger.WriteLine(MethodBase.GetCurrentMethod(), "Failed to get the fourth line.", "", true); }
                    
                //  get the instance name.
                //  -----------------------
                    string instanceName  = "";
                    // Splits on backslashes and takes the fourth part from the end.
                    // "C:\X\INST\MSSQL\Binn\" splits into "C:", "X", "INST", "MSSQL", "Binn" and a
                    // trailing "" from the last backslash, so parts[2] gives "INST". With fewer
                    // than four parts the name stays "".
                    string[] parts       = Regex.Split(key, @"\\");
                    if (parts.Length >= 4) { instanceName = parts[parts.Length - 4].Trim(); }

                //  parse the event logs.
                //  ----------------------
                    string productInfo   = "";
                    string edition       = "";
                    // Captures everything after the first "Server" followed by one or more spaces.
                    // "Alpha Server  Beta (Gamma)" yields "Beta (Gamma)". If the pattern does not
                    // match, productInfo stays "".
                    Match  m             = Regex.Match(firstLine, @"Server[ ]+(.*)");
                    if(m.Success == true)             { productInfo = m.Groups[1].Value.Trim(); }
                    edition                          = forthLine.Trim();
                    CTR.ReduceCpuTime();
                    // An instance is listed only when both the product text and the trimmed fourth
                    // line are non-empty; an empty instance name alone does not exclude it.
                    if(productInfo != "" && edition != "")
                    {
                        Dictionary<string, string>  D    = new  Dictionary<string, string> ();
                        D.Add("name",       instanceName);
                        D.Add("product",    productInfo);
                        D.Add("edition",    edition);
                        L.Add(no++, D);
                    }
                }

                GC.Collect();
                return L;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
            // Reached only after an exception, so callers always get a dictionary and never null.
            return new Dictionary<int, Dictionary<string, string>> ();
        }

        /// <summary>
        /// Builds one flat string dictionary per SQL Server instance found in the registry. It
        /// first gathers MsSqlInfo objects, then enriches them in a fixed order: database JSON,
        /// optional PowerShell module data, sqlcmd feature data, and cluster ownership. MsSqlInfo
        /// objects are shared by reference, so each step sees the fields set by earlier steps.
        /// </summary>
        private Dictionary<int, Dictionary<string, string>> GetMsSqlInfoV2()
        //-----------------------------------------------------------------
        {
            Dictionary<int, Dictionary<string, string>> L            = new Dictionary<int, Dictionary<string, string>> ();
            try
            {
                Dictionary<string, MsSqlInfo>               sqlInfoD    = new Dictionary<string, MsSqlInfo> ();
            //  get info from registry.
            //  -----------------------
                GetSqlInfo(@"SOFTWARE\Microsoft\Microsoft SQL Server", sqlInfoD);
                // The 32-bit registry view is read second. GetSqlInfo skips IDs it already holds,
                // so when an ID appears in both views the native entry wins.
                GetSqlInfo(@"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server", sqlInfoD);
                // With no instances in either view, the status is set to "N/A" and nothing is
                // recorded.
                if(sqlInfoD.Count == 0)
                {
                    new ThirdPartyStatus(JsonKey.ebroot.ToString(), JsonKey.msSql.ToString(), "").SetStatus("N/A");
                    return new Dictionary<int, Dictionary<string, string>> ();
                }

            //  get a list of server instances with connection string.
            //  -------------------------------------------------------
                foreach(MsSqlInfo r in sqlInfoD.Values)
                {
                    CTR.ReduceCpuTime();
                    // Serialises the database files into
                    // {"database":[{"name","sizeMB","file"},…]}. Instances without files keep
                    // their existing database_info, and the dictionary step omits the key when it
                    // is "".
                    if(r.dbFileInfoDic.Count != 0)
                    {
                        Newtonsoft.Json.Linq.JObject obj               = new Newtonsoft.Json.Linq.JObject();
                        Newtonsoft.Json.Linq.JArray arr                = new Newtonsoft.Json.Linq.JArray();
                        foreach(DbFileInfo f in r.dbFileInfoDic.Values)
                        {
                            CTR.ReduceCpuTime();
                            Newtonsoft.Json.Linq.JObject obj1          = new Newtonsoft.Json.Linq.JObject();
                            obj1["name"]                               = f.dbName;
                            // Size in megabytes, computed by dividing the byte count by 1024
                            // twice.
                            obj1["sizeMB"]                             = f.fileSizeInBytes/1024/1024;
                            obj1["file"]                               = f.fullFileName;
                            arr.Add(obj1);
                        }
                        obj["database"]                                = arr;
                        r.database_info                                = obj.ToString();
                    }
                }
                // Connection strings for instances with a name. Empty strings returned by Util are
                // dropped, so this list can be shorter than the instance list.
                List<string>                                instanceConn    = new List<string> ();
                foreach(MsSqlInfo r in sqlInfoD.Values)
                {
                    CTR.ReduceCpuTime();
                    if(r.instance_name != "")
                    {
                        string    serverInstanceConnectionStr        = Util.GetServerInstanceConnectionStr(r.instance_name, r.cluster_name);
                        if(serverInstanceConnectionStr != "") { instanceConn.Add(serverInstanceConnectionStr); }
                    }
                }
                // No usable connection string also yields an "N/A" status, but collection
                // continues with the registry data alone.
                if(instanceConn.Count == 0) { new ThirdPartyStatus(JsonKey.ebroot.ToString(), JsonKey.msSql.ToString(), "").SetStatus("N/A"); }
            //  get the instances info.
            //  -------------------------
                if(Parameters.InstallSqlServerPsModule == "1" && instanceConn.Count > 0)
                {
                    if(successfulPsModuleInstall == false) { successfulPsModuleInstall = InstallPsModule(); }
                    if(successfulPsModuleInstall == true)  { GetSqlInfoFromPsModule(instanceConn, sqlInfoD); }
                }

            //  get more info by sql script
            //  -----------------------
                GetSqlInfoFromSqlScript(sqlInfoD);
                
            //  create json string for each server instance.
            //  ----------------------------------------------
                string hn                                       = Util.GetHostName();
                // The owner-node map is fetched from WMI at most once per call, and only when a
                // clustered instance appears; check records that the fetch has already happened.
                Dictionary<string, string>                  ownerNodeD    = new Dictionary<string, string> ();
                bool                                        check         = true;
                
                int                                         no            = 0;
                foreach(MsSqlInfo r in sqlInfoD.Values)
                {
                    CTR.ReduceCpuTime();
                    Dictionary<string, string> jd  = new Dictionary<string, string> ();
                    jd.Add("name", r.name);
                    jd.Add("edition", r.edition);
                    jd.Add("edition_type", r.edition_type);
                    jd.Add("version", r.version);
                    jd.Add("patch_level", r.patch_level);
                    jd.Add("service_pack", r.service_pack);
                    jd.Add("sql_bin_root", r.sql_bin_root);
                    jd.Add("instance_name", r.instance_name);
                    if(r.database_info != "") { jd.Add("database_info", r.database_info); }
                    jd.Add("feature_list", r.feature_list);
                    jd.Add("license_info", r.license_info);
                    jd.Add("product_info", r.product_info);
                    jd.Add("data_path", r.data_path);
                    jd.Add("errorlog_file", r.errorlog_file);
                    if(r.cluster_state != "") { jd.Add("cluster_state", r.cluster_state); }
                    jd.Add("cluster_name", r.cluster_name);                    
                    CTR.ReduceCpuTime();
                    // An instance counts as clustered when the registry ClusterState value is "1"
                    // or a cluster name was found.
                    if(r.cluster_state == "1" || r.cluster_name != "")
                    {
                        if(check == true){ ownerNodeD    = Wmi.GetSqlServerOwnerNode(new ManagementScope(), CTR); check = false; }
                        string    ownerHost;
                        // Lookup keys are lower-cased instance names. An instance absent from the
                        // map gets an empty owner_host and is marked passive.
                        bool      found          = ownerNodeD.TryGetValue(r.instance_name.ToLower(), out ownerHost);
                        if(found == false) { ownerHost = ""; }
                        r.owner_host     = ownerHost;                        
                        // Active only when this host owns the instance, comparing host names
                        // case-insensitively. For example, "NODE1" against "node1" gives active.
                        if(found == true && ownerHost.ToLower() == hn.ToLower()) { r.active_or_passive = "active"; }
                        else { r.active_or_passive = "passive"; }
                    }
                    // For instances that are not clustered, owner_host and active_or_passive keep
                    // whatever values MsSqlInfo already held.
                    jd.Add("owner_host", r.owner_host);
                    jd.Add("active_or_passive", r.active_or_passive);
                    jd.Add("hadr_enabled", r.hadr_enabled);
                    jd.Add("filestream_enable_level", r.filestream_enable_level);
                    jd.Add("is_fulltext_installed", r.is_fulltext_installed);
                    jd.Add("is_polybase_installed", r.is_polybase_installed);
                    jd.Add("collation_content", r.collation_content);
                    jd.Add("other_info", r.other_info);
                    L.Add(no++, jd);
                }
                return L;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
            return new Dictionary<int, Dictionary<string, string>> ();
        }

        /// <summary>
        /// Reads every subkey of baseKey that has a Setup subkey with an Edition value and turns it
        /// into an MsSqlInfo keyed by subkey name. Path, log, cluster and feature details are added
        /// when the matching subkeys exist. New entries go into D, which is shared across both
        /// registry views.
        /// </summary>
        private void GetSqlInfo(string baseKey, Dictionary<string, MsSqlInfo> D)
        //---------------------------------------------------------------------
        {
            try
            {
                using(RegistryKey baseRK        = Registry.LocalMachine.OpenSubKey(baseKey))
                {
                    // A registry view that lacks this key contributes nothing, and no error is
                    // raised.
                    if(baseRK == null) { return; }
                    foreach(string rid in baseRK.GetSubKeyNames())
                    {
                        CTR.ReduceCpuTime();
                        using(RegistryKey rk = baseRK.OpenSubKey(rid))
                        {
                            if(rk == null) { continue; }
                            using(RegistryKey r = rk.OpenSubKey("Setup"))
                            {
                                if(r == null) { continue; }
                                string edition = "";
                                object o       = r.GetValue("Edition");
                                // A subkey without Setup\Edition is not treated as an instance and
                                // is skipped entirely.
                                if(o == null) { continue; }
                                edition        =  o.ToString();
                                string sqlInstanceID          = rid;

                                MsSqlInfo info = new MsSqlInfo();
                                info.name                     = sqlInstanceID;
                                info.edition                  = edition;
                                info.edition_type             = r.GetValue("EditionType", "").ToString();
                                info.version                  = r.GetValue("Version", "").ToString();
                                info.patch_level              = r.GetValue("PatchLevel", "").ToString();
                                info.service_pack             = r.GetValue("SP", "").ToString();
                                info.sql_bin_root             = r.GetValue("SQLBinRoot", "").ToString();
                                info.feature_list             = r.GetValue("FeatureList", "").ToString();
                                info.collation_content        = r.GetValue("Collation", "").ToString();                                

                                CTR.ReduceCpuTime();                                
                                // Splits the ID at the first dot, so "MSSQL15.INST" gives
                                // "MSSQL15" and "INST". IDs with no dot, a trailing dot, no
                                // "MSSQL" in the first part, or a second part exactly "LOCALDB"
                                // get no instance_name and skip the path and log lookups, but are
                                // still stored.
                                int pos                       = sqlInstanceID.IndexOf('.');
                                if(pos >= 0 && pos + 1 < sqlInstanceID.Length)
                                {
                                    string part1              = sqlInstanceID.Substring(0, pos);
                                    string part2              = sqlInstanceID.Substring(pos + 1);
                                    if(part1.ToUpper().Contains("MSSQL") == true && part2 != "LOCALDB")
                                    {
                                        info.instance_name    = part2;

                                        CTR.ReduceCpuTime();
                                        string sqlDataRoot    = r.GetValue("SQLDataRoot", "").ToString();                                        
                                        string dataPath       = "";
                                        string errorlogFile   = "";
                                        using(RegistryKey p1rk = rk.OpenSubKey(@"MSSQLServer\Parameters"))
                                        {
                                            if(p1rk != null)
                                            {
                                                string arg        = p1rk.GetValue("SQLArg0", "").ToString();
                                                // The startup argument "-d<path to master file>"
                                                // supplies the data directory. For
                                                // "-dC:\Data\master.mdf", the last backslash is at
                                                // index 9, so Substring(2, 7) gives "C:\Data".
                                                if(arg.StartsWith("-d") == true)        { pos = arg.LastIndexOf('\\'); if(pos > 0) { dataPath = arg.Substring(2, pos - 2); } }
                                                CTR.ReduceCpuTime();
                                                arg               = p1rk.GetValue("SQLArg1", "").ToString();
                                                if(arg.StartsWith("-e") == true)        { errorlogFile = arg.Substring(2); }
                                            }
                                        }
                                        CTR.ReduceCpuTime();                                        
                                        // When the startup arguments give no path, the fallbacks
                                        // are built under SQLDataRoot. If that is also empty, the
                                        // path stays "" and the dependent lookups below are
                                        // skipped.
                                        if(dataPath == "")       
                                        { 
                                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Failed to find a data path. SQL Instance ID = " + sqlInstanceID + ".", "", true);
                                            if(sqlDataRoot != "") { dataPath = sqlDataRoot + @"\DATA"; }
                                        }
                                        if(errorlogFile == "") 
                                        { 
                                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Failed to find an error log file. SQL Instance ID = " + sqlInstanceID + ".", "", true);
                                            if(sqlDataRoot != "") { errorlogFile = sqlDataRoot + @"\Log\ERRORLOG"; }
                                        }
                                        string logPath        = "";
                                        // The log directory is the error log path without its file
                                        // name. "C:\Data\Log\ERRORLOG" gives "C:\Data\Log", which
                                        // GetDatabaseInfo scans for trace files.
                                        if(errorlogFile != "")   { pos = errorlogFile.LastIndexOf('\\'); if(pos > 0) { logPath = errorlogFile.Substring(0, pos); } }
                                        if(dataPath != "")       { info.dbFileInfoDic    = GetDatabaseInfo(info.sql_bin_root, dataPath, logPath, info.instance_name); }  
                                        // GetInfoFromLog returns the licensing line and also
                                        // appends the log's first four lines to product_info
                                        // through the ref argument.
                                        if(errorlogFile != "")   { info.license_info     = GetInfoFromLog(errorlogFile, ref info.product_info); }
                                        info.data_path        = dataPath;
                                        info.errorlog_file    = errorlogFile;
                                    }
                                }

                                CTR.ReduceCpuTime();                                
                                // The remaining subkeys are optional. Each value is stored as a
                                // string, and a missing key or value leaves the MsSqlInfo field at
                                // its default.
                                using(RegistryKey p1rk = rk.OpenSubKey(@"ClusterState"))
                                {
                                    if(p1rk != null)
                                    {
                                        info.cluster_state    = p1rk.GetValue("SQL_Engine_Core_Inst", "").ToString();  
                                    }
                                }
                                using(RegistryKey p1rk = rk.OpenSubKey(@"Cluster"))
                                {
                                    if(p1rk != null)
                                    {
                                        info.cluster_name     = p1rk.GetValue("ClusterName", "").ToString(); 
                                    }
                                }

                                CTR.ReduceCpuTime();                                
                                using(RegistryKey p1rk = rk.OpenSubKey(@"MSSQLServer"))
                                {
                                    if(p1rk != null)
                                    {
                                        using(RegistryKey p2rk = p1rk.OpenSubKey(@"HADR"))
                                        {
                                            if(p2rk != null)
                                            {
                                                info.hadr_enabled    = p2rk.GetValue("HADR_Enabled", "").ToString();                            
                                            }
                                        }
                                        using(RegistryKey p2rk = p1rk.OpenSubKey(@"Filestream"))
                                        {
                                            if(p2rk != null)
                                            {
                                                info.filestream_enable_level    = p2rk.GetValue("EnableLevel", "").ToString();                            
                                            }
                                        }
                                    }
                                }
                                CTR.ReduceCpuTime();                                
                                using(RegistryKey p1rk = rk.OpenSubKey(@"ConfigurationState"))
                                {
                                    if(p1rk != null)
                                    {
                                        info.is_fulltext_installed     = p1rk.GetValue("SQL_FullText_Adv", "").ToString();                            
                                        info.is_polybase_installed     = p1rk.GetValue("SQL_Polybase_Core_Inst", "").ToString();                            
                                    }
                                }
                                // The first ID seen wins. New IDs are accepted only while D holds
                                // 30 or fewer entries, so D never exceeds 31 entries across both
                                // registry views.
                                if(D.TryGetValue(sqlInstanceID, out MsSqlInfo inf) == false && D.Count <= 30)
                                {
                                    D.Add(sqlInstanceID, info);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
        }

        /// <summary>
        /// Derives the database name from the file name, removing a trailing "data" of any case.
        /// "AdventureWorks_Data.mdf" gives "AdventureWorks_", and "Sales.mdf" stays "Sales". On
        /// failure it returns a default DbFileInfo.
        /// </summary>
        private DbFileInfo GetDbFileInfo(System.IO.FileInfo fi)
        //-----------------------------------------------------
        {
            try
            {
                DbFileInfo ifo                = new DbFileInfo();
                ifo.fullFileName              = fi.FullName;
                ifo.fileSizeInBytes           = fi.Length;
                string dbName                 = System.IO.Path.GetFileNameWithoutExtension(ifo.fullFileName);
                if(dbName.ToLower().EndsWith("data") == true) { dbName = dbName.Substring(0, dbName.Length - 4); }
                ifo.dbName                    = dbName;
                return ifo;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
            return new DbFileInfo();
        }

        /// <summary>
        /// Maps database name to its primary file, drawn from three sources in priority order: a
        /// recursive scan of dataPath, the top of binPath, and .mdf paths quoted in .trc files
        /// under logPath. A name already found is never replaced by a later source.
        /// </summary>
        private SortedDictionary<string, DbFileInfo>  GetDatabaseInfo(string binPath, string dataPath, string logPath, string instanceName)
        //----------------------------------------------------------------------------------------
        {
            try
            {
                
            //  check.
            //  ------
                if(FileHelper.DirectoryExists(dataPath) == false)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Data path does not exist. Path = " + dataPath + ".", "", true);
                    return new SortedDictionary<string, DbFileInfo> ();
                }

            //  search for .mdf file in the folder and sub-folders.
            //  ------------------------------------------------------
                System.IO.DirectoryInfo          di1             = new System.IO.DirectoryInfo(dataPath);
                System.IO.FileInfo[] fa1                         = di1.GetFiles("*.mdf", System.IO.SearchOption.AllDirectories);                
                if(fa1.Length == 0)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Primary data files do not exist. Path = " + dataPath + ".", "", true);
                    return new SortedDictionary<string, DbFileInfo> ();
                }

            //  copy the info.
            //  ---------------
                CTR.ReduceCpuTime();
                SortedDictionary<string, DbFileInfo>	retD   = new SortedDictionary<string, DbFileInfo> ();
                foreach(System.IO.FileInfo fi in fa1)
                {
                    CTR.ReduceCpuTime();
                    DbFileInfo inf1   = GetDbFileInfo(fi);
                    // Only the first file enumerated for each name is kept, so two files that
                    // reduce to the same name in different subfolders yield one entry.
                    if(retD.TryGetValue(inf1.dbName, out DbFileInfo temp) == false)
                    {
                        retD[inf1.dbName]           = inf1;
                    }
                }
                
            //  search for .mdf file in the bin path.
            //  -----------------------------------
                if(FileHelper.DirectoryExists(binPath) == true)
                {
                    di1                               = new System.IO.DirectoryInfo(binPath);
                    foreach(System.IO.FileInfo fi in di1.GetFiles("*.mdf", System.IO.SearchOption.TopDirectoryOnly))
                    {
                        CTR.ReduceCpuTime();
                        DbFileInfo inf1   = GetDbFileInfo(fi);
                        if(retD.TryGetValue(inf1.dbName, out DbFileInfo temp) == false)
                        {
                            retD[inf1.dbName]           = inf1;
                        }
                    }
                }

            //  search for .mdf file from logPaths.
            //  -----------------------------------
                Dictionary<string, bool>    mdfFullFileNameD    = new Dictionary<string, bool> ();
                if(logPath != "")
                {
                    di1                               = new System.IO.DirectoryInfo(logPath);
                    if(di1.Exists == false) { Logger.WriteLine(MethodBase.GetCurrentMethod(), "Log path does not exist. Path = " + logPath + ".", "", true); }
                    else
                    {
                        System.IO.FileInfo[] fa2                         = di1.GetFiles("*.trc", System.IO.SearchOption.TopDirectoryOnly);
                        if(fa2.Length == 0) { Logger.WriteLine(MethodBase.GetCurrentMethod(), "Trace data files do not exist. Path = " + logPath + ".", "", true); }
                        else
                        {
                            foreach(System.IO.FileInfo fi in fa2)
                            {
                                CTR.ReduceCpuTime();
                                RetrieveMdfFiles(fi, mdfFullFileNameD, CTR_logRetrieval);
                            }
                        }
                    }
                }
                // Paths that no longer exist on disk are skipped, so only files present now are
                // reported.
                foreach(string dbFullFileName in mdfFullFileNameD.Keys)
                {
                    CTR.ReduceCpuTime();
                    if(FileHelper.FileExists(dbFullFileName) == false) { continue; }
                    System.IO.FileInfo fi             = new System.IO.FileInfo(dbFullFileName);
                    DbFileInfo ifo                    = GetDbFileInfo(fi);
                    if(retD.TryGetValue(ifo.dbName, out DbFileInfo temp) == false)
                    {
                        retD[ifo.dbName]              = ifo;
                    }
                }

            //  return the result.
            //  -------------------
                return retD;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
            return new SortedDictionary<string, DbFileInfo> ();
        }

        /// <summary>
        /// Scans a trace file line by line and adds each quoted string ending in ".mdf", compared
        /// case-insensitively, to the shared set, up to 8000 entries. Reading stops at end of file
        /// or once the running character count reaches the file length.
        /// </summary>
        private void RetrieveMdfFiles(System.IO.FileInfo fi, Dictionary<string, bool> mdfFullFileNameD, CpuTimeReduction CTR)
        //------------------------------------------------------------------------------------------------------------------
        {
            try
            {
                using(System.IO.FileStream fs = System.IO.File.Open(fi.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    long                        fileLength    = fi.Length;
                    int                         readLength    = 0;
                    using(System.IO.StreamReader reader = new System.IO.StreamReader(fs))
                    {
                        while(true)
                        {
                            CTR.ReduceCpuTime();
                            string  document      = reader.ReadLine();
                            if(document == null) { break; }                            
                            // The pattern has one capture group and matches only the first
                            // single-quoted text in a line. "x 'C:\D\a.mdf' y" yields
                            // "C:\D\a.mdf", and later quoted strings in the same line are not
                            // examined.
                            Match m               = Regex.Match(document, "'([^']+)'");
                            if(m.Success == true)
                            {
                                for (int i = 1; i < m.Groups.Count; i++) 
                                {
                                    CTR.ReduceCpuTime();
                                    // The 8000 limit applies to the whole set shared across all
                                    // trace files of one instance, not to each file.
                                    if(m.Groups[1].Value.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase) == true) { if(mdfFullFileNameD.Count >= 8000) { break; } mdfFullFileNameD[m.Groups[1].Value] = true; }
                                }
                            }                            
                            // Adds the line's characters plus one newline length to a running
                            // count. Reading ends once this reaches fi.Length, even if the file
                            // has grown since its length was taken.
                            readLength           += document.Length + Environment.NewLine.Length;                            
                            if(readLength >= fileLength) { break; }
                        }
                    }                    
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }             
        }

        /// <summary>
        /// Breadth-first search of every ready drive for .mdf files whose lower-cased names are
        /// keys of dbNameNotFoundD. Each match sets its entry's value to "" and is returned keyed
        /// by full path, so several copies of one database are all kept. The search skips the
        /// system Windows folder and stops after 50000 directories.
        /// </summary>
        private Dictionary<string, DbFileInfo>  SearchMdfFiles(Dictionary<string, string> dbNameNotFoundD, CpuTimeReduction CTR)
        //-------------------------------------------------------------------------------------------------------------------
        {
            try
            {
            //	Get all logical drives
            //  -----------------------
                List<string>    searchPaths     = new List<string> ();
                // Drives that are not ready, such as empty removable drives, are left out of the
                // search roots.
                foreach(System.IO.DriveInfo di in System.IO.DriveInfo.GetDrives())
                {
                    CTR.ReduceCpuTime();
                    if(di.IsReady == true)          { searchPaths.Add(di.Name); }
                }

            //  search the .mdf file.
            //  ---------------------
                string                      winPath         = LocalStorage.GetSystemDrive() + "Windows";
                int                         q               = 0;
                Dictionary<string, DbFileInfo>   retD            = new Dictionary<string, DbFileInfo> ();
                while(true)
                {
                    CTR.ReduceCpuTime();
                    if(searchPaths.Count == 0) { break; }
                    // Removing from the front and appending subfolders at the back makes the list
                    // a FIFO queue, so shallow directories are visited before deep ones.
                    string  path    = searchPaths[0];                    
                    searchPaths.RemoveAt(0);
                    if(path == winPath) { continue; }
                    q++;
                    // Progress is logged every 5000 directories. After the 50000th, the matches
                    // found so far are returned.
                    if(q % 5000 == 0) { Logger.WriteLine(MethodBase.GetCurrentMethod(), "No. of paths checked = " + q.ToString() + ", paths remaining = " + searchPaths.Count + ".", "", true); }
                    if(q > 50000) { return retD; }
                    try
                    {                        
                        System.IO.DirectoryInfo di2         = new System.IO.DirectoryInfo(path);                        
                        foreach(System.IO.FileInfo file in di2.GetFiles("*.mdf"))
                        {
                            CTR.ReduceCpuTime();
                            
                            DbFileInfo inf                  = GetDbFileInfo(file);
                            if(dbNameNotFoundD.ContainsKey(inf.dbName.ToLower()) == true)
                            {                                
                                dbNameNotFoundD[inf.dbName.ToLower()]       = "";
                                retD[file.FullName]             = inf;
                            }
                        }
                        CTR.ReduceCpuTime();
                        foreach(System.IO.DirectoryInfo d in di2.GetDirectories())
                        {
                            CTR.ReduceCpuTime();
                            searchPaths.Add(d.FullName);
                        }                        
                    }
                    catch (Exception e)
                    {
                        if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
                    }                    
                }
                
                return retD;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }             
            return new Dictionary<string, DbFileInfo> ();
        }

        /// <summary>
        /// Reads the head of the error log. It returns the first line containing "SQL Server
        /// licensing", or "" if none appears within about the first 300 lines. The first four lines
        /// are also appended to productInfo, the first three each followed by a newline.
        /// </summary>
        private string  GetInfoFromLog(string logFile, ref string productInfo)
        //--------------------------------------------------------------------
        {
            try
            {
            //  open file.
            //  -----------
                if(FileHelper.FileExists(logFile) == false)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "File does not exist. File = " + logFile + ".", "", true);
                    return "";
                }

            //  get the required info.
            //  ----------------------
                CTR.ReduceCpuTime();
                using(System.IO.StreamReader reader = new System.IO.StreamReader (System.IO.File.Open(logFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
                {
                    string document   = "";
                    int no            = 0;
                    while(true)
                    {
                        CTR.ReduceCpuTime();
                        document      = reader.ReadLine();
                        // no counts lines already handled, so lines numbered 0 to 300 are examined
                        // and the read stops at the next one.
                        if(document == null || no > 300) { break; }
                        if(no < 4)
                        {
                            // productInfo is appended to rather than replaced, so any text it held
                            // before the call is kept in front of the log lines.
                            if(no < 3) { productInfo    += document + Environment.NewLine;  }
                            else       { productInfo    += document;  }
                        }
                        if(document.Contains("SQL Server licensing") == true)
                        { 
                            return document;
                        }

                        no++;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
            return "";
        }

        /// <summary>
        /// Runs the install script from Script through powershell.exe and reports success only if
        /// the run returns no error, finishes in time, exits with 0, and prints "Installation was
        /// successful". Each failure is logged and written to the status with a timestamp, and
        /// false lets the next collection try again.
        /// </summary>
        private bool InstallPsModule()
        //----------------------------
        {
            try
            {
            //  create proxy if necessary.
            //  --------------------------
                string              proxy               = "";
                string              out0                = "";
                bool                result              = false;
                int                 exitCode            = 0;
                string              error               = "";
                string              error0              = "";
                string              args                = "";
                string              errorMessage        = "";
                string              installResult;
                Dictionary<string, string> environment  = null;

                if(Parameters.UseProxy == "1")
                {
                    // Builds PowerShell single-quoted arguments for the proxy. A single quote is
                    // doubled, as that quoting requires, and a double quote is doubled because the
                    // text sits inside the double-quoted -Command value. A host "p" with port
                    // "8080" gives 'p:8080'.
                    proxy                               = "'" + (Parameters.HttpsProxy + ":" + Parameters.ProxyPort).Replace("'", "''").Replace("\"", "\"\"") + "'";

                    if(Parameters.UseProxyCredential == "1")
                    {
                        proxy                           = proxy + " '" + (Parameters.ProxyUserName ?? "").Replace("'", "''").Replace("\"", "\"\"") + "'";
                        // The password is handed to the script in its environment, not on its command line.
                        environment                     = new Dictionary<string, string> { { "PROXY_PASSWORD", SecureStringHelper.GetStringFromSS(Parameters.ProxyPassword) } };
                    }
                }

            //  get data.
            //  ---------
                ProcessHelper       pc                  = new ProcessHelper();
                string              fileName            = "powershell.exe";
                // Without a proxy the script is the whole command. With a proxy it is wrapped in
                // "& { … }" so that the quoted host:port and optional user name become its
                // arguments.
                if(proxy == "") { args  = "-Command \"" + Script.installPsModule + "\""; } else { args = "-Command \"& {" + Script.installPsModule + "} " + proxy + "\""; }
                TimeSpan            tms                 = Parameters.WaitingTime_psModule;
                
                // In this code error is treated as a launch failure, result false as exceeding
                // tms, and out0 and error0 as the captured output and error text used in the
                // messages below.
                out0                                    = pc.StartProcess(fileName, args, out error, out result, out exitCode, out error0, tms, Parameters.SleepTime_AsynchronousReadType1, false, environment: environment);
                // Clears the local references to the command line and to the dictionary holding
                // the password once the process has been started.
                args                                    = "";
                environment                             = null;
                CTR.ReduceCpuTime();

            //  check the result.
            //  -----------------------------
                errorMessage        = "";
                // The four checks run in this order, and the first one that fails decides the
                // message. A timeout is therefore reported even when the exit code would also be
                // non-zero.
                if(error != "")
                {
                    errorMessage    = "Advanced data. Failed to install SqlServer PowerShell module." + Environment.NewLine;
                    errorMessage    = errorMessage + "Detail: " + error;
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), errorMessage.TrimEnd(), "", true);
                    new ThirdPartyStatus(JsonKey.ebroot.ToString(), JsonKey.msSql.ToString(), "").SetStatus(errorMessage + Environment.NewLine + "Timestamp = " + Util.GetTimestampStr(DateTime.UtcNow) + ".");
                    return false;
                }
                if(result == false)
                {
                    errorMessage    = "Advanced data. Failed to install SqlServer PowerShell module." + Environment.NewLine;
                    errorMessage    = errorMessage + "Detail: The running time of " + System.IO.Path.GetFileName(fileName)  + " was more than " + tms.TotalMinutes.ToString() + " min.";
                    if(out0 != "")  { errorMessage  = errorMessage + Environment.NewLine + "Output: " + Environment.NewLine + out0; }
                    if(error0 != "") { errorMessage = errorMessage + Environment.NewLine + "Error: " + Environment.NewLine + error0; }
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), errorMessage.TrimEnd(), "", true);
                    new ThirdPartyStatus(JsonKey.ebroot.ToString(), JsonKey.msSql.ToString(), "").SetStatus(errorMessage + Environment.NewLine + "Timestamp = " + Util.GetTimestampStr(DateTime.UtcNow) + ".");
                    return false;
                }
                if(exitCode != 0)
                {
                    errorMessage    = "Advanced data. Failed to install SqlServer PowerShell module. Exit code = " + exitCode.ToString() + ".";
                    if(out0 != "")  { errorMessage  = errorMessage + Environment.NewLine + "Output: " + Environment.NewLine + out0; }
                    if(error0 != "") { errorMessage = errorMessage + Environment.NewLine + "Error: " + Environment.NewLine + error0; }
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), errorMessage.TrimEnd(), "", true);
                    new ThirdPartyStatus(JsonKey.ebroot.ToString(), JsonKey.msSql.ToString(), "").SetStatus(errorMessage + Environment.NewLine + "Timestamp = " + Util.GetTimestampStr(DateTime.UtcNow) + ".");
                    return false;
                }
                CTR.ReduceCpuTime();
                installResult                           = "Installation was successful";
                // A zero exit code alone does not count as success; the script must also print the
                // confirmation text.
                if(out0.Contains(installResult) == false)
                {
                    errorMessage    = "Advanced data. Failed to install SqlServer PowerShell module. The string, " + installResult + ", does not exist in the output.";
                    if(out0 != "")  { errorMessage  = errorMessage + Environment.NewLine + "Output: " + Environment.NewLine + out0; }
                    if(error0 != "") { errorMessage = errorMessage + Environment.NewLine + "Error: " + Environment.NewLine + error0; }
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), errorMessage.TrimEnd(), "", true);
                    new ThirdPartyStatus(JsonKey.ebroot.ToString(), JsonKey.msSql.ToString(), "").SetStatus(errorMessage + Environment.NewLine + "Timestamp = " + Util.GetTimestampStr(DateTime.UtcNow) + ".");
                    return false;                            
                }
                errorMessage  = "PowerShell module installation was successful.";
                if(out0 != "")  { errorMessage  = errorMessage + Environment.NewLine + "Output: " + Environment.NewLine + out0; }
                if(error0 != "") { errorMessage = errorMessage + Environment.NewLine + "Error: " + Environment.NewLine + error0; }
                Logger.WriteLine(MethodBase.GetCurrentMethod(), errorMessage.TrimEnd(), "", true);
                
                ThirdPartyStatus    status          = new ThirdPartyStatus(JsonKey.ebroot.ToString(), JsonKey.msSql.ToString(), "");
                string              prevStatusTemp  = status.GetStatus();
                // Clears the status only when it still holds this method's own install failure
                // message, so other status text, such as "N/A", is left in place.
                if(prevStatusTemp.StartsWith("Advanced data. Failed to install SqlServer PowerShell module") == true) { status.SetStatus(""); }

                return true;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }             
            return false;
        }

        /// <summary>
        /// Queries the module script for all given instances in one powershell.exe run. Each
        /// returned element is stored as JSON in other_info of the instance with the same name. The
        /// method returns true and sets "Collecting" when at least one element matched.
        /// </summary>
        private bool GetSqlInfoFromPsModule(List<string> serverInstanceConnL, Dictionary<string, MsSqlInfo> sqlInfoD)
        //------------------------------------------------------------------------------------------------------------
        {
            try
            {
            //  combine the instances.
            //  ----------------------
                string              lists           = "";
                // Joins at most 20 connection strings with commas. With 25, indices 0 to 19 are
                // joined, the overflow is logged once, and the last 5 are not queried.
                if(serverInstanceConnL.Count > 0) { lists = serverInstanceConnL[0]; }
                for(int i = 1; i < serverInstanceConnL.Count; i++)
                {
                    if(i >= 20)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "No. of SQL Server instances are more than " + 20.ToString() + ". The rest of instances are skipped. Total instances = " + serverInstanceConnL.Count.ToString() + ".", "", true);
                        break;
                    }
                    lists            = lists + "," + serverInstanceConnL[i];
                }

            //  build and execute process.
            //  -----------------------------
                ProcessHelper       pc                  = new ProcessHelper();
                string              fileName            = "powershell.exe";
                // The joined list follows the script block as its arguments.
                string              args                = "-Command \"& {" + Script.sqlInfoFromPsModule + "} " + lists + "\"";
                TimeSpan            tms                 = Parameters.WaitingTime_psModule;                
                string              result              = pc.StartProcess(fileName, args, out string error, out bool wait, out int exitCode, out string error0, tms, Parameters.SleepTime_AsynchronousReadType1, false);
                Parameters.CTR.ReduceCpuTime();

            //  check the result.
            //  -----------------------------
                string              errorMessage        = "";
                ThirdPartyStatus    status              = new ThirdPartyStatus(JsonKey.ebroot.ToString(), JsonKey.msSql.ToString(), "");
                if(error != "")
                {
                    errorMessage    = "Advanced data. Failed to get SQL info from PowerShell module." + Environment.NewLine;
                    errorMessage    = errorMessage + "Detail: " + error;
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), errorMessage.TrimEnd(), "", true);
                    status.SetStatus(errorMessage + Environment.NewLine + "Timestamp = " + Util.GetTimestampStr(DateTime.UtcNow) + ".");
                    return false;
                }
                CTR.ReduceCpuTime();
                if(wait == false)
                {
                    errorMessage    = "Advanced data. Failed to get SQL info from PowerShell module." + Environment.NewLine;
                    errorMessage    = errorMessage + "Detail: The running time of " + System.IO.Path.GetFileName(fileName) + " was more than " + tms.TotalMinutes + " min.";
                    if(result != "")  { errorMessage  = errorMessage + Environment.NewLine + "Output: " + Environment.NewLine + result; }
                    if(error0 != "") { errorMessage = errorMessage + Environment.NewLine + "Error: " + Environment.NewLine + error0; }
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), errorMessage.TrimEnd(), "", true);
                    status.SetStatus(errorMessage + Environment.NewLine + "Timestamp = " + Util.GetTimestampStr(DateTime.UtcNow) + ".");
                    return false;
                }
                if(exitCode != 0)
                {
                    errorMessage    = "Advanced data. Failed to get SQL info from PowerShell module. Exit code = " + exitCode.ToString() + ".";
                    if(result != "")  { errorMessage  = errorMessage + Environment.NewLine + "Output: " + Environment.NewLine + result; }
                    if(error0 != "") { errorMessage = errorMessage + Environment.NewLine + "Error: " + Environment.NewLine + error0; }
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), errorMessage.TrimEnd(), "", true);
                    status.SetStatus(errorMessage + Environment.NewLine + "Timestamp = " + Util.GetTimestampStr(DateTime.UtcNow) + ".");
                    return false;
                }
                CTR.ReduceCpuTime();
                
                // Instance names are compared case-insensitively. If two entries share a name, the
                // one enumerated last is used.
                Dictionary<string, MsSqlInfo>    nameD    = new Dictionary<string, MsSqlInfo> (StringComparer.OrdinalIgnoreCase);
                foreach(MsSqlInfo info in sqlInfoD.Values)
                {
                    CTR.ReduceCpuTime();
                    if(info.instance_name != "") { nameD[info.instance_name] = info; }
                }
                Newtonsoft.Json.Linq.JArray info_arr                = Parser.ParseMsSqlInfoFromPsModule(result, "");
                // An empty parse result returns false without changing the status, so the previous
                // status text remains.
                if(info_arr.Count == 0)  { return false; }
                bool              check                 = false;
                foreach(Newtonsoft.Json.Linq.JToken o in info_arr)
                {
                    CTR.ReduceCpuTime();
                    // Elements without an instanceName, or with a name that no instance has, are
                    // ignored.
                    string              instanceName    = (string)o["instanceName"];
                    if(instanceName != null)
                    {
                        if(nameD.TryGetValue(instanceName, out MsSqlInfo msSqlInfo) == true)
                        {
                            msSqlInfo.other_info        = o.ToString();
                            check                       = true;
                        }
                    }
                }
                if(check == true)
                {
                    status.SetStatus("Collecting");
                    return true;
                }
                
                // Reached when elements were returned but none matched a known instance name.
                errorMessage    = "Advanced data. Failed to get SQL info from PowerShell module. Data does not match.";
                Logger.WriteLine(MethodBase.GetCurrentMethod(), errorMessage, "", true);
                status.SetStatus(errorMessage + Environment.NewLine + "Timestamp = " + Util.GetTimestampStr(DateTime.UtcNow) + ".");
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
            return false;
        }

        /// <summary>
        /// For each Enterprise instance with a name, runs the feature query from Script through
        /// sqlcmd.exe and merges the parsed JSON into other_info. Failures are only logged, never
        /// written to the status, and the loop moves on to the next instance.
        /// </summary>
        private void GetSqlInfoFromSqlScript(Dictionary<string, MsSqlInfo> sqlInfoD)
        //--------------------------------------------------------------------------
        {
            try
            {
            //  get additional info.
            //  ----------------------
                foreach(MsSqlInfo r in sqlInfoD.Values)
                {
                    CTR.ReduceCpuTime();
                    // The edition must contain "enterprise", compared case-insensitively, and the
                    // instance needs a name to build a connection.
                    if(r.edition.ToLower().IndexOf("enterprise") < 0 || r.instance_name == "") { continue; }
                    
                    int     pos   = r.version.IndexOf('.');
                    // Skips major versions below 13. "12.0.2000.8" gives 12 and is skipped, and
                    // "15.0.4100.1" gives 15 and runs. A version without a dot or with a
                    // non-numeric major part is not skipped.
                    if(pos >= 0 && int.TryParse(r.version.Substring(0, pos), out int majorVersion) == true && majorVersion < 13) { continue; }
                    string              connectionStr   = Util.GetServerInstanceConnectionStr(r.instance_name, r.cluster_name);
                    ProcessHelper       pc              = new ProcessHelper();
                    string              fileName        = "sqlcmd.exe";
                    string              args            = "-S " + connectionStr + " -Q \"" + Script.getMsSqlFeatures + "\"";
                    // The sqlcmd run is bounded by CurlWaitingTime, not by the module waiting
                    // time.
                    TimeSpan            tms             = Parameters.CurlWaitingTime;
                    string              result          = pc.StartProcess(fileName, args, out string error, out bool wait, out int exitCode, out string error0, tms, Parameters.SleepTime_AsynchronousReadType1, false);
                    args                                = "";
                    CTR.ReduceCpuTime();
                    string              errorMessage    = "";
                    // As in the module methods, a launch error, a timeout and a non-zero exit are
                    // checked in that order, and only the first applicable one is logged.
                    if(error != "")       { Logger.WriteLine(MethodBase.GetCurrentMethod(), error, "", true); }
                    else if(wait == false){ Logger.WriteLine(MethodBase.GetCurrentMethod(), "The running time of " + System.IO.Path.GetFileName(fileName) + " was more than " + tms.TotalMinutes.ToString() + " min. SQL connection string = " + connectionStr + ".", "", true); }
                    else if(exitCode != 0)
                    {
                        errorMessage    = "Failed to run " + System.IO.Path.GetFileName(fileName) + ". Exit code = " + exitCode.ToString() + ". SQL connection string = " + connectionStr + ".";
                        if(result != "")  { errorMessage  = errorMessage + Environment.NewLine + "Output: " + Environment.NewLine + result; }
                        if(error0 != "") { errorMessage = errorMessage + Environment.NewLine + "Error: " + Environment.NewLine + error0; }
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), errorMessage.TrimEnd(), "", true);
                    }
                    else
                    {
                        CTR.ReduceCpuTime();
                        string              errorMessage1   = "";
                        Newtonsoft.Json.Linq.JObject obj    = Parser.ParseMsSqlFeatures(result, CTR, ref errorMessage1, "");
                        // The parser reports problems through errorMessage1. Even when that is
                        // empty, an empty object leaves other_info unchanged.
                        if(errorMessage1 != "")
                        {
                            errorMessage  = "Failed to run " + System.IO.Path.GetFileName(fileName) + ". " + errorMessage1 + ". SQL connection string = " + connectionStr + ".";
                            if(result != "")  { errorMessage  = errorMessage + Environment.NewLine + "Output: " + Environment.NewLine + result; }
                            if(error0 != "")  { errorMessage  = errorMessage + Environment.NewLine + "Error: " + Environment.NewLine + error0; }
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), errorMessage.TrimEnd(), "", true);
                        }
                        else if(obj.Count != 0)
                        {
                            // When the module step already stored JSON, the feature object is
                            // merged into it with JObject.Merge; otherwise the feature JSON
                            // becomes other_info.
                            if(r.other_info.Length == 0) { r.other_info = obj.ToString(); }
                            else
                            {
                                try
                                {
                                    Newtonsoft.Json.Linq.JObject obj1  = Newtonsoft.Json.Linq.JObject.Parse(r.other_info);
                                    obj1.Merge(obj);
                                    r.other_info                       = obj1.ToString();
                                }
                                catch (Exception e)
                                {
                                    // If other_info does not parse as a JSON object, it is kept as
                                    // it was and the feature data for this instance is dropped.
                                    if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e), "", true);
                if(e.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }            
        }
    }
}
