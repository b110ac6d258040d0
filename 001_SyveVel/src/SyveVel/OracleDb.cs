/*
 * Finds Oracle homes on a Windows host and gathers per-database report output for each.
 * GetOracleDbData reads two registry roots, the native and the 32-bit WOW6432Node view, through
 * GetOracleDbInfo, and both calls fill one dictionary keyed by home key. For each home,
 * GetInfoFromInitFile lists databases from the admin folder and their init.ora files.
 * RunOracleSqlScript then runs the AWR and Statspack scripts through SQL*Plus for each database.
 * The same CpuTimeReduction object is passed down every call and its ReduceCpuTime is called
 * between units of work. Each method logs and swallows exceptions, except
 * ThreadInterruptedException, which is thrown again as a new instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;
using Utility;
using Microsoft.Win32;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SyveVel
{
    class OracleDb
    {
        /// <summary>
        /// Flattens the collected homes into a map from a sequential index to string fields. The
        /// data_per_db field holds a JSON array as text, with one object per database carrying sid,
        /// dbName, awrReport and statspackReport. The method returns an empty dictionary when no
        /// home was found or when anything throws.
        /// </summary>
        public Dictionary<int, Dictionary<string, string>> GetOracleDbData(CpuTimeReduction CTR)
        {
            try
            {
                // key : home_key
                Dictionary<string, OracleDbInfo> D = new Dictionary<string, OracleDbInfo>();

                // Retrieve the Oracle data from registry.
                GetOracleDbInfo("SOFTWARE\\ORACLE", D, CTR);
                
                // Under a 64-bit operating system, 64-bit applications are stored in the HKEY_LOCAL_MACHINE\Software key, whereas the 32-bit application's info is stored in the HKEY_LOCAL_MACHINE\Software\Wow6432Node registry key. 
                GetOracleDbInfo("SOFTWARE\\WOW6432Node\\ORACLE", D, CTR);

                if (D.Count == 0)
                {
                    return new Dictionary<int, Dictionary<string, string>>();
                }
                
                // Prepare the return value
                Dictionary<int, Dictionary<string, string>> L = new Dictionary<int, Dictionary<string, string>>();

                // Keys follow the enumeration order of D.Values, so two homes become keys 0 and 1.
                int cnt = 0;
                foreach (OracleDbInfo info in D.Values)
                {
                    CTR.ReduceCpuTime();
                    Dictionary<string, string> A = new Dictionary<string, string>();
                    A.Add("home_key", info.home_key);
                    A.Add("base_path", info.base_path);
                    A.Add("home_path", info.home_path);
                    A.Add("bundle_name", info.bundle_name);
                    A.Add("group_name", info.group_name);
                    A.Add("sid", info.sid);
                    JArray jarr = new JArray();
                    foreach (DataPerDb per in info.dataPerDbL)
                    {
                        CTR.ReduceCpuTime();
                        JObject jobj = new JObject();
                        jobj["sid"] = per.sid;
                        jobj["dbName"] = per.db_name;
                        jobj["awrReport"] = per.awr_report;
                        jobj["statspackReport"] = per.statspack_report;
                        jarr.Add(jobj);
                    }
                    // The per-database array is stored as JSON text, because every value in the
                    // returned map must be a string.
                    A.Add("data_per_db",jarr.ToString());
                    L.Add(cnt, A);
                    cnt++;
                }
                
                return L;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                // Thread interruption is passed on to the caller, while every other failure yields
                // an empty result.
                if (ex.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
                return new Dictionary<int, Dictionary<string, string>>();
            }
        }

        /// <summary>
        /// Adds one entry to D for each subkey of baseKey whose name starts with "key_"
        /// (case-insensitive). A home key that is already in D, for example one seen first under
        /// the native root, is not replaced.
        /// </summary>
        private void GetOracleDbInfo(string baseKey, Dictionary<string, OracleDbInfo> D, CpuTimeReduction CTR)
        {
            try
            {
                // Retrieve the Oracle data from registry.
                using (RegistryKey baseRegKey = Registry.LocalMachine.OpenSubKey(baseKey))
                {
                    // The key may be absent, for example on a host with no Oracle install or with
                    // no WOW6432Node view. D is then left unchanged.
                    if (baseRegKey == null) { return; }
                    foreach (string subKeyName in baseRegKey.GetSubKeyNames())
                    {
                        CTR.ReduceCpuTime();
                        // Sometimes there are other sub keys besides 'KEY_OraDb10g_home1'. 
                        // I don't know it's documented by Oracle, but we should ignore it.
                        if (!subKeyName.ToLower().StartsWith("key_")) { continue; }
                        // A name that passed the prefix check but is exactly four characters long
                        // is only the prefix itself, so at least one character must follow it.
                        if (subKeyName.Length < 5) { continue; }

                        OracleDbInfo info = new OracleDbInfo();
                        info.home_key = subKeyName;

                        using (RegistryKey subRegKey = baseRegKey.OpenSubKey(subKeyName))
                        {
                            // The subkey can disappear between GetSubKeyNames and OpenSubKey,
                            // which gives null here.
                            if (subRegKey == null) { continue; }
                            // The "" default means a missing registry value becomes an empty
                            // string, never null.
                            info.base_path = subRegKey.GetValue("ORACLE_BASE", "").ToString();
                            info.home_path = subRegKey.GetValue("ORACLE_HOME", "").ToString();
                            info.bundle_name = subRegKey.GetValue("ORACLE_BUNDLE_NAME", "").ToString();
                            info.group_name = subRegKey.GetValue("ORACLE_GROUP_NAME", "").ToString();
                            info.sid = subRegKey.GetValue("ORACLE_SID", "").ToString();

                            CTR.ReduceCpuTime();
                            // This must run before the report loop, because it is what fills
                            // dataPerDbL.
                            GetInfoFromInitFile(info, CTR);

                            // Reports are not run for home keys starting with "KEY_OraGI".
                            if (!info.home_key.StartsWith("KEY_OraGI", StringComparison.OrdinalIgnoreCase))
                            {
                                foreach (DataPerDb per in info.dataPerDbL)
                                {
                                    CTR.ReduceCpuTime();
                                    // Both scripts run once per database with this home's path. A
                                    // database therefore costs two SQL*Plus runs of up to 15
                                    // minutes each.
                                    per.awr_report = RunOracleSqlScript(LocalStorage.GetAwrScript(), info.home_path, per.db_name,CTR);
                                    per.statspack_report = RunOracleSqlScript(LocalStorage.GetStatsPackScript(), info.home_path, per.db_name,CTR);
                                }
                            }

                            // The duplicate and size check comes after the reports have already
                            // run, so a duplicate home still runs its scripts. Because the count
                            // is checked before the add, a dictionary holding 30 entries still
                            // accepts one more, which caps it at 31.
                            OracleDbInfo existingInfo;
                            // Prevent the case that a device has too much home key.
                            if (!D.TryGetValue(info.home_key, out existingInfo) && D.Count <= 30)
                            {
                                D.Add(info.home_key, info);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here stops the remaining subkeys of this base key, but entries
                // already added to D are kept.
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
        }

        /// <summary>
        /// Runs homePath\bin\sqlplus.exe as sysdba for one database. On success it returns standard
        /// output. On stderr text, timeout or a nonzero exit it returns a formatted failure
        /// message. It returns "" when the executable is missing, the name is rejected, or an
        /// exception occurs. Callers store any of these in the report field unchanged.
        /// </summary>
        private string RunOracleSqlScript(string scriptFile, string homePath, string db_name, CpuTimeReduction CTR)
        {
            try
            {
                ProcessHelper ph = new ProcessHelper();
                string fullPath = homePath + "\\bin\\sqlplus.exe";
                if (!FileHelper.FileExists(fullPath))
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "File, " + fullPath + ", does not exist.", "", true);
                    return "";
                }

                // The name is placed into the command line, so only letters, digits and _ $ # . -
                // are accepted. For example, "ORCL" passes but "ORCL DB" fails on the space.
                if (db_name == null || !Regex.IsMatch(db_name, @"^[A-Za-z0-9_$#.\-]+$"))
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "DB name, " + db_name + ", is not valid.", "", true);
                    return "";
                }

                // For db_name ORCL and script C:\s\awr.sql this gives: -S /@ORCL as sysdba
                // @"C:\s\awr.sql". This is a silent-mode SQL*Plus connection without a password.
                string arguments = string.Format("-S /@{0} as sysdba @\"{1}\"", db_name, scriptFile);
                string error_output;
                bool finished_within_givenTime;
                int exit_code;
                string timeout_stdout;
                // single script execution should end in 15 mins.
                TimeSpan processTimeout = new TimeSpan(0, 15, 0);//5 mins should be fine but for other services we usually keep max.

                // Sent to standard input so that SQL*Plus exits after the script instead of
                // waiting at its prompt.
                string inputForOraclePrcesss = "quit" + Environment.NewLine;
                Dictionary<string, string> env_var = new Dictionary<string, string>();
                // Only the child process gets ORACLE_HOME, pointed at the home being processed.
                env_var["ORACLE_HOME"] = homePath;
                string std_output = ph.StartProcess(
                        fullPath,
                        arguments,
                        out error_output,
                        out finished_within_givenTime,
                        out exit_code,
                        out timeout_stdout,
                        processTimeout,
                        Parameters.SleepTime_AsynchronousReadType1,
                        false,
                        ReadLineAsyncType.OnlyOutput,
                        null,
                        inputForOraclePrcesss,
                        env_var
                    );
                CTR.ReduceCpuTime();

                // Check failures.
                string msg = "";
                // The checks run in order: stderr text, then timeout, then exit code, and the
                // first match decides the result. Any stderr text counts as failure even with exit
                // code 0.
                if (error_output != "")
                {
                    msg = string.Format(@"Failed to run {0}", Path.GetFileNameWithoutExtension(fullPath)) + Environment.NewLine;
                    msg += string.Format(@"Home path = {0}, DB name = {1}.", homePath, db_name) + Environment.NewLine;
                    msg += string.Format(@"Detail: {0}", error_output);
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), msg, "", true);
                    return msg;
                }
                if (!finished_within_givenTime)
                {
                    msg = string.Format(@"Failed to run {0}", Path.GetFileNameWithoutExtension(fullPath)) + Environment.NewLine;
                    msg += string.Format(@"Home path = {0}, DB name = {1}.", homePath, db_name) + Environment.NewLine;
                    // With the 15-minute timeout, TotalMinutes prints as "15".
                    msg += string.Format(@"Detail: The running time of {0} was more than {1} min.", Path.GetFileName(fullPath), processTimeout.TotalMinutes.ToString());
                    if(std_output != "")
                    {
                        msg += Environment.NewLine + "Output: " + Environment.NewLine + std_output;
                    }
                    // timeout_stdout is appended under the "Error:" label.
                    if(timeout_stdout != "")
                    {
                        msg += Environment.NewLine + "Error: " + Environment.NewLine + timeout_stdout;
                    }
                    return msg;
                }

                if (exit_code != 0)
                {
                    msg = string.Format(@"Failed to run {0}. Exit code = {1}.", Path.GetFileNameWithoutExtension(fullPath), exit_code) + Environment.NewLine;
                    msg += string.Format(@"Home path = {0}, DB name = {1}.", homePath, db_name);
                    if(std_output != "")
                    {
                        msg += Environment.NewLine + "Output: " + Environment.NewLine + std_output;
                    }
                    if(timeout_stdout != "")
                    {
                        msg += Environment.NewLine + "Error: " + Environment.NewLine + timeout_stdout;
                    }
                    return msg;
                }

                return std_output;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
                return "";
            }
        }
        
        /// <summary>
        /// Treats each subfolder of base_path\admin as a database name and reads the sid from the
        /// first init.ora* file in its pfile folder. A database is added to I.dataPerDbL only when
        /// a sid was found. A missing admin folder leaves the list empty.
        /// </summary>
        private void GetInfoFromInitFile(OracleDbInfo I, CpuTimeReduction CTR)
        {
            try
            {
                // Go to : C:\app\Administrator\admin
                string path = I.base_path + "\\admin";
                if (!FileHelper.DirectoryExists(path)) { return; }
                DirectoryInfo di_admin = new DirectoryInfo(path);

                // Read all folders in the admin folder. All Oracle db names are there.
                foreach (DirectoryInfo di_dbName in di_admin.GetDirectories())
                {
                    CTR.ReduceCpuTime();
                    DataPerDb P = new DataPerDb();
                    P.db_name = di_dbName.Name;

                    // Check whether pfile folder exists.
                    path = di_dbName.FullName + "\\pfile";
                    if (!FileHelper.DirectoryExists(path))
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "DB name is " + P.db_name + ", but pfile directory does not exist.", "", true);
                        continue;
                    }
                    DirectoryInfo di_pfile = new DirectoryInfo(path);

                    // pfile folder has init.ora file.
                    FileInfo[] files = di_pfile.GetFiles("init.ora*");
                    if (files.Length == 0)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "DB name is " + P.db_name + ", but init.ora file does not exist.", "", true);
                        continue;
                    }
                    // When several files match init.ora*, only the first one returned by GetFiles
                    // is read.
                    FileInfo fi_initora = files[0];

                    // Read init.ora file to get the sid
                    string data = "", exception = "";
                    MultipleFileAccess.ReadOneTimeWithRwShare(fi_initora.FullName, ref data, ref exception);
                    if (exception != "")
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "DB name is " + P.db_name + ", but exception occurred when reading " + Path.GetFileNameWithoutExtension(fi_initora.FullName) + ". Exception: " + exception, "", true);
                        continue;
                    }

                    if (data == "")
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "DB name is " + P.db_name + ", but " + Path.GetFileNameWithoutExtension(fi_initora.FullName) + " empty.", "", true);
                        continue;
                    }
                    CTR.ReduceCpuTime();

                    // A line "local_listener=LISTENER_ORCL" gives "ORCL". The capture stops at \n,
                    // and the Trim below removes a trailing \r from CRLF files.
                    Match m = Regex.Match(data, "local_listener=LISTENER_([^\n]+)");
                    CTR.ReduceCpuTime();
                    // An "XDB" check can't be added to this condition, due to differences between Oracle versions.
                    if (m.Success)
                    {
                        P.sid = m.Groups[1].ToString().Trim();
                    }
                    else
                    {
                        // Because the old version did not use above regular expression, try the below.
                        m = Regex.Match(data, "SERVICE=(.+?)XDB");
                        // The fallback takes the shortest text between "SERVICE=" and "XDB", so
                        // "SERVICE=ORCLXDB" gives "ORCL".
                        if (m.Success)
                        {
                            P.sid = m.Groups[1].ToString().Trim();
                        }
                    }
                    // When neither pattern matched, sid stays "" and the database is dropped, so
                    // no report runs for it.
                    if (P.sid != "")
                    {
                        I.dataPerDbL.Add(P);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) { throw new ThreadInterruptedException(); }
            }
        }
    }

    /// <summary>
    /// Holds the registry values of one Oracle home plus its databases. Fields default to "" so
    /// that unset values come out as empty strings in GetOracleDbData.
    /// </summary>
    public class OracleDbInfo
    {
        public string home_key = "";        // e.g. KEY_OraDb10g_home1
        public string base_path = "";       // This is 'base path'. e.g. C:\app\Administrator
        public string home_path = "";       // e.g. C:\app\Administrator\product\10.2.0\db_1
        public string bundle_name = "";     // e.g. ORA_ORACLE_OraDb10g_home1jre
        public string group_name = "";      // e.g. OraDb10g_home1
        public string sid = "";             // sid  in registry key.
        /// <summary>
        /// Filled by GetInfoFromInitFile, and only with databases whose sid was found.
        /// </summary>
        public List<DataPerDb> dataPerDbL = new List<DataPerDb>();
    }
    /// <summary>
    /// Holds one database under a home and the text produced for it by RunOracleSqlScript.
    /// </summary>
    public class DataPerDb
    {
        public string sid = "";             // sid retrieved from init.ora.
        public string db_name = "";         // db name under C:\app\Administrator\admin folder
        /// <summary>
        /// This holds the script output or failure text. It stays "" for homes whose key starts
        /// with KEY_OraGI, because no reports run for them.
        /// </summary>
        public string statspack_report = "";
        public string awr_report = "";
    }
}
