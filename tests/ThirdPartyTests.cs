using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.ServiceProcess;
using System.Threading;
using DorvoZa;
using Microsoft.Win32;
using Utility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The watchdog's third-party commands (CloudEndure, Azure Site Recovery, RiverMeadow, DMA) through Command, with
    /// the server stand-in and the stand-ins of stubs/thirdparty, stubs/windows (cmd.exe, msiexec) and stubs/mssql.
    /// </summary>
    public class ThirdPartyTests : IClassFixture<ServerFixture>, IDisposable
    {
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs"));
        private const string Dist = @"C:\Program Files (x86)\AWS Replication Agent\dist";
        private const string Passphrase = "/usr/share\\Microsoft Azure Site Recovery\\private\\connection.passphrase";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private static readonly string[] Services = { "AwsReplicationService", "AwsReplicationPostConvertService",
            "AwsReplicationVolumeUpdaterService", "AwsReplicationDriverLogger", "AwsReplicationLogger", "obengine",
            "cxprocessserver", "svagents", "dra", "tmansvc", "InMage Scout Application Service" };
        private readonly ServerFixture server;
        private readonly string data = Path.Combine(Path.GetTempPath(), "garnerix-tests-thirdparty");
        private readonly string[] savedEnv;
        private static readonly string[] EnvNames = { "WINDOWS_STUB_DATA", "WMI_REPOSITORY", "MSSQL_STUB_DATA", "PATH" };
        private static readonly string DmaFolder = Setup.ProgramFiles + "/Microsoft Data Migration Assistant";
        private static readonly string DmaCmdChecked = Setup.ProgramFiles + "\\Microsoft Data Migration Assistant\\DmaCmd.exe";

        public ThirdPartyTests(ServerFixture server)
        {
            this.server = server;
            var unused = Setup.InstallFolder;
            Run("make", "-s -C \"" + Stubs + "/thirdparty\"");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "ver.txt"), "6.1.7601");
            File.WriteAllText(Path.Combine(data, "wmi.json"), "{\"root\\\\cimv2\": {\"Win32_OperatingSystem\": [{\"Version\": \"6.1.7601\"}]}}");
            File.WriteAllText(Path.Combine(data, "thirdparty.json"), "{\"service_image\": \"" + Stubs + "/thirdparty/ServiceStandIn.exe\", " +
                "\"aws\": {\"credentials\": {\"AKID\": \"SK\"}, \"s3_domain\": \"" + server.Domain + "\"}, " +
                "\"asr\": {\"configuration_servers\": {\"10.0.0.5\": \"pp\"}}}");
            File.WriteAllText(Path.Combine(data, "msiexec.json"), "{\"install\": {" +
                "\"RMS Agent x64.msi\": {\"code\": \"{3C1F6E2A-0B7D-4E59-A1C8-6D2E9F4B7A11}\", \"name\": \"RMS Agent\"}, " +
                "\"DataMigrationAssistant.msi\": {\"code\": \"{1E1A8B2C-3D4E-4F50-8A6B-7C8D9E0F1A2B}\", \"name\": \"Microsoft Data Migration Assistant\"}}}");
            savedEnv = Array.ConvertAll(EnvNames, Environment.GetEnvironmentVariable);
            Environment.SetEnvironmentVariable("WINDOWS_STUB_DATA", data);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(data, "wmi.json"));
            Environment.SetEnvironmentVariable("MSSQL_STUB_DATA", Stubs + "/mssql/example.json");
            Environment.SetEnvironmentVariable("PATH", Stubs + "/windows:" + savedEnv[3]);

            string downloads = Path.Combine(server.Data, "downloads");
            Directory.CreateDirectory(downloads + "/latest/windows");
            Directory.CreateDirectory(downloads + "/latest/windows_legacy");
            File.Copy(Stubs + "/thirdparty/AwsReplicationWindowsInstaller.exe", downloads + "/latest/windows/AwsReplicationWindowsInstaller.exe", true);
            File.Copy(Stubs + "/thirdparty/AwsReplicationWindowsLegacyInstaller.exe", downloads + "/latest/windows_legacy/AwsReplicationWindowsLegacyInstaller.exe", true);
            foreach (string unsigned in new[] { "AsrConfigurationServerInstaller.exe", "AsrAgentInstaller.exe", "RMS Agent x64.msi", "DataMigrationAssistant.msi" })
            {
                File.Copy(Stubs + "/thirdparty/ServiceStandIn.exe", Path.Combine(downloads, unsigned), true);
            }
            server.WriteProperties();
            Parameters.LoadData(Parameters.CTR_NoSleep);
            Parameters.CloudEndureS3Domain = server.Domain;
            foreach (string f in Directory.GetFiles(LocalStorage.GetScratchFolder())) File.Delete(f);
            File.Delete(LocalStorage.GetThirdPartyStatusFile());
        }

        public void Dispose()
        {
            for (int i = 0; i < EnvNames.Length; i++) Environment.SetEnvironmentVariable(EnvNames[i], savedEnv[i]);
            Parameters.CloudEndureS3Domain = "amazonaws.com";
            foreach (string s in Services)
            {
                ServiceHelper.StopService(s);
                Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\" + s, false);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                foreach (string name in key.GetSubKeyNames())
                {
                    string product;
                    using (RegistryKey k = key.OpenSubKey(name)) product = (string)k.GetValue("DisplayName", "");
                    if (product.StartsWith("Microsoft Azure") || product == "RMS Agent" || product.Contains("Data Migration") || product == "Test Product")
                    {
                        key.DeleteSubKeyTree(name);
                    }
                }
            }
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Azure Site Recovery", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\SV Systems", false);
            foreach (string d in new[] { "C:", "/usr/share/ASRSetupLogs", "/usr/share/ASR", "/usr/share/Microsoft Azure Site Recovery", DmaFolder })
            {
                if (Directory.Exists(d)) Directory.Delete(d, true);
            }
            foreach (string f in new[] { Dist, Passphrase, DmaCmdChecked }) File.Delete(f);
        }

        private static string Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>The commands in a status reply's oneTimeCommandList, as the server stand-in sends them.</summary>
        private static Command Send(string commands, string option = "", string cloudEndureOptions = null)
        {
            Command command = new Command();
            command.PerformCommandIfAny("<syveVelResponse><commandList value=\"\"/><oneTimeCommandList value=\"" + commands + "\" seq=\"0\"/>" +
                "<commandOption>" + SecurityElement.Escape(option) + "</commandOption>" + (cloudEndureOptions == null ? ""
                : "<cloudEndureInstallationOptions>" + cloudEndureOptions + "</cloudEndureInstallationOptions>") + "</syveVelResponse>", Parameters.CTR_NoSleep);
            return command;
        }

        private static void Wait(Thread thread)
        {
            Assert.NotNull(thread);
            Assert.True(thread.Join(TimeSpan.FromMinutes(2)));
        }

        private static string Scratch(TagName tag)
        {
            string file = Path.Combine(LocalStorage.GetScratchFolder(), tag + ".txt");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        private static string Status(JsonKey product, JsonKey key)
        {
            return new ThirdPartyStatus(product.ToString(), key.ToString()).GetStatus();
        }

        private static int Installed(string product)
        {
            return RegistryHelper.GetUninstallString(product, Parameters.CTR_NoSleep).Count;
        }

        [Fact]
        public void CloudEndureInstallsFromTheAddressTheInstallerNamesRunsStopsAndUninstalls()
        {
            Command command = Send("INSTALL_CLOUDENDURE_AGENT", "", "--region us-east-1 --aws-access-key-id AKID --aws-secret-access-key SK");
            Wait(command.cloudEndure.installThread);
            Assert.Equal("Install success", command.cloudEndure.GetInstallationStatus());
            Assert.Contains("AWS Replication Agent installation was successful.", Scratch(TagName.CLOUDENDURE_INSTALLATION_OUTPUT_DATA));
            Assert.Contains("/latest/windows/AwsReplicationWindowsInstaller.exe", server.Requests);
            Assert.Contains("/latest/windows_legacy/AwsReplicationWindowsLegacyInstaller.exe", server.Requests);
            Assert.True(File.Exists(Path.Combine(Dist, "install_agent_windows.exe")));
            Assert.Equal("STOP", command.cloudEndure.GetAgentStatus());

            Send("RUN_CLOUDENDURE_AGENT");
            Assert.Equal("RUN", command.cloudEndure.GetAgentStatus());
            Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetServiceStatus("AwsReplicationLogger"));
            Send("STOP_CLOUDENDURE_AGENT");
            Assert.Equal("STOP", command.cloudEndure.GetAgentStatus());
            Assert.Equal(ServiceControllerStatus.Stopped, ServiceHelper.GetServiceStatus("AwsReplicationLogger"));

            command = Send("UNINSTALL_CLOUDENDURE_AGENT");
            Wait(command.cloudEndure.uninstallThread);
            Assert.Equal("Uninstall success", command.cloudEndure.GetInstallationStatus());
            Assert.Equal("NOT INSTALLED", command.cloudEndure.GetAgentStatus());
            Assert.False(Directory.Exists(Dist));
        }

        [Theory]
        [InlineData("INSTALL_CLOUDENDURE_AGENT", "--aws-access-key-id AKID --aws-secret-access-key SK", "Install failure", "Command-line option does not include --region.")]
        [InlineData("INSTALL_CLOUDENDURE_AGENT", "--region us-east-1 --aws-access-key-id AKID --aws-secret-access-key NO", "Install failure", "Exit code = 1.")]
        [InlineData("UNINSTALL_CLOUDENDURE_AGENT", null, "Uninstall failure", "Agent dist directory does not exist.")]
        public void CloudEndureChecksItsOptionsTheExitCodeAndTheDistFolder(string name, string options, string status, string record)
        {
            Command command = Send(name, "", options);
            Wait(command.cloudEndure.installThread ?? command.cloudEndure.uninstallThread);
            Assert.Equal(status, command.cloudEndure.GetInstallationStatus());
            Assert.Contains(record, Scratch(TagName.CLOUDENDURE_INSTALLATION_OUTPUT_DATA));
        }

        [Theory]
        [InlineData("INSTALL_ASR_CONFIGURATION_SERVER", JsonKey.asrConfigServer, TagName.ASR_CONFIG_SERVER_INSTALLATION_OUTPUT_DATA, "AsrConfigurationServerInstaller.exe")]
        [InlineData("INSTALL_ASR_AGENT", JsonKey.asrAgent, TagName.ASR_AGENT_INSTALLATION_OUTPUT_DATA, "AsrAgentInstaller.exe")]
        [InlineData("INSTALL_RIVERMEADOW_AGENT", JsonKey.riverMeadowAgent, TagName.RIVERMEADOW_INSTALLATION_LOG_DATA, "RMS Agent x64.msi")]
        [InlineData("INSTALL_DMA", JsonKey.dma, TagName.DMA_INSTALLATION_OUTPUT_DATA, "DataMigrationAssistant.msi")]
        public void AnInstallerIsDownloadedAndRefusedUnsigned(string name, JsonKey product, TagName tag, string file)
        {
            Command command = Send(name, "{}");
            Wait(name.Contains("CONFIGURATION") ? command.asr.configurationServerInstallThread : name.Contains("ASR") ? command.asr.agentInstallThread
                : name.Contains("RIVERMEADOW") ? command.riverMeadow.installThread : command.dma.installThread);
            Assert.Contains("\"filename\": \"" + file + "\"", server.Requests);
            Assert.Equal("failure", Status(product, JsonKey.installStatus));
            Assert.Contains("Failed to verify that the installer file is signed by a code signing certificate.", Scratch(tag));
        }

        [Fact]
        public void AsrPassphraseServicesCdpcliAndUninstallsAct()
        {
            string folder = Path.Combine(data, "asr");
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "/creds.txt", "[MySQLCredentials]\nMySQLRootPassword = \"r\"\nMySQLUserPassword = \"u\"\n");
            File.WriteAllText(folder + "/vault.VaultCredentials", "<VaultCreds/>");
            File.WriteAllText(folder + "/pp.txt", "pp");
            Run(Stubs + "/thirdparty/UNIFIEDSETUP.EXE", "/AcceptThirdpartyEULA /ServerMode CS /InstallLocation " + folder + " /MySQLCredsFilePath "
                + folder + "/creds.txt /VaultCredsFilePath " + folder + "/vault.VaultCredentials /EnvType VMware /SkipSpaceCheck");
            Send("GET_ASR_CONFIGURATION_SERVER_PASSPHRASE");
            Assert.Contains(File.ReadAllText(Passphrase), Scratch(TagName.ASR_CONFIG_SERVER_PASSPHRASE_DATA));
            Send("RUN_ASR_SERVICE_obengine");
            Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetServiceStatus("obengine"));
            Send("STOP_ASR_SERVICE_obengine");
            Assert.Equal(ServiceControllerStatus.Stopped, ServiceHelper.GetServiceStatus("obengine"));

            Command command = Send("RUN_ASR_CMD_cdpcli");
            Wait(command.asr.commandThread);
            Assert.Equal("failure", Status(JsonKey.asrConfigServer, JsonKey.commandStatus));
            Run(Stubs + "/thirdparty/UNIFIEDAGENT.EXE", "/Role MS /InstallLocation " + folder + " /Platform VmWare /Silent /CSType CSLegacy");
            Run(folder + "/agent/UnifiedAgentConfigurator.exe", "/CSEndPoint 10.0.0.5 /PassphraseFilePath " + folder + "/pp.txt");
            command = Send("RUN_ASR_CMD_cdpcli, RUN_ASR_SERVICE_InMage Scout Application Service");
            Wait(command.asr.commandThread);
            Assert.Equal("success", Status(JsonKey.asrConfigServer, JsonKey.commandStatus));
            Assert.Contains("Registration suceeded", Scratch(TagName.ASR_COMMAND_OUTPUT_DATA));
            Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetServiceStatus("InMage Scout Application Service"));

            command = Send("UNINSTALL_ASR_AGENT");
            Wait(command.asr.agentUninstallThread);
            Assert.Equal("success", Status(JsonKey.asrAgent, JsonKey.uninstallStatus));
            Assert.Equal(0, Installed("Microsoft Azure Site Recovery Mobility Service/Master Target Server"));
            command = Send("UNINSTALL_ASR_CONFIGURATION_SERVER");
            Wait(command.asr.configurationServerUninstallThread);
            Assert.Equal("success", Status(JsonKey.asrConfigServer, JsonKey.uninstallStatus));
            Assert.Equal(0, Installed("Microsoft Azure Recovery Services Agent") + Installed("Microsoft Azure Site Recovery Configuration/Process Server"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Azure Site Recovery\Registration"));
            Assert.Contains("Removal completed successfully", Scratch(TagName.ASR_CONFIG_SERVER_INSTALLATION_LOG_DATA));
        }

        [Theory]
        [InlineData("UNINSTALL_RIVERMEADOW_AGENT", "RMS Agent x64.msi", "RMS Agent", JsonKey.riverMeadowAgent)]
        [InlineData("UNINSTALL_DMA", "DataMigrationAssistant.msi", "Microsoft Data Migration Assistant", JsonKey.dma)]
        public void AnMsiProductIsUninstalledByItsProductCode(string name, string package, string product, JsonKey key)
        {
            File.WriteAllText(Path.Combine(data, package), "msi");
            Run(Stubs + "/windows/msiexec.exe", "/i \"" + Path.Combine(data, package) + "\" /qn");
            Assert.Equal(1, Installed(product));
            Command command = Send(name);
            Wait(command.riverMeadow.uninstallThread ?? command.dma.uninstallThread);
            Assert.Equal("success", Status(key, JsonKey.uninstallStatus));
            Assert.Equal(0, Installed(product));
            Assert.Contains("Removal completed successfully", Scratch(key == JsonKey.dma ? TagName.DMA_INSTALLATION_LOG_DATA : TagName.RIVERMEADOW_INSTALLATION_LOG_DATA));
        }

        [Theory]
        [InlineData("SqlServer", "MSSQLSERVER", "master", "success", "DMA assessment was successful.")]
        [InlineData("Kerberos", "MSSQLSERVER", "master", "failure (instance = MSSQLSERVER, db = n/a, platform = n/a)", "authType is Kerberos.")]
        [InlineData("SqlServer", "SQLEXPRESS", "Inventory", "failure (instance = SQLEXPRESS, db = Inventory, platform = AzureSqlDatabase)", "Cannot open database")]
        public void TheDmaAssessmentChecksItsOptionAndTheExitCode(string authType, string instance, string database, string status, string record)
        {
            Directory.CreateDirectory(DmaFolder);   // DMA.cs checks the file by its name with "\" and runs it by the path ("\" -> "/")
            foreach (string link in new[] { DmaCmdChecked, DmaFolder + "/DmaCmd.exe" }) Run("ln", "-sf \"" + Stubs + "/thirdparty/DmaCmd.exe\" \"" + link + "\"");
            Command command = Send("RUN_DMA_ASSESSMENT", "{\"RUN_DMA_ASSESSMENT\": {\"authType\": \"" + authType + "\", \"userName\": \"sa\", \"password\": \"pw\", " +
                "\"instanceName\": \"" + instance + "\", \"databaseName\": [\"" + database + "\"], \"targetPlatform\": [\"AzureSqlDatabase\"]}}");
            Wait(command.dma.assessmenThread);
            Assert.Equal(status, Status(JsonKey.dma, JsonKey.assessmentStatus));
            Assert.Contains(record, Scratch(TagName.DMA_ASSESSMENT_OUTPUT_DATA));
            Assert.Equal(status == "success", Scratch(TagName.DMA_ASSESSMENT_REPORT_DATA).Contains("CompatibilityLevel"));
        }

        [Theory]
        [InlineData("true", false, "")]
        [InlineData("false", false, "Failed to uninstall Test Product. Exit code = 1.")]
        [InlineData("true", true, "Failed to uninstall Test Product. It is still in the registry.")]
        public void UninstallProductRunsTheQuietUninstallStringAndChecksItsExitCodeAndTheRegistry(string command, bool registryCheck, string result)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey + @"\TestProduct"))
            {
                key.SetValue("DisplayName", "Test Product");
                key.SetValue("UninstallString", "unins000.exe");
                key.SetValue("QuietUninstallString", command);
            }
            Assert.StartsWith(result, UninstallHelper.UninstallProduct("Test Product", Path.Combine(data, "log.txt"), registryCheck));
        }
    }
}
