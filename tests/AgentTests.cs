using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SyveVel;
using Utility;
using Xunit;

namespace Tests
{
    /// <summary>The agent SyveVel: its service, its threads as SyveVelService creates them, and the rules they rest on.</summary>
    public class AgentTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly ServerFixture server;
        private readonly Dictionary<FieldInfo, object> saved = typeof(Parameters).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => !f.IsInitOnly && (f.FieldType == typeof(TimeSpan) || f.Name == "DefaultSleepTime" || f.Name == "CTR")).ToDictionary(f => f, f => f.GetValue(null));
        private static readonly string Log = Path.Combine(Setup.InstallFolder, "log.txt");

        public AgentTests(ServerFixture server)
        {
            this.server = server;
            server.WriteProperties();
            Parameters.LoadData(Parameters.CTR_NoSleep);
            Parameters.InitialDelay = TimeSpan.FromSeconds(1);
            Parameters.AgentPcInterval = Parameters.AgentConnectionLogInterval = Parameters.AgentScanConnectionInterval =
                Parameters.AgentDataCollectionStatusInterval = Parameters.AgentUpdateSelectiveDcInterval = TimeSpan.FromSeconds(1);
            Parameters.AgentCompileInterval = TimeSpan.FromSeconds(3);
            Parameters.AgentResourceMonitorInterval = TimeSpan.FromHours(1);
            Parameters.SleepTime1m = TimeSpan.FromMilliseconds(200);
            Parameters.DefaultSleepTime = 200;
            Parameters.CTR = Parameters.CTR_Type4;
            foreach (string f in Directory.GetFiles(LocalStorage.GetScratchFolder()).Concat(Directory.GetFiles(LocalStorage.GetDataFolder()))) File.Delete(f);
            File.Delete(Log);
        }

        public void Dispose()
        {
            foreach (var field in saved) field.Key.SetValue(null, field.Value);
        }

        /// <summary>Info\SelectiveDataCollection.json with only these tags on, loaded as the agent's first task loads it.</summary>
        private static void Select(params TagName[] on)
        {
            JObject json = new JObject(Enum.GetValues(typeof(TagName)).Cast<TagName>().Select(t => new JProperty(t.ToString(), on.Contains(t))));
            File.WriteAllText(LocalStorage.GetSelectiveDataCollectionFile(), json.ToString());
            SelectiveDc.Load(true, Parameters.CTR_NoSleep);
        }

        private static string Rows(TagName tag) =>
            File.Exists(Path.Combine(LocalStorage.GetScratchFolder(), tag + ".txt")) ? File.ReadAllText(Path.Combine(LocalStorage.GetScratchFolder(), tag + ".txt")) : "";

        private static string Data() => string.Concat(Directory.GetFiles(LocalStorage.GetDataFolder(), "data_*").Where(f => !f.EndsWith("_not_done")).OrderBy(f => f).Select(f =>
                { using (var gz = new GZipStream(File.OpenRead(f), CompressionMode.Decompress)) using (var r = new StreamReader(gz)) return r.ReadToEnd(); }));

        private static void Run(Action check, params ThreadBase[] threads)
        {
            foreach (ThreadBase t in threads) t.Start();
            try { check(); }
            finally { foreach (ThreadBase t in threads) t.Stop(); }
        }

        private static void Call(ServiceBase service, string method, params object[] args) =>
            typeof(ServiceBase).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);

        [Fact]
        public void TheAgentStartsItsThreadsRecordsTheCountersCompilesThemAndStops()
        {
            Select(TagName.PROCESSOR_DATA, TagName.PROCESS_DATA, TagName.NETWORKINTERFACE_DATA);
            XmlTemplate.MakeSystemKeyXML(LocalStorage.GetSystemKeyFile(), "SK-AGENT");
            JsonTemplate.MakeAccountIdJson(LocalStorage.GetAccountIdFile(), "AID-AGENT");
            SyveVelService service = new SyveVelService();
            Call(service, "OnStart", new object[] { new string[0] });
            try
            {
                Assert.True(ServerFixture.WaitFor(() => new[] { "PROCESSOR", "PROCESS", "NETWORKINTERFACE" }.All(t => Data().Contains("<" + t + ">")), 60), Data());
                string data = Data();
                Assert.StartsWith("<CCAgent agentVersion=\"1.0.0\" osType=\"Windows\" customerKey=\"CK-TEST\" systemKey=\"SK-AGENT\" accountId=\"AID-AGENT\">", data);
                Assert.Matches("<PROCESSOR_DATA timestamp=\"\\d{14}Z\" previous_timestamp=\"\\d{14}Z\" name=\"0\" percent_processor_time=\"[0-9.]+\" ", data);
                Assert.Matches("<PROCESS_DATA [^>]* name=\"\\d+/[^\"]+\" percent_processor_time=\"[0-9.]+\" working_set=\"[1-9][0-9]*\"", data);
                Assert.Matches("<NETWORKINTERFACE_DATA [^>]* name=\"lo\" bytes_received_per_sec=\"[0-9.]+\"", data);
                Assert.DoesNotContain("<MEMORY>", data);
            }
            finally
            {
                Call(service, "OnStop");
            }
            string log = File.ReadAllText(Log);
            Assert.Contains("SyveVelService.OnStart(): Starting the service is done.", log);
            Assert.Equal(22, Regex.Matches(log, @"\.Run\(\): Thread is started\.").Count);
            Assert.Equal(22, Regex.Matches(log, @"\.Run\(\): Thread is stopped\.").Count);
            Assert.Contains("SyveVelService.OnStop(): Stopping the service is done.", log);
        }

        [Fact]
        public void ATagSetToFalseStopsItsRowsAfterTheSelectiveDcUpdateAndTrueBringsThemBack()
        {
            Select(TagName.PROCESSOR_DATA);
            string scratch = Path.Combine(LocalStorage.GetScratchFolder(), "PROCESSOR_DATA.txt");
            Run(() =>
            {
                Assert.True(ServerFixture.WaitFor(() => Rows(TagName.PROCESSOR_DATA) != "", 30));
                SelectiveDc.SetDc(new List<TagName> { TagName.PROCESSOR_DATA }, false, Parameters.CTR_NoSleep);
                Assert.True(ServerFixture.WaitFor(() => File.ReadAllText(Log).Contains("Selective DC changed. PROCESSOR_DATA = False."), 30));
                Thread.Sleep(1000);
                File.WriteAllText(scratch, "");
                Thread.Sleep(3000);
                Assert.Equal("", Rows(TagName.PROCESSOR_DATA));
                SelectiveDc.SetDc(new List<TagName> { TagName.PROCESSOR_DATA }, true, Parameters.CTR_NoSleep);
                Assert.True(ServerFixture.WaitFor(() => Rows(TagName.PROCESSOR_DATA) != "", 30));
            }, new PcBase("Processor", TagName.PROCESSOR_DATA), new UpdateSelectiveDcA());
        }

        [Theory]
        [InlineData("running", false)]
        [InlineData("stopped", true)]
        [InlineData("not registered", true)]
        public void MonitorAStopsTheAgentWhenTheWatchdogIsNotRunning(string watchdog, bool agentStopped)
        {
            // The Service Control Manager stand-in: a service is Running while the pid in its lock file lives. What was registered is put back.
            const string services = @"SYSTEM\CurrentControlSet\Services\";
            string[] names = { "SyveVel", "DorvoZa" };
            string Lock(string name) => Path.Combine(Path.GetTempPath(), name.ToLowerInvariant() + ".scm.lock");
            var keptKeys = names.ToDictionary(n => n, n => { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(services + n))
                return k?.GetValueNames().Select(v => Tuple.Create(v, k.GetValue(v), k.GetValueKind(v))).ToList(); });
            var keptLocks = names.ToDictionary(n => n, n => File.Exists(Lock(n)) ? File.ReadAllText(Lock(n)) : null);
            using (Process agent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            {
                foreach (string name in names)
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(services + name)) key.SetValue("ImagePath", "/bin/sleep");
                }
                File.WriteAllText(Lock("SyveVel"), agent.Id.ToString());
                File.WriteAllText(Lock("DorvoZa"), watchdog == "running" ? Process.GetCurrentProcess().Id.ToString() : "");
                if (watchdog == "not registered") Registry.LocalMachine.DeleteSubKeyTree(services + "DorvoZa");
                Parameters.AgentResourceMonitorInterval = TimeSpan.FromSeconds(1);
                try
                {
                    Run(() => Assert.Equal(agentStopped, ServerFixture.WaitFor(() => agent.HasExited, 6)), new MonitorA());
                    Assert.Equal(agentStopped, File.ReadAllText(Log).Contains("Watchdog service (DorvoZa.exe) is not running. Stop this agent service (SyveVel.exe)."));
                }
                finally
                {
                    if (!agent.HasExited) agent.Kill();
                    foreach (string name in names)
                    {
                        Registry.LocalMachine.DeleteSubKeyTree(services + name, false);
                        if (keptKeys[name] != null) using (RegistryKey key = Registry.LocalMachine.CreateSubKey(services + name)) keptKeys[name].ForEach(v => key.SetValue(v.Item1, v.Item2, v.Item3));
                        if (keptLocks[name] == null) File.Delete(Lock(name)); else File.WriteAllText(Lock(name), keptLocks[name]);
                    }
                }
            }
        }

        [Fact]
        public void CompileDataTakesRowsUpToFiveMegabytesAndEmptiesATooBigFile()
        {
            string Scratch(string tag) => Path.Combine(LocalStorage.GetScratchFolder(), tag + "_DATA.txt");
            Dictionary<string, string> rows = new[] { "A", "B", "C" }.ToDictionary(t => t, t => "<" + t + "_DATA " + new string('x', 2600000) + "/>\n");
            foreach (var r in rows) File.WriteAllText(Scratch(r.Key), r.Value);
            File.WriteAllText(Scratch("BIG"), new string('y', 5000001));

            typeof(CompileData).GetMethod("Compile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new CompileData(), new object[] { Parameters.CTR_NoSleep });

            string data = Data();
            Assert.Equal("", File.ReadAllText(Scratch("BIG")));
            Assert.DoesNotContain("yyy", data);
            // Two files pass 5 MB: the compile stops there, with the rows it took in DATA and the third file's rows left for the next one.
            Assert.Equal(2, rows.Count(r => data.Contains("<" + r.Key + ">" + Environment.NewLine + r.Value + "</" + r.Key + ">") && File.ReadAllText(Scratch(r.Key)) == ""));
            Assert.Single(rows, r => File.ReadAllText(Scratch(r.Key)) == r.Value && !data.Contains("<" + r.Key + ">"));
        }

        [Fact]
        public void ACompressionUnderTheNameOfAnEarlierOneReplacesIt()
        {
            FileDbHelper.CompressToFile("<old/>", "data_1", LocalStorage.GetDataFolder(), Parameters.CTR_NoSleep);
            string file = FileDbHelper.CompressToFile("<new/>", "data_1", LocalStorage.GetDataFolder(), Parameters.CTR_NoSleep);
            Assert.Equal(Path.Combine(LocalStorage.GetDataFolder(), "data_1"), file);
            Assert.Equal("<new/>", Data());
            Assert.Empty(Directory.GetFiles(LocalStorage.GetDataFolder(), "*_not_done"));
        }

        [Theory]
        [InlineData("Processor", "% Processor Time", "percent_processor_time")]
        [InlineData("Network Interface", "Bytes Received/sec", "bytes_received_per_sec")]
        [InlineData("Process", "IO Read Bytes/sec", "io_read_bytes_per_sec")]
        [InlineData("Hyper-V Virtual Storage Device", "Read Operations/Sec", "read_operations_per_sec")]
        [InlineData("MSSQL$INST1:Databases", "Data File(s) Size (KB)", "data_file_s_size_kb")]
        [InlineData("No Such Category", "% Processor Time", null)]
        public void TheNameMapGivesEachCounterItsFieldName(string category, string counter, string field)
        {
            Parameters.GetNameMap(category, Parameters.CTR_NoSleep).TryGetValue(counter, out string actual);
            Assert.Equal(field, actual);
        }

        [Fact]
        public void CounterValuesAreWrittenWithoutTrailingZerosInAnyCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            string[] values = new[] { 0f, 12f, 0.5f, 1.25e-7f, 1234.5f }.Select(PcHelper.FloatToString).ToArray();
            CultureInfo.CurrentCulture = culture;
            Assert.Equal(new[] { "0", "12", "0.5", "0.000000125", "1234.5" }, values);
        }

        [Fact]
        public void ConnectionLoggerRecordsTheTcpAndUdpTablesWithTheOwningProcess()
        {
            Select(TagName.CONNECTION_DATA, TagName.UDP_ENDPOINT_DATA);
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                string pid = " pid=\"" + Process.GetCurrentProcess().Id + "\" ";
                string tcpRow = "state=\"Listen\" local_ip=\"127.0.0.1\" local_port=\"" + ((IPEndPoint)tcp.LocalEndpoint).Port + "\" remote_ip=\"0.0.0.0\" remote_port=\"0\"" + pid;
                string udpRow = "local_ip=\"127.0.0.1\" local_port=\"" + ((IPEndPoint)udp.Client.LocalEndPoint).Port + "\"" + pid;
                Run(() => Assert.True(ServerFixture.WaitFor(() => Rows(TagName.CONNECTION_DATA).Contains(tcpRow) && Rows(TagName.UDP_ENDPOINT_DATA).Contains(udpRow), 30),
                    Rows(TagName.CONNECTION_DATA) + Rows(TagName.UDP_ENDPOINT_DATA)), new ConnectionLogger());
            }
            tcp.Stop();
        }

        [Fact]
        public void ScanConnectionTriesTheServersListWhileItIsSelected()
        {
            Select(TagName.SCAN_CONNECTION_DATA);
            int port = new Uri("https://" + server.Domain).Port;
            File.WriteAllText(Path.Combine(server.Data, "connections.txt"), "127.0.0.1:" + port + "\n# comment\n127.0.0.1:1\n");
            Run(() => Assert.True(ServerFixture.WaitFor(() => Rows(TagName.SCAN_CONNECTION_DATA).Contains("host=\"127.0.0.1\" port=\"" + port + "\" connected=\"1\"")
                && Rows(TagName.SCAN_CONNECTION_DATA).Contains("host=\"127.0.0.1\" port=\"1\" connected=\"0\""), 30)), new ScanConnection());
            Assert.Contains("\"/api/connections\"", server.Requests);
        }

        [Fact]
        public void DataCollectionStatusTellsEachTagsSelectionAndRowsToTheStatusFile()
        {
            Select(TagName.PROCESSOR_DATA, TagName.MEMORY_DATA);
            File.WriteAllText(Path.Combine(LocalStorage.GetScratchFolder(), "PROCESSOR_DATA.txt"), "<PROCESSOR_DATA ></PROCESSOR_DATA>\n");
            File.Delete(LocalStorage.GetThirdPartyStatusFile());
            Func<TagName, string> status = tag => new ThirdPartyStatus(JsonKey.collectionStatus.ToString(), tag.ToString()).GetStatus();
            Run(() => Assert.True(ServerFixture.WaitFor(() => status(TagName.SYSTEM_DATA) != "", 30)), new DataCollectionStatus());
            Assert.Equal(("enabled, has rows", "enabled, no rows", "disabled, no rows"),
                (status(TagName.PROCESSOR_DATA), status(TagName.MEMORY_DATA), status(TagName.SYSTEM_DATA)));
        }
    }
}
