using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using Utility;
using Xunit;

namespace Tests
{
    /// <summary>RestartService.exe on a service that runs under mono-service through the Service Control Manager stand-in.</summary>
    public class RestartServiceTests : IDisposable
    {
        private readonly string serviceFolder = Path.Combine(Path.GetTempPath(), "garnerix-tests-service");
        private string Notes { get { return Path.Combine(serviceFolder, "TestService.txt"); } }

        public RestartServiceTests()
        {
            Directory.CreateDirectory(serviceFolder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../TestService/bin/Debug/TestService.exe"),
                Path.Combine(serviceFolder, "TestService.exe"), true);
            File.Delete(Notes);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\TestService"))
            {
                key.SetValue("ImagePath", Path.Combine(serviceFolder, "TestService.exe"));
            }
            File.Delete(Path.Combine(Setup.InstallFolder, "log.txt"));
        }

        public void Dispose()
        {
            ServiceHelper.StopService("TestService");
        }

        private void RunRestartService(string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RestartService.exe") + "\" " + arguments);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["ProgramFiles(x86)"] = Setup.ProgramFiles;
            using (Process p = Process.Start(psi))
            {
                Assert.True(p.WaitForExit(120000));
            }
        }

        /// <summary>The service's notes once there are count of them (OnStart runs just after the service reads as Running).</summary>
        private string[] Notes_(int count)
        {
            for (int i = 0; i < 100 && !(File.Exists(Notes) && File.ReadAllLines(Notes).Length >= count); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            return File.ReadAllLines(Notes);
        }

        [Fact]
        public void RestartsARunningServiceWithANewProcess()
        {
            Assert.True(ServiceHelper.StartService("TestService"));
            Notes_(1);
            RunRestartService("TestService");

            Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetServiceStatus("TestService"));
            string[] notes = Notes_(3);
            Assert.Equal(3, notes.Length);
            Assert.Equal(("start", "stop", "start"), (notes[0].Split(' ')[0], notes[1].Split(' ')[0], notes[2].Split(' ')[0]));
            Assert.Equal(notes[0].Split(' ')[1], notes[1].Split(' ')[1]);
            Assert.NotEqual(notes[1].Split(' ')[1], notes[2].Split(' ')[1]);
            string log = File.ReadAllText(Path.Combine(Setup.InstallFolder, "log.txt"));
            Assert.Contains("RestartService.Main(): The service is stopped normally.", log);
            Assert.Contains("RestartService.Main(): Starting the service, TestService, is successful.", log);
        }

        [Fact]
        public void StartsAStoppedService()
        {
            RunRestartService("TestService");
            Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetServiceStatus("TestService"));
            Assert.Single(Notes_(1));
        }

        [Fact]
        public void AnUnknownServiceIsNotStarted()
        {
            RunRestartService("NoSuchService");
            Assert.Contains("Starting the service, NoSuchService, is failed.", File.ReadAllText(Path.Combine(Setup.InstallFolder, "log.txt")));
        }
    }
}
