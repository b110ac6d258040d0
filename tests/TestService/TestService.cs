using System;
using System.IO;
using System.ServiceProcess;

namespace TestService
{
    /// <summary>A service for the tests of the Service Control Manager stand-in: it notes its starts and stops.</summary>
    public class TestService : ServiceBase
    {
        public TestService() { ServiceName = "TestService"; }

        private static void Note(string what)
        {
            File.AppendAllText("TestService.txt",
                what + " " + System.Diagnostics.Process.GetCurrentProcess().Id + Environment.NewLine);
        }

        protected override void OnStart(string[] args) { Note("start"); }

        protected override void OnStop() { Note("stop"); }

        public static void Main() { ServiceBase.Run(new TestService()); }
    }
}
