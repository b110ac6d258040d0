using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Utility;

namespace Tests
{
    /// <summary>The Garnerix server stand-in (stubs/server) on a free port of this machine, with its own data folder.</summary>
    public class ServerFixture : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "garnerix-tests-server-" + Guid.NewGuid().ToString("N"));
        public readonly string Domain;
        private readonly Process server;

        public ServerFixture()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Domain = "localhost:" + port;
            Directory.CreateDirectory(Data);
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs/server/garnerix_server.py");
            server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --port " + port + " --data \"" + Data + "\" --domain localhost")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            server.OutputDataReceived += (s, e) => { };
            server.ErrorDataReceived += (s, e) => { };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            WaitFor(() => File.Exists(Path.Combine(Data, "cert.pem")) && CanConnect(port), 30);
        }

        private static bool CanConnect(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; }
        }

        /// <summary>The install properties that point the programs at this server, as the installer writes them.</summary>
        public void WriteProperties()
        {
            File.WriteAllText(LocalStorage.GetPropertyFile(), "<?xml version=\"1.0\"?><properties><customerkey value=\"CK-TEST\"/>" +
                "<server_domain_name value=\"" + Domain + "\"/><server_ip value=\"127.0.0.1\"/><use_proxy value=\"0\"/><is_server_certificate_signed_by_ca value=\"0\"/>" +
                "<product_type value=\"ASSESS\"/><version value=\"1.0.0\"/></properties>");
        }

        public string Requests
        {
            get { string f = Path.Combine(Data, "requests.log"); return File.Exists(f) ? File.ReadAllText(f) : ""; }
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public void Dispose()
        {
            if (!server.HasExited) server.Kill();
        }
    }
}
