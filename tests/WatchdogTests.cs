using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using DorvoZa;
using Utility;
using Xunit;

namespace Tests
{
    /// <summary>The watchdog DorvoZa against the server stand-in.</summary>
    public class WatchdogTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public WatchdogTests(ServerFixture server)
        {
            this.server = server;
            var unused = Setup.InstallFolder;
            server.WriteProperties();
            File.Delete(LocalStorage.GetSystemKeyFile());
            File.Delete(LocalStorage.GetAccountIdFile());
            Parameters.InitialDelay = TimeSpan.FromSeconds(1);
            Parameters.WatchdogDataSendInterval = TimeSpan.FromSeconds(1);
            Parameters.WatchdogImmediateLogSendingInterval = TimeSpan.FromHours(1);
            foreach (string f in Directory.GetFiles(LocalStorage.GetDataFolder())) File.Delete(f);
        }

        private static void Call(ServiceBase service, string method, params object[] args)
        {
            typeof(ServiceBase).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        [Fact]
        public void TheServiceRegistersReportsUploadsAndReportsOff()
        {
            string dataFile = Path.Combine(LocalStorage.GetDataFolder(), "data_1700000000000");
            File.WriteAllText(dataFile, "rows");
            DorvoZaService service = new DorvoZaService();
            Call(service, "OnStart", new object[] { new string[0] });
            try
            {
                Assert.True(ServerFixture.WaitFor(() => server.Requests.Contains("\"/api/status\"") && !File.Exists(dataFile)
                    && XmlTemplate.GetSystemKey(LocalStorage.GetSystemKeyFile()) != "", 60), server.Requests);
                Assert.Contains("\"operation\": \"ON\"", server.Requests);
                string key = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(server.Data, "registered.json")))
                    .Properties().Single().Value.ToString();
                Assert.Equal(key, XmlTemplate.GetSystemKey(LocalStorage.GetSystemKeyFile()));
                Assert.Equal("rows", File.ReadAllText(Path.Combine(server.Data, "uploads", "data_1700000000000")));
                Assert.Contains("\"filetype\": \"WindowsData\"", server.Requests);
            }
            finally
            {
                Call(service, "OnStop");
            }
            Assert.Contains("\"operation\": \"OFF\"", server.Requests);
        }

        [Fact]
        public void AFileTheServerRefusesStaysInData()
        {
            string dataFile = Path.Combine(LocalStorage.GetDataFolder(), "data_1700000000001");
            File.WriteAllText(dataFile, "rows");
            File.WriteAllText(Path.Combine(server.Data, "upload_error"), "");
            Parameters.LoadData(Parameters.CTR_NoSleep);
            DataTransfer transfer = new DataTransfer();
            transfer.Start();
            try
            {
                Assert.True(ServerFixture.WaitFor(() => server.Requests.Contains("data_1700000000001"), 30));
                Assert.True(File.Exists(dataFile));
            }
            finally
            {
                transfer.Stop();
                File.Delete(Path.Combine(server.Data, "upload_error"));
            }
        }

        [Theory]
        [InlineData("data_1", FileType.WindowsData)]
        [InlineData("log_1", FileType.WindowsLog)]
        [InlineData("log-backup_1", FileType.WindowsLog)]
        [InlineData("log-msi_1", FileType.WindowsLog)]
        [InlineData("log-cloudendure-bin_1", FileType.WindowsCloudEndureLog)]
        [InlineData("other_1", FileType.Unknown)]
        [InlineData("nounderscore", FileType.Unknown)]
        public void TheFileNamePrefixGivesTheUploadsFileType(string name, FileType type)
        {
            Assert.Equal(type, DataTransfer.GetFileType(name));
        }

        private static string Reply(string commands, string oneTime, int seq)
        {
            return "<syveVelResponse><commandList value=\"" + commands + "\"/><oneTimeCommandList value=\"" + oneTime + "\" seq=\"" + seq + "\"/><commandOption></commandOption></syveVelResponse>";
        }

        [Fact]
        public void AOneTimeCommandRunsOnlyWithTheExpectedSeq()
        {
            Command command = new Command();
            command.PerformCommandIfAny(Reply("", "NO_CMD", 3), Parameters.CTR_NoSleep);
            Assert.Equal(0, command.oneTimeCommandNextSeq);
            command.PerformCommandIfAny(Reply("", "NO_CMD", 0), Parameters.CTR_NoSleep);
            Assert.Equal(1, command.oneTimeCommandNextSeq);
            Assert.Equal("NO_CMD", command.oneTimeCommandReceived);
            command.PerformCommandIfAny("not xml", Parameters.CTR_NoSleep);
            Assert.Equal(1, command.oneTimeCommandNextSeq);
        }

        [Fact]
        public void TheStatusIntervalFollowsTheCommandAndReturnsToTheDefault()
        {
            Command command = new Command();
            command.PerformCommandIfAny(Reply("SET_WATCHDOG_STATUS_SEND_INTERVAL=7, SET_WATCHDOG_STATUS_SEND_INTERVAL=7", "", 0), Parameters.CTR_NoSleep);
            Assert.Equal(TimeSpan.FromMinutes(7), StatusReporter.WatchdogStatusSendInterval);
            Assert.Equal("7", File.ReadAllText(LocalStorage.GetCmdFile("SET_WATCHDOG_STATUS_SEND_INTERVAL")));
            command.PerformCommandIfAny(Reply("", "", 0), Parameters.CTR_NoSleep);
            Assert.Equal(Parameters.WatchdogStatusSendInterval, StatusReporter.WatchdogStatusSendInterval);
        }
    }
}
