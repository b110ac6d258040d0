using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DorvoZa;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Utility;
using Xunit;

namespace Tests
{
    /// <summary>The watchdog's commands (Command.cs) as the status reply of the server stand-in carries them.</summary>
    public class CommandTests : IClassFixture<ServerFixture>, IDisposable
    {
        private const string ProductCode = "{6F2B1C3A-8D4E-4B7A-9C1D-2E3F4A5B6C7D}";
        private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly CpuTimeReduction CTR = Parameters.CTR_NoSleep;
        private readonly ServerFixture server;
        private readonly Command command = new Command();
        private readonly List<string> services = new List<string>();

        public CommandTests(ServerFixture server)
        {
            this.server = server;
            var unused = Setup.InstallFolder;
            server.WriteProperties();
            File.Delete(LocalStorage.GetLogFile());
            Parameters.LoadData(CTR);
            Array.Clear(Parameters.CmdEnabled, 0, Parameters.CmdEnabled.Length);
            foreach (string f in Directory.GetFiles(LocalStorage.GetDataFolder())) File.Delete(f);
            // As the installer does for the services: the stand-ins of stubs/windows (cmd.exe) first on PATH.
            string stubs = Path.GetFullPath(Path.Combine(Here, "../../../stubs/windows"));
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
        }

        public void Dispose()
        {
            foreach (string name in services)
            {
                ServiceHelper.StopService(name);
                Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\" + name);
            }
        }

        private void Run(string commands, string oneTime = "", string option = "")
        {
            command.PerformCommandIfAny("<syveVelResponse><commandList value=\"" + commands + "\"/><oneTimeCommandList value=\"" + oneTime +
                "\" seq=\"" + command.oneTimeCommandNextSeq + "\"/><commandOption>" + WebUtility.HtmlEncode(option) + "</commandOption></syveVelResponse>", CTR);
        }

        private static string Log { get { return File.ReadAllText(LocalStorage.GetLogFile()); } }

        /// <summary>Registers the built program of that name as the service, as the installer does.</summary>
        private void RegisterService(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + name))
                key.SetValue("ImagePath", Path.Combine(Here, name + ".exe"));
            services.Add(name);
        }

        private static string Pid(string service)
        {
            string lockFile = Path.Combine(Path.GetTempPath(), service.ToLower() + ".scm.lock");   // as the SCM stand-in keeps it
            return File.Exists(lockFile) ? File.ReadAllText(lockFile).Trim() : "";
        }

        private static string Status(string service) { return ServiceHelper.GetServiceStatus(service).ToString(); }

        [Fact]
        public void TheAgentStopsUntilTheStopIsWithdrawnAndRunAnywayIgnoresTheStopCount()
        {
            RegisterService("SyveVel");
            Assert.True(ServiceHelper.StartService("SyveVel"));
            Run("STOP, STOP");
            Assert.Equal("Stopped", Status("SyveVel"));
            Assert.Equal("1", File.ReadAllText(LocalStorage.GetCmdFile("STOP")));

            Run("");
            Assert.Equal("Running", Status("SyveVel"));
            Assert.Equal("0", File.ReadAllText(LocalStorage.GetCmdFile("STOP")));

            ServiceHelper.StopService("SyveVel");
            MonitorW.AgentStopCount = 5;
            try
            {
                Run("RUN");
                Assert.Equal("Stopped", Status("SyveVel"));
                Run("RUN_ANYWAY");
                Assert.Equal("Running", Status("SyveVel"));
                Assert.True(MonitorW.StopMonitoringAgent);
            }
            finally
            {
                MonitorW.AgentStopCount = 0;
                MonitorW.StopMonitoringAgent = false;
            }
        }

        [Fact]
        public void RestartWatchdogRestartsTheServiceThroughCmdStartAndRestartService()
        {
            RegisterService("DorvoZa");
            foreach (string f in Directory.GetFiles(Path.Combine(Here, "../../../004_restartservice/bin/Debug")))
                File.Copy(f, Path.Combine(Setup.InstallFolder, Path.GetFileName(f)), true);
            Assert.True(ServiceHelper.StartService("DorvoZa"));
            string pid = Pid("DorvoZa");

            Run("", "RESTART_WATCHDOG");

            Assert.True(ServerFixture.WaitFor(() => Pid("DorvoZa") != pid && Status("DorvoZa") == "Running", 90), Log);
        }

        private static string Gunzip(string file)
        {
            using (StreamReader reader = new StreamReader(new GZipStream(File.OpenRead(file), CompressionMode.Decompress)))
                return reader.ReadToEnd();
        }

        [Fact]
        public void BackupsGoToDataWithoutPasswordsAndTheHostInfoIsRecoveredFromItsBackup()
        {
            File.WriteAllText(LocalStorage.GetBackupLogFile(), "watchdog log\n");
            File.WriteAllText(LocalStorage.GetLinuxBackupLogFile(), "linux log\n");
            File.WriteAllText(LocalStorage.GetHostInfoFile(), "<hosts><host ip=\"10.0.0.1\" password=\"s3cret\" user=\"u\"/></hosts>");
            File.WriteAllText(LocalStorage.GetHostInfoBackupFile(), "<hosts><host ip=\"10.0.0.2\" password=\"old\" /></hosts>");
            File.WriteAllText(LocalStorage.GetMsiLogFile(), "msi log");
            File.WriteAllText(LocalStorage.GetCloudEndureBinFile(), "cloudendure bin");

            Run("", "GET_LOG, GET_LINUX_LOG, GET_HOST_INFO, GET_HOST_INFO_BACKUP, GET_MSI_LOG, GET_CLOUDENDURE_AGENT_LOG, RECOVER_HOST_INFO");

            var sent = Directory.GetFiles(LocalStorage.GetDataFolder()).Where(f => !f.Contains("not_done"))
                .Select(f => Gunzip(f).Split('\n')[0] + " " + DataTransfer.GetFileType(Path.GetFileName(f))).OrderBy(s => s);
            Assert.Equal(new[] {
                "<hosts><host ip=\"10.0.0.1\" user=\"u\"/></hosts> WindowsLog", "<hosts><host ip=\"10.0.0.2\" /></hosts> WindowsLog",
                "cloudendure bin WindowsCloudEndureLog", "linux log WindowsLog", "msi log WindowsLog", "watchdog log WindowsLog" }, sent);
            Assert.Equal(File.ReadAllText(LocalStorage.GetHostInfoBackupFile()), File.ReadAllText(LocalStorage.GetHostInfoFile()));
        }

        private static JObject Selection { get { return JObject.Parse(File.ReadAllText(LocalStorage.GetSelectiveDataCollectionFile())); } }

        [Theory]
        [InlineData("COLLECT_SYSTEM_INFO_GENERAL", true, false)]
        [InlineData("COLLECT_SYSTEM_INFO_CONSECUTIVELY", true, false)]
        [InlineData("COLLECT_APPLICATION_INFO_GENERAL", false, true)]
        [InlineData("COLLECT_APPLICATION_INFO_CONSECUTIVELY", false, true)]
        [InlineData("COLLECT_INSIGHTS_GENERAL", true, true)]
        public void ACollectCommandWritesItsSelectionForTheAgent(string name, bool memory, bool application)
        {
            File.Delete(LocalStorage.GetSelectiveDataCollectionFile());
            Run(name);
            SelectiveDc.Load(false, CTR);
            Assert.Equal((true, memory, application), (SelectiveDc.GetStatus(TagName.SYSTEM_INFO_DATA, out bool changed, out bool enabled),
                SelectiveDc.GetStatus(TagName.MEMORY_DATA, out changed, out enabled), SelectiveDc.GetStatus(TagName.SERVICES_DATA, out changed, out enabled)));
        }

        [Fact]
        public void TagListsAndFlagCommandsSetTheSelectionAndAnAbsentFlagCommandIsTurnedOff()
        {
            File.WriteAllText(LocalStorage.GetSelectiveDataCollectionFile(), JsonTemplate.GetDefaultSelectiveDcJson(CTR).ToString());
            SelectiveDc.Load(false, CTR);

            Run("COLLECT=PROCESS_TRACE_DATA|NO_SUCH_TAG, DO_NOT_COLLECT=DNS_DATA, SCAN_CONNECTION, COLLECT_SOFTWARE, UPLOAD_LOG_GENERAL, UPLOAD_LOG_CONSECUTIVELY");
            SelectiveDc.Load(false, CTR);
            Assert.True(SelectiveDc.GetStatus(TagName.SCAN_CONNECTION_DATA, out bool changed, out bool enabled) && changed);
            Assert.Equal((true, false, true), ((bool)Selection["PROCESS_TRACE_DATA"], (bool)Selection["DNS_DATA"], (bool)Selection["HOTFIX"]));
            Assert.Equal("1", File.ReadAllText(LocalStorage.GetCmdFile("UPLOAD_LOG_CONSECUTIVELY")));

            Run("DO_NOT_COLLECT_APP_DATA, COLLECT_PROCESS, UPLOAD_LOG_CONSECUTIVELY");
            Assert.Equal((false, true, false, false, false), ((bool)Selection["SERVICES_DATA"], (bool)Selection["PROCESS_DATA"],
                (bool)Selection["SCAN_CONNECTION_DATA"], (bool)Selection["HOTFIX"], (bool)Selection["INSTALLED_PROGRAMS_DATA"]));
            Assert.Equal(("0", "1"), (File.ReadAllText(LocalStorage.GetCmdFile("UPLOAD_LOG_GENERAL")), File.ReadAllText(LocalStorage.GetCmdFile("UPLOAD_LOG_CONSECUTIVELY"))));

            Run("");
            Assert.True((bool)Selection["SERVICES_DATA"]);
            Assert.Equal("0", File.ReadAllText(LocalStorage.GetCmdFile("UPLOAD_LOG_CONSECUTIVELY")));
        }

        [Fact]
        public void AnUnknownCommandIsLoggedTheRestRunsAndTheNewUuidIsRegistered()
        {
            string oldUuid = File.Exists(LocalStorage.GetSoftwareUuidFile()) ? File.ReadAllText(LocalStorage.GetSoftwareUuidFile()) : "";
            Run("", "NO_SUCH_COMMAND, GENERATE_NEW_UUID");
            string uuid = File.ReadAllText(LocalStorage.GetSoftwareUuidFile());
            Assert.Contains("The watchdog received unknown command, NO_SUCH_COMMAND.", Log);
            Assert.NotEqual(oldUuid, uuid);

            Run("", "REGISTER");
            JObject registered = JObject.Parse(File.ReadAllText(Path.Combine(server.Data, "registered.json")));
            Assert.Equal((string)registered[uuid], XmlTemplate.GetSystemKey(LocalStorage.GetSystemKeyFile()));
        }

        [Fact]
        public void AnUpgradeIsDownloadedAndAnUnsignedInstallerIsRefused()
        {
            string downloads = Path.Combine(server.Data, "downloads");
            Directory.CreateDirectory(downloads);
            File.WriteAllText(Path.Combine(downloads, "syveVel.msi"), "unsigned latest");
            File.WriteAllText(Path.Combine(downloads, "other.msi"), "unsigned other");
            File.Delete(LocalStorage.GetMsiLogFile());

            Run("", "UPGRADE");
            Assert.Equal("unsigned latest", File.ReadAllText(LocalStorage.GetLatestUpgradeFile()));
            Run("", "UPGRADE=other.msi");
            Assert.Equal("unsigned other", File.ReadAllText(LocalStorage.GetLatestUpgradeFile()));
            Assert.Equal(2, Log.Split('\n').Count(l => l.Contains("Organization verification failed.")));
            Assert.False(File.Exists(LocalStorage.GetMsiLogFile()));

            Parameters.NoUpgrade = "1";
            File.Delete(LocalStorage.GetLatestUpgradeFile());
            Run("", "UPGRADE");
            Parameters.NoUpgrade = "0";
            Assert.False(File.Exists(LocalStorage.GetLatestUpgradeFile()));
        }

        private static bool ProductInstalled
            => Directory.Exists("/etc/mono/registry/LocalMachine/software/microsoft/windows/currentversion/uninstall/" + ProductCode.ToLowerInvariant());

        private static void InstallProduct()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductCode))
                key.SetValue("DisplayName", "Garnerix Agent");
        }

        [Fact]
        public void UninstallRemovesTheProductByItsCodeOrElseByItsName()
        {
            InstallProduct();
            Parameters.ProductCode = ProductCode;
            try
            {
                Run("", "UNINSTALL");
                Assert.True(ServerFixture.WaitFor(() => !ProductInstalled, 30));
                Assert.Contains("Removal completed successfully.", File.ReadAllText(LocalStorage.GetMsiLogFile()));
            }
            finally
            {
                Parameters.ProductCode = "";
            }
            InstallProduct();
            Run("", "UNINSTALL");
            Assert.True(ServerFixture.WaitFor(() => !ProductInstalled, 30));
        }

        private static string SwitchOption(string ip, string domain)
        {
            return "{\"SWITCH_PRODUCT\":{\"productType\":\"ASSESS\",\"serverIp\":\"" + ip + "\",\"serverDomainName\":\"" + domain + "\"}}";
        }

        [Fact]
        public void AReplyWithoutOptionAndASwitchWithAWrongOrUnchangedOptionChangeNothing()
        {
            command.PerformCommandIfAny("<syveVelResponse><commandList value=\"NO_SUCH_COMMAND\"/><oneTimeCommandList value=\"\" seq=\"0\"/></syveVelResponse>", CTR);
            Assert.DoesNotContain("NO_SUCH_COMMAND", Log);
            string properties = File.ReadAllText(LocalStorage.GetPropertyFile());
            Run("", "SWITCH_PRODUCT");
            Run("", "SWITCH_PRODUCT", "{\"SWITCH_PRODUCT\":");
            Run("", "SWITCH_PRODUCT", "{\"SWITCH_PRODUCT\":{\"productType\":\"ASSESS\",\"serverIp\":\"127.0.0.1\"}}");
            Run("", "SWITCH_PRODUCT", SwitchOption("127.0.0.300", server.Domain));
            Run("", "SWITCH_PRODUCT", SwitchOption("127.0.0.1", server.Domain));
            foreach (string message in new[] { "commandOption is missing.", "Failed to parse the command option.",
                "does not include serverDomainName key in SWITCH_PRODUCT key.", "serverIp value has an incorrect value.",
                "Product type, server IP, and server domain name are the same as existing ones in this agent." })
                Assert.Contains(message, Log);
            Assert.Equal(properties, File.ReadAllText(LocalStorage.GetPropertyFile()));
        }

        [Fact]
        public void SwitchProductReRegistersWithTheNewServerAndRestartsTheAgent()
        {
            RegisterService("SyveVel");
            Assert.True(ServiceHelper.StartService("SyveVel"));
            string pid = Pid("SyveVel");
            TcpListener https = new TcpListener(IPAddress.Parse("127.0.0.2"), 443);
            try { https.Start(); } catch (SocketException) { /* something answers there already */ }
            string dataFile = Path.Combine(LocalStorage.GetDataFolder(), "data_1700000000002");
            File.WriteAllText(dataFile, "rows of the old product");
            using (ServerFixture newServer = new ServerFixture())
            {
                Run("", "SWITCH_PRODUCT", SwitchOption("127.0.0.2", newServer.Domain));
                https.Stop();

                string key = JObject.Parse(File.ReadAllText(Path.Combine(newServer.Data, "registered.json"))).Properties().Single().Value.ToString();
                Assert.Equal(key, XmlTemplate.GetSystemKey(LocalStorage.GetSystemKeyFile()));
                Assert.Contains("\"/api/upload\"", newServer.Requests);
                Parameters.LoadData(CTR);
                Assert.Equal(("127.0.0.2", newServer.Domain, key), (Parameters.ServerIp, Parameters.ServerDomainName, Parameters.SystemKey));
                Assert.False(File.Exists(dataFile));
                Assert.Equal(JsonTemplate.GetDefaultSelectiveDcJson(CTR).ToString(), Selection.ToString());
                Assert.Equal("Running", Status("SyveVel"));
                Assert.NotEqual(pid, Pid("SyveVel"));
            }
        }
    }
}
