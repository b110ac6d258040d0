using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SyveVel;
using Utility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The agent's jobs on databases and the cloud: SQL Server info (MsSql), DB I/O (MsSqlDbIo), database counters
    /// (PcMsSqlBase), Oracle (OracleDb), cloud info (CloudInfo), run as their threads run them, on a host the test
    /// writes: two SQL Server instances (registry, files, WMI, the sqlcmd/powershell stand-ins), an Oracle home
    /// (registry, init.ora, the sqlplus stand-in) and the metadata stand-in. Paths the code joins with "\" are names.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        static readonly CpuTimeReduction CTR = new CpuTimeReduction(TimeSpan.FromDays(1), TimeSpan.Zero);
        static readonly DateTime Now = new DateTime(2024, 5, 3, 12, 0, 0, DateTimeKind.Utc);
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs"));
        const string Sql = @"SOFTWARE\Microsoft\Microsoft SQL Server\";
        readonly string root = Path.Combine(Path.GetTempPath(), "garnerix-db-" + Guid.NewGuid().ToString("N"));
        readonly string path = Environment.GetEnvironmentVariable("PATH");
        readonly List<string> madeKeys = new List<string>();
        readonly string metadataAddress = Parameters.CloudMetadataAddress, psModule = Parameters.InstallSqlServerPsModule;
        readonly TimeSpan initialDelay = Parameters.InitialDelay;
        Process metadata;

        string Dir(string id) => root + @"/C:\SQL\" + id + @"\MSSQL";     // C:\SQL\<instance ID>\MSSQL
        const string ErrorLog = "2024-05-03 08:00:01.12 Server      Microsoft SQL Server 2019 (RTM-CU18) - 15.0.4261.1 (X64) \n\tSep 12 2022 15:07:06 \n" +
            "\tCopyright (C) 2019 Microsoft Corporation\n\tEnterprise Edition (64-bit) on Windows Server 2019 Datacenter 10.0 <X64>\n\n" +
            "2024-05-03 08:00:01.13 Server      SQL Server detected 2 sockets with 8 cores per socket; using 32 logical processors based on SQL Server licensing.\n";

        public DatabaseTests()
        {
            var unused = Setup.InstallFolder;
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("PATH", Stubs + "/mssql:" + path);
            foreach (var (id, edition, version, cluster) in new[] { ("MSSQL15.MSSQLSERVER", "Enterprise Edition", "15.0.4261.1", ""), ("MSSQL14.SALES", "Standard Edition", "14.0.3456.2", "SQLCLU01") })
            {
                string dir = Dir(id);
                Key(Sql + id + @"\Setup", ("Edition", edition), ("EditionType", "64 Bit"), ("Version", version), ("PatchLevel", version), ("SP", "0"),
                    ("SQLBinRoot", dir + @"\Binn"), ("FeatureList", "SQL_Engine_Core_Inst=3"), ("Collation", "SQL_Latin1_General_CP1_CI_AS"), ("SQLDataRoot", dir));
                Key(Sql + id + @"\MSSQLServer\Parameters", ("SQLArg0", "-d" + dir + @"\DATA\master.mdf"), ("SQLArg1", "-e" + dir + @"\Log\ERRORLOG"));
                Key(Sql + id + @"\MSSQLServer\HADR", ("HADR_Enabled", "0"));
                if (cluster != "") { Key(Sql + id + @"\Cluster", ("ClusterName", cluster)); Key(Sql + id + @"\ClusterState", ("SQL_Engine_Core_Inst", "1")); }
                Directory.CreateDirectory(dir + @"\DATA"); Directory.CreateDirectory(dir + @"\Log");
                File.WriteAllBytes(dir + @"\DATA/master.mdf", new byte[5 << 20]);
                File.WriteAllText(dir + @"\Log\ERRORLOG", ErrorLog); File.WriteAllText(dir + @"\Binn\..\Log\ERRORLOG", ErrorLog);   // named by the registry, by sqlservr.exe
            }
            File.WriteAllBytes(Dir("MSSQL15.MSSQLSERVER") + @"\DATA/SalesData.mdf", new byte[3 << 20]);
            File.WriteAllBytes(root + "/Orders.mdf", new byte[2 << 20]);               // named only by a trace file
            File.WriteAllText(Dir("MSSQL14.SALES") + @"\Log/log_7.trc", "Audit Login ... 'C:\\x.ldf'\n'" + root + "/Orders.mdf'\n");
            WriteJson("wmi.json", new JObject { ["root\\cimv2"] = new JObject { ["Win32_Process"] = new JArray(
                new JObject { ["Name"] = "sqlservr.exe", ["ExecutablePath"] = Dir("MSSQL15.MSSQLSERVER") + @"\Binn\sqlservr.exe" },
                new JObject { ["Name"] = "sqlservr.exe", ["ExecutablePath"] = Dir("MSSQL14.SALES") + @"\Binn\sqlservr.exe" }) },
                ["root\\MSCluster"] = new JObject { ["MSCluster_ResourceGroup"] = new JArray(new JObject { ["Name"] = "SQL Server (SALES)", ["OwnerNode"] = Dns.GetHostName() }) } }, "WMI_REPOSITORY");
            WriteSqlData(0, "");
        }

        public void Dispose()
        {
            foreach (string key in madeKeys) Registry.LocalMachine.DeleteSubKeyTree(key, false);
            foreach (string v in new[] { "WMI_REPOSITORY", "MSSQL_STUB_DATA", "ORACLE_STUB_DATA" }) Environment.SetEnvironmentVariable(v, null);
            Environment.SetEnvironmentVariable("PATH", path); Parameters.CloudMetadataAddress = metadataAddress; Parameters.InstallSqlServerPsModule = psModule; Parameters.InitialDelay = initialDelay;
            if (metadata != null && !metadata.HasExited) metadata.Kill();
            Directory.Delete(root, true);
        }

        void Key(string name, params (string, object)[] values)
        {
            string[] parts = name.Split('\\');
            for (int i = 1; i <= parts.Length && !madeKeys.Any(k => name.StartsWith(k + "\\")); i++)
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(string.Join("\\", parts.Take(i))))
                    if (k == null) { madeKeys.Add(string.Join("\\", parts.Take(i))); break; }
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(name))
                foreach (var (n, v) in values) k.SetValue(n, v);
        }
        void WriteJson(string name, JToken json, string variable)
        {
            File.WriteAllText(Path.Combine(root, name), json.ToString());
            if (variable != null) Environment.SetEnvironmentVariable(variable, Path.Combine(root, name));
        }
        // Two instances, two databases each; the counters of Sales grow by k * (reads 50, writes 20, bytes 409600, 163840).
        void WriteSqlData(int k, string salesFail) => WriteJson("mssql.json", JObject.Parse(@"{ 'ps_module': { 'version': '22.2.0' }, 'instances': {
            'MSSQLSERVER': { 'version': '15.0.4261.1', 'edition': 'Enterprise Edition (64-bit)', 'databases': {
              'master': { 'size_mb': 5, 'num_of_reads': 1000, 'num_of_writes': 300, 'num_of_bytes_read': 8192000, 'num_of_bytes_written': 2457600 },
              'Sales': { 'size_mb': 3, 'features': [ 'Partitioning', 'Compression' ], 'num_of_reads': " + (9000 + 50 * k) + ", 'num_of_writes': " + (700 + 20 * k) +
              ", 'num_of_bytes_read': " + (73728000 + 409600 * k) + ", 'num_of_bytes_written': " + (5734400 + 163840 * k) + @" } } },
            'SALES': { 'cluster': 'SQLCLU01', 'fail': '" + salesFail + @"', 'version': '14.0.3456.2', 'edition': 'Standard Edition (64-bit)', 'databases': {
              'master': { 'num_of_reads': 10, 'num_of_writes': 1, 'num_of_bytes_read': 81920, 'num_of_bytes_written': 8192 },
              'Orders': { 'num_of_reads': 20, 'num_of_writes': 2, 'num_of_bytes_read': 163840, 'num_of_bytes_written': 16384 } } } } }"), "MSSQL_STUB_DATA");
        static object Call(object job, string method, params object[] args) =>
            job.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(job, args);
        static List<XElement> Rows(TagName tag)     // the rows of SCRATCH\TAG.txt, taken away
        {
            string scratch = Path.Combine(LocalStorage.GetScratchFolder(), tag + ".txt");
            try { return File.Exists(scratch) ? File.ReadAllLines(scratch).Select(XElement.Parse).ToList() : new List<XElement>(); } finally { File.Delete(scratch); }
        }
        static string[] Items(XElement row) => row.Attributes().Select(a => a.Name.LocalName).OrderBy(n => n).ToArray();
        static string[] Sorted(params string[] names) => names.OrderBy(n => n).ToArray();
        static XElement Row(List<XElement> rows, string attribute, string value) =>
            rows.Single(r => string.Equals((string) r.Attribute(attribute), value, StringComparison.OrdinalIgnoreCase));
        [Fact]
        public void MsSqlInfoHasARowPerInstanceFromWmiTheRegistryItsFilesPowerShellSqlcmdAndTheCluster()
        {
            Parameters.InstallSqlServerPsModule = "1"; Rows(TagName.MS_SQL_INFO_DATA); Rows(TagName.MS_SQL_INFO_V2_DATA);
            object job = new MsSql();
            Call(job, "RecordMsSqlInfo", "MS_SQL_INFO_DATA", Now, Now.AddHours(-12), CTR);
            Call(job, "RecordMsSqlInfoV2", "MS_SQL_INFO_V2_DATA", Now, Now.AddHours(-12), CTR);
            List<XElement> v1 = Rows(TagName.MS_SQL_INFO_DATA);
            Assert.Equal(new[] { "MSSQL14.SALES", "MSSQL15.MSSQLSERVER" }, v1.Select(r => (string) r.Attribute("name")).OrderBy(n => n));
            Assert.All(v1, r => Assert.Equal(Sorted("timestamp", "previous_timestamp", "name", "product", "edition"), Items(r)));
            Assert.Equal(("Microsoft SQL Server 2019 (RTM-CU18) - 15.0.4261.1 (X64)", "Enterprise Edition (64-bit) on Windows Server 2019 Datacenter 10.0 <X64>"),
                ((string) v1[0].Attribute("product"), (string) v1[0].Attribute("edition")));
            List<XElement> v2 = Rows(TagName.MS_SQL_INFO_V2_DATA);
            XElement def = Row(v2, "instance_name", "MSSQLSERVER"), sales = Row(v2, "instance_name", "SALES");
            string[] items = { "timestamp", "previous_timestamp", "name", "edition", "edition_type", "version", "patch_level", "service_pack", "sql_bin_root",
                "instance_name", "database_info", "feature_list", "license_info", "product_info", "data_path", "errorlog_file", "cluster_name", "owner_host",
                "active_or_passive", "hadr_enabled", "filestream_enable_level", "is_fulltext_installed", "is_polybase_installed", "collation_content", "other_info" };
            Assert.Equal(Sorted(items), Items(def));
            Assert.Equal(Sorted(items.Concat(new[] { "cluster_state" }).ToArray()), Items(sales));
            Assert.Equal(("15.0.4261.1", "Enterprise Edition", Dir("MSSQL15.MSSQLSERVER") + @"\DATA", "", ""), ((string) def.Attribute("patch_level"),
                (string) def.Attribute("edition"), (string) def.Attribute("data_path"), (string) def.Attribute("owner_host"), (string) def.Attribute("active_or_passive")));
            Assert.Equal(("SQLCLU01", "1", Dns.GetHostName(), "active"), ((string) sales.Attribute("cluster_name"), (string) sales.Attribute("cluster_state"),
                (string) sales.Attribute("owner_host"), (string) sales.Attribute("active_or_passive")));
            Assert.Equal(ErrorLog.Split('\n').Skip(5).First(), (string) def.Attribute("license_info"));
            Assert.Equal(string.Join(Environment.NewLine, ErrorLog.Split('\n').Take(4)).Replace('\t', ' '), (string) def.Attribute("product_info"));   // XML reads a tab as a space
            Func<XElement, string> dbs = r => string.Join(",", JObject.Parse((string) r.Attribute("database_info"))["database"].Select(d => d["name"] + ":" + d["sizeMB"]));
            Assert.Equal(("master:5,Sales:3", "master:5,Orders:2"), (dbs(def), dbs(sales)));
            // other_info: SMO's view through the PowerShell module, and for Enterprise 13+ the features sqlcmd reads.
            JObject defInfo = JObject.Parse((string) def.Attribute("other_info")), salesInfo = JObject.Parse((string) sales.Attribute("other_info"));
            Assert.Equal(new[] { "master", "Sales" }, defInfo["databases"].Select(d => (string) d["name"]));
            Assert.Equal(new[] { "Sales:Compression", "Sales:Partitioning" }, defInfo["persistedSkuFeatures"].Select(f => f["dbName"] + ":" + f["featureName"]));
            Assert.Equal(("Standard Edition (64-bit)", false), ((string) salesInfo["edition"], salesInfo.ContainsKey("persistedSkuFeatures")));
            Assert.Equal("Collecting", new ThirdPartyStatus("ebroot", "msSql").GetStatus());
        }

        [Fact]
        public void MsSqlDbIoRecordsPerSecondDifferencesOfChangedDatabasesAndSetsAsideAnInstanceWhoseSqlcmdFails()
        {
            object job = new MsSqlDbIo(); Call(job, "Initialize");
            var t0 = DateTime.UtcNow; Call(job, "RecordMsSqlDbIo", Now, Now); var t1 = DateTime.UtcNow;
            Assert.Empty(Rows(TagName.MS_SQL_DB_IO_DATA));          // the first reading only sets the counters
            System.Threading.Thread.Sleep(1500);
            WriteSqlData(3, "login");
            var t2 = DateTime.UtcNow; Call(job, "RecordMsSqlDbIo", Now, Now); var t3 = DateTime.UtcNow;
            XElement row = Rows(TagName.MS_SQL_DB_IO_DATA).Single();    // master did not change, SALES failed
            Assert.Equal(Sorted("timestamp", "previous_timestamp", "sql_instance_name", "db_name", "reads_per_sec", "writes_per_sec", "read_bytes_per_sec",
                "write_bytes_per_sec"), Items(row));
            Assert.Equal(("MSSQLSERVER", "Sales"), (((string) row.Attribute("sql_instance_name")).ToUpperInvariant(), (string) row.Attribute("db_name")));
            foreach (var (item, delta) in new[] { ("reads_per_sec", 150.0), ("writes_per_sec", 60), ("read_bytes_per_sec", 1228800), ("write_bytes_per_sec", 491520) })
                Assert.InRange(double.Parse((string) row.Attribute(item)), delta / (t3 - t0).TotalSeconds, delta / (t2 - t1).TotalSeconds);
            var hasError = (Dictionary<string, bool>) typeof(MsSqlDbIo).GetField("sqlInstanceHasErrorDic", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(job);
            Assert.Equal("SALES", hasError.Single(e => e.Value).Key.ToUpperInvariant());
        }

        [Fact]
        public void PcMsSqlBaseLogsThatAnInstanceHasNoCountersAndGoesOn()
        {
            Parameters.InitialDelay = TimeSpan.Zero;
            SelectiveDc.SetDc(new List<TagName> { TagName.MS_SQL_DATABASES_DATA }, true, CTR); SelectiveDc.Load(true, CTR);
            long from = new FileInfo(LocalStorage.GetLogFile()).Length;
            var job = new PcMsSqlBase("MSSQL$instance:Databases", TagName.MS_SQL_DATABASES_DATA);
            job.Start();
            Func<string> log = () => { using (var s = new FileStream(LocalStorage.GetLogFile(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { s.Seek(from, SeekOrigin.Begin); return new StreamReader(s).ReadToEnd(); } };
            Assert.True(ServerFixture.WaitFor(() => log().Contains("MSSQL$sales:Databases") && log().Contains("= SQLServer:Databases."), 30), log());
            Assert.True(job.IsThreadRunning()); job.Stop();
            Assert.Empty(Rows(TagName.MS_SQL_DATABASES_DATA));
        }

        [Fact]
        public void OracleHasARowPerHomeWithTheReportsOfEachDatabaseButNoneForGridHomes()
        {
            foreach (string script in new[] { "AwrScript.sql", "StatsPackScript.sql" })      // laid by the installer
                File.Copy(Path.Combine(Stubs, "../001_SyveVel/Info", script), Path.Combine(LocalStorage.GetInfoFolder(), script), true);
            Key(@"SOFTWARE\ORACLE\KEY_OraDB19Home1", ("ORACLE_HOME", root + "/db"), ("ORACLE_BASE", root + "/base"), ("ORACLE_SID", "ORCL"),
                ("ORACLE_GROUP_NAME", "Oracle - OraDB19Home1"), ("ORACLE_BUNDLE_NAME", "Enterprise"));
            Key(@"SOFTWARE\ORACLE\KEY_OraGI19Home1", ("ORACLE_HOME", root + "/grid"), ("ORACLE_BASE", root + "/base"));
            Key(@"SOFTWARE\ORACLE\ODP.NET", ("DllPath", "x"));
            foreach (var (db, init) in new[] { ("ORCL", "*.local_listener=LISTENER_ORCL\n"), ("TESTDB", "*.dispatchers='(PROTOCOL=TCP) (SERVICE=TESTDBXDB)'\n") })
            {
                Directory.CreateDirectory(root + @"/base\admin/" + db); Directory.CreateDirectory(root + @"/base\admin/" + db + @"\pfile");
                File.WriteAllText(root + @"/base\admin/" + db + @"\pfile/init.ora.4202024", "db_name='" + db + "'\n" + init);
            }
            foreach (string bin in new[] { "/db", "/grid" })      // looked for under the name the code builds, started with "\" read as "/" (Mono)
                foreach (string exe in new[] { root + bin + @"\bin\sqlplus.exe", Directory.CreateDirectory(root + bin + "/bin").FullName + "/sqlplus.exe" })
                    File.Copy(Stubs + "/windows/sqlplus.exe", exe);
            WriteJson("oracle.json", JObject.Parse(@"{ 'databases': { 'ORCL': { 'scripts': { 'AwrScript.sql': 'WORKLOAD REPOSITORY report for ORCL',
                'StatsPackScript.sql': 'STATSPACK report for ORCL' } }, 'TESTDB': { 'error': 'ORA-01034: ORACLE not available' } } }"), "ORACLE_STUB_DATA");
            Rows(TagName.ORACLE_DB_DATA);
            Call(new OtherInfo(), "RecordOracleDbData", "ORACLE_DB_DATA", Now, Now.AddHours(-12), CTR);
            List<XElement> rows = Rows(TagName.ORACLE_DB_DATA);
            Assert.All(rows, r => Assert.Equal(Sorted("timestamp", "previous_timestamp", "home_key", "base_path", "home_path", "bundle_name", "group_name", "sid", "data_per_db"), Items(r)));
            XElement db1 = Row(rows, "home_key", "KEY_OraDB19Home1"), grid = Row(rows, "home_key", "KEY_OraGI19Home1");
            Assert.Equal((root + "/db", root + "/base", "ORCL", "Enterprise"), ((string) db1.Attribute("home_path"), (string) db1.Attribute("base_path"), (string) db1.Attribute("sid"), (string) db1.Attribute("bundle_name")));
            JArray perDb = JArray.Parse((string) db1.Attribute("data_per_db"));
            Assert.Equal(new[] { "ORCL:ORCL", "TESTDB:TESTDB" }, perDb.Select(d => d["dbName"] + ":" + d["sid"]).OrderBy(s => s));
            JToken orcl = perDb.Single(d => (string) d["dbName"] == "ORCL"), testdb = perDb.Single(d => (string) d["dbName"] == "TESTDB");
            Assert.Equal(("WORKLOAD REPOSITORY report for ORCL", "STATSPACK report for ORCL"), (((string) orcl["awrReport"]).Trim(), ((string) orcl["statspackReport"]).Trim()));
            Assert.Contains("sqlplus. Exit code = 1.", (string) testdb["awrReport"]);
            Assert.Contains("ORA-01034: ORACLE not available", (string) testdb["statspackReport"]);
            Assert.All(JArray.Parse((string) grid.Attribute("data_per_db")), d => Assert.Equal(("", ""), ((string) d["awrReport"], (string) d["statspackReport"])));
        }

        void StartMetadata(string json)
        {
            WriteJson("metadata.json", JObject.Parse(json), null);
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); int port = ((IPEndPoint) listener.LocalEndpoint).Port; listener.Stop();
            metadata = Process.Start(new ProcessStartInfo("python3", Stubs + "/metadata/metadata_server.py --port " + port + " --data " + root + "/metadata.json")
                { UseShellExecute = false, RedirectStandardError = true });
            metadata.ErrorDataReceived += (s, e) => { }; metadata.BeginErrorReadLine();
            Assert.True(ServerFixture.WaitFor(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, 30));
            Parameters.CloudMetadataAddress = "127.0.0.1:" + port;
        }

        static XElement CloudRow()
        {
            Rows(TagName.CLOUD_INFO_DATA);
            Call(new OtherInfo(), "RecordCloudInfo", "CLOUD_INFO_DATA", Now, CTR);
            return Rows(TagName.CLOUD_INFO_DATA).Single();
        }
        static string[] CloudItems(XElement row) =>
            new[] { "vendor", "cloud_instance_id", "instance_type", "public_ip", "zone", "account_id" }.Select(n => (string) row.Attribute(n)).ToArray();
        [Fact]
        public void CloudInfoAsksAwsForATokenWhenItRefusesAPlainRequest()
        {
            StartMetadata(@"{ 'aws': { 'http_tokens': 'required', 'meta-data': { 'instance-id': 'i-0a1b2c3d4e5f60718', 'instance-type': 'm5.xlarge',
                'public-ipv4': '54.210.33.7', 'placement': { 'availability-zone': 'us-east-1b' } },
                'dynamic': { 'instance-identity': { 'document': { 'accountId': '123456789012', 'region': 'us-east-1' } } } } }");
            XElement row = CloudRow();
            Assert.Equal(Sorted("timestamp", "vendor", "cloud_instance_id", "instance_type", "public_ip", "zone", "other_info", "account_id"), Items(row));
            Assert.Equal(new[] { "AWS", "i-0a1b2c3d4e5f60718", "m5.xlarge", "54.210.33.7", "us-east-1b", "123456789012" }, CloudItems(row));
            Assert.Equal("us-east-1", (string) JObject.Parse((string) row.Attribute("other_info"))["region"]);
        }

        [Fact]
        public void CloudInfoTriesGcpThenAzureWhenAwsDoesNotAnswer()
        {
            StartMetadata(@"{ 'gcp': { 'instance': { 'id': 4520031799277581759, 'machineType': 'projects/731/machineTypes/n2-standard-4', 'zone': 'projects/731/zones/europe-west1-b',
                'networkInterfaces': [ { 'accessConfigs': [ { 'externalIp': '35.195.10.2' } ] } ] }, 'project': { 'numericProjectId': 731 } } }");
            XElement row = CloudRow();
            Assert.Equal(new[] { "GCP", "4520031799277581759", "n2-standard-4", "35.195.10.2", "europe-west1-b", "731" }, CloudItems(row));
            Assert.Equal("n2-standard-4", ((string) JObject.Parse((string) row.Attribute("other_info"))["machineType"]).Split('/').Last());
            WriteJson("metadata.json", JObject.Parse(@"{ 'azure': { 'compute': { 'vmId': '02aab8a4-74ef-476e-8182-f6d2ba4166a6', 'vmSize': 'Standard_D4s_v3',
                'location': 'westeurope', 'subscriptionId': '8d10da13-8125-4ba9-a717-bf7490507b3d' },
                'network': { 'interface': [ { 'ipv4': { 'ipAddress': [ { 'privateIpAddress': '10.0.0.4', 'publicIpAddress': '20.61.4.9' } ] } } ] } } }"), null);
            row = CloudRow();
            Assert.Equal(new[] { "AZURE", "02aab8a4-74ef-476e-8182-f6d2ba4166a6", "Standard_D4s_v3", "20.61.4.9", "westeurope", "8d10da13-8125-4ba9-a717-bf7490507b3d" }, CloudItems(row));
            Assert.Equal("10.0.0.4", (string) JObject.Parse((string) row.Attribute("other_info")).SelectToken("network.interface[0].ipv4.ipAddress[0].privateIpAddress"));
        }

        [Fact]
        public void ParserReadsSqlcmdsPaddedColumnsChecksTheRowCountAndTakesItsErrors()
        {
            string Table(string rows, string count) => "database_name  num_of_reads num_of_writes num_of_bytes_read num_of_bytes_written\r\n" +
                "-------------- ------------ ------------- ----------------- --------------------\r\n" + rows + "\r\n" + count + "\r\n";
            string Line(string db, string reads, string writes, string read, string written) =>     // text left, numbers right
                db.PadRight(14) + " " + reads.PadLeft(12) + " " + writes.PadLeft(13) + " " + read.PadLeft(17) + " " + written.PadLeft(20) + "\r\n";
            string ok = Table(Line("master", "1204", "311", "80379904", "3530752") + Line("Sales Archive", "9055", "12044", "59342561280", "2147483648") +
                Line("NULL", "1", "1", "1", "1"), "(3 rows affected)");
            string error = ""; var io = Parser.ParseMsSqlDbIo(ok, Now, CTR, ref error);
            Assert.Equal(("", "master,Sales Archive"), (error, string.Join(",", io.Keys)));
            Assert.Equal((9055.0, 12044.0, 59342561280.0, 2147483648.0, Now), (io["Sales Archive"].numReads, io["Sales Archive"].numWrites, io["Sales Archive"].readBytes, io["Sales Archive"].writeBytes, io["Sales Archive"].time));
            foreach (var (output, why) in new[] {
                (Table(Line("master", "1204", "311", "80379904", "3530752"), "(2 rows affected)"), "sqlcmd counted 2 rows but 1 were read"),
                (Table(Line("master", "many", "311", "80379904", "3530752"), "(1 row affected)"), "A row has a value that is not a number"),
                ("Msg 300, Level 14, State 1, Server H, Line 1\r\nVIEW SERVER STATE permission was denied on object 'server', database 'master'.\r\n",
                    "sqlcmd reported an error: Msg 300, Level 14, State 1, Server H, Line 1 VIEW SERVER STATE permission was denied"),
                ("Sqlcmd: Error: Microsoft ODBC Driver 17 for SQL Server : Login timeout expired.\r\n", "sqlcmd reported an error: Sqlcmd: Error: Microsoft ODBC Driver 17 for SQL Server : Login timeout expired"),
                ("name\r\n----\r\nx\r\n", "The output does not have the columns"), ("", "The output is empty") })
            {
                Assert.Empty(Parser.ParseMsSqlDbIo(output, Now, CTR, ref error));
                Assert.StartsWith(why, error);
            }
            // An informational message (level 10 or less) is no error; no database using a feature is an empty list.
            JObject features = Parser.ParseMsSqlFeatures("Msg 5701, Level 0, State 2, Server H, Line 1\r\nChanged database context to 'master'.\r\ndbName featureName\r\n" +
                "------ -----------\r\n\r\n(0 rows affected)\r\n", CTR, ref error, "");
            Assert.Equal(("", "{\"persistedSkuFeatures\":[]}"), (error, features.ToString(Newtonsoft.Json.Formatting.None)));
        }

        [Fact]
        public void ParserTakesPowerShellsJsonAfterItsWarningsAndASingleObjectAsAList()
        {
            Assert.Equal(new[] { "MSSQLSERVER", "SALES" }, Parser.ParseMsSqlInfoFromPsModule("WARNING: The names of some imported commands include unapproved verbs.\r\n" +
                "[{\"instanceName\":\"MSSQLSERVER\",\"databases\":[]},\r\n{\"instanceName\":\"SALES\"}]\r\n", "").Select(o => (string) o["instanceName"]));
            Assert.Equal("SALES", (string) Parser.ParseMsSqlInfoFromPsModule("{\"instanceName\":\"SALES\"}", "").Single()["instanceName"]);
            Assert.Empty(Parser.ParseMsSqlInfoFromPsModule("Import-Module : The specified module 'SqlServer' was not loaded.\r\n", ""));
        }
    }
}
