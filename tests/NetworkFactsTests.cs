using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Win32;
using Utility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The agent's jobs on web and network facts, run as their threads run them: OtherInfo's URL groups (netsh), IIS sites,
    /// IIS logs, DNS cache (ipconfig) and ARP table, and ConnectionLogger's TCP/UDP tables; on IIS sites, logs and cmd.exe
    /// data written by the test, and on this machine's own network tables (through the iphlpapi stand-in).
    /// </summary>
    public class NetworkFactsTests : IDisposable
    {
        static readonly CpuTimeReduction CTR = new CpuTimeReduction(TimeSpan.FromDays(1), TimeSpan.Zero);
        const string InetStp = @"SOFTWARE\Microsoft\InetStp";
        readonly string dir = Path.Combine(Path.GetTempPath(), "garnerix-netfacts-" + Guid.NewGuid().ToString("N"));
        readonly string path = Environment.GetEnvironmentVariable("PATH");
        readonly DateTime now = DateTime.UtcNow;
        string madeKey;
        object majorBefore;

        public NetworkFactsTests()
        {
            var unused = Setup.InstallFolder;
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("WINDOWS_STUB_DATA", dir);
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs/windows")) + ":" + path);
        }

        public void Dispose()
        {
            if (madeKey != null)
                Registry.LocalMachine.DeleteSubKeyTree(madeKey, false);
            else if (majorBefore != null)
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(InetStp)) k.SetValue("MajorVersion", majorBefore);
            foreach (string name in new[] { "WINDOWS_STUB_DATA", "IIS_APPLICATIONHOST_CONFIG", "WMI_REPOSITORY" })
                Environment.SetEnvironmentVariable(name, null);
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(dir, true);
        }

        static object Call(object job, string method, params object[] args) =>
            job.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(job, args);

        /// <summary>Runs a job and gives the rows it wrote to SCRATCH\TAG.txt.</summary>
        static List<XElement> Rows(TagName tag, Action job)
        {
            string scratch = Path.Combine(LocalStorage.GetScratchFolder(), tag + ".txt");
            File.Delete(scratch);
            job();
            List<XElement> rows = File.Exists(scratch) ? File.ReadAllLines(scratch).Select(XElement.Parse).ToList() : new List<XElement>();
            File.Delete(scratch);
            return rows;
        }

        static string[] Column(IEnumerable<XElement> rows, string name) => rows.Select(r => (string) r.Attribute(name)).ToArray();

        static string Stamp(DateTime t) => t.ToString("yyyyMMddHHmmss") + "Z";

        [Fact]
        public void UrlGroupDataHasARowForEachUrlOfEachGroupThatNetshShows()
        {
            File.WriteAllText(Path.Combine(dir, "servicestate.json"), @"{'sessions': [{'id': 'FF00000620000001', 'version': '2.0', 'url_groups': [
                {'id': 'FE00000640000001', 'queue': 'DefaultAppPool', 'urls': ['http://*:80/', 'https://*:443/'], 'pids': [3156]},
                {'id': 'FE00000640000002', 'urls': ['http://+:5985/wsman/']}]}]}".Replace('\'', '"'));
            var job = new SyveVel.OtherInfo();

            List<XElement> rows = Rows(TagName.URL_GROUP_DATA, () =>
            {
                Call(job, "GetNetshInfoFromCmd");
                Call(job, "ParseNetshOutput", CTR);
                object allInfo = job.GetType().GetField("urlGroupInfo", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(job);
                Call(job, "RecordHttpSys", "URL_GROUP_DATA", allInfo, now, now.AddHours(-12), CTR);
            });

            Assert.Equal(new[] { "FF00000620000001|2.0|FE00000640000001|DefaultAppPool|HTTP://*:80/", "FF00000620000001|2.0|FE00000640000001|DefaultAppPool|HTTPS://*:443/",
                "FF00000620000001|2.0|FE00000640000002|Request queue is unnamed.|HTTP://+:5985/WSMAN/" }, Column(rows, "data"));
            Assert.Equal(Stamp(now.AddHours(-12)), (string) rows[0].Attribute("previous_timestamp"));
        }

        /// <summary>IIS 7+ (applicationHost.config): Shop's Global.asax names its assembly (bin\Shop.Web.dll); Blog's Inherits
        /// has no namespace, so each dll of its bin is a row. The logs are in logs\W3SVC[id].</summary>
        void WriteSites()
        {
            string config = Path.Combine(dir, "applicationHost.config");
            File.WriteAllText(config, $@"<configuration><system.applicationHost><sites>
              <site name='Shop' id='1'><application path='/' applicationPool='ShopPool'><virtualDirectory path='/' physicalPath='{dir}/shop' /></application>
                <bindings><binding protocol='http' bindingInformation='*:80:shop.example.com' /></bindings><logFile directory='{dir}/logs' /></site>
              <site name='Blog' id='2'><application path='/blog' applicationPool='BlogPool'><virtualDirectory path='/' physicalPath='{dir}/blog' /></application>
                <bindings><binding protocol='http' bindingInformation='10.0.0.5:8080:' /></bindings><logFile directory='{dir}/logs' /></site>
              </sites></system.applicationHost></configuration>");
            Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG", config);
            // The code joins "\bin\..." to the physical path: the installed agent has MONO_IOMAP=all, here the names hold the backslashes.
            foreach (string folder in new[] { "shop", "blog", "blog\\bin" })
                Directory.CreateDirectory(Path.Combine(dir, folder));
            File.WriteAllText(Path.Combine(dir, "shop/Global.asax"), "<%@ Application Codebehind=\"Global.asax.cs\" Inherits=\"Shop.Web.Global\" Language=\"C#\" %>");
            File.WriteAllText(Path.Combine(dir, "blog/Global.asax"), "<%@ Application Inherits=\"Global\" %>");
            File.Copy(typeof(Newtonsoft.Json.JsonConvert).Assembly.Location, Path.Combine(dir, "shop\\bin\\Shop.Web.dll"));
            File.Copy(typeof(LocalStorage).Assembly.Location, Path.Combine(dir, "blog\\bin/Utility.dll"));
            File.WriteAllText(Path.Combine(dir, "blog\\bin/readme.txt"), "");
        }

        void SetIisMajorVersion(int major)
        {
            string[] parts = InetStp.Split('\\');
            for (int i = 1; i <= parts.Length && madeKey == null; i++)
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(string.Join("\\", parts.Take(i))))
                    if (k == null) madeKey = string.Join("\\", parts.Take(i));
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(InetStp))
            {
                majorBefore = majorBefore ?? k.GetValue("MajorVersion");
                k.SetValue("MajorVersion", major);
            }
        }

        List<XElement> HttpRows() => Rows(TagName.HTTP_DATA, () => Call(new SyveVel.OtherInfo(), "RecordHttpInfo", "HTTP_DATA", now, now.AddHours(-12), CTR));

        List<XElement> IisLogRows() => Rows(TagName.IIS_LOG_DATA, () => Call(new SyveVel.OtherInfo(), "RecordIisLogInfo", "IIS_LOG_DATA", now, CTR));

        [Fact]
        public void HttpDataHasARowPerSiteWithTheAssemblyOfItsGlobalAsaxOrEachDllOfItsBin()
        {
            WriteSites();
            SetIisMajorVersion(10);

            Assert.Equal(new[] { $"Shop|80|/|ShopPool|{dir}/shop|Shop.Web.dll|Json.NET .NET 4.5|Json.NET|Newtonsoft|0.0.0.0|shop.example.com|*:80:shop.example.com",
                $"Blog|8080|/blog|BlogPool|{dir}/blog|Utility.dll|Utility|Utility|Utility|10.0.0.5||10.0.0.5:8080:" }, Column(HttpRows(), "data"));

            SetIisMajorVersion(0);
            Assert.Empty(HttpRows());
        }

        /// <summary>W3C in W3SVC1 (u_ex), NCSA (u_nc) and IIS (u_in) in W3SVC2, each with a line in the last 5 minutes; an older
        /// line, an older file (than AgentIisLogInterval) and a file of another name are not read.</summary>
        DateTime WriteLogs()
        {
            DateTime t = now.AddMinutes(-5).AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)), local = t.ToLocalTime();
            string w3svc1 = Path.Combine(dir, "logs\\W3SVC1"), w3svc2 = Path.Combine(dir, "logs\\W3SVC2");
            Directory.CreateDirectory(w3svc1);
            Directory.CreateDirectory(w3svc2);
            Func<DateTime, string> w3c = d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            File.WriteAllLines(Path.Combine(w3svc1, "u_ex240503.log"), new[] { "#Software: Microsoft Internet Information Services 10.0", "#Version: 1.0",
                "#Fields: date time s-ip cs-method cs-uri-stem cs-uri-query s-port cs-username c-ip cs(User-Agent) sc-status time-taken",
                w3c(t.AddHours(-2)) + " 10.0.0.5 GET /old - 80 - 192.168.1.20 Mozilla/5.0 200 15",
                w3c(t) + " 10.0.0.5 GET /cart id=7 80 - 192.168.1.20 Mozilla/5.0 200 31",
                w3c(t) + " 10.0.0.5 POST /checkout - 80 alice 192.168.1.21 curl/8.0 302 120" });
            string ncsa = "192.168.1.30 - bob [" + local.ToString("dd/MMM/yyyy:HH:mm:ss", CultureInfo.InvariantCulture) + " +0000] \"GET /blog/post?id=3 HTTP/1.1\" 200 5120\n";
            File.WriteAllText(Path.Combine(w3svc2, "u_nc240503.log"), ncsa);
            File.WriteAllText(Path.Combine(w3svc2, "access.log"), ncsa);
            File.WriteAllText(Path.Combine(w3svc2, "u_nc240401.log"), ncsa);
            File.SetLastWriteTimeUtc(Path.Combine(w3svc2, "u_nc240401.log"), now.AddHours(-2));
            File.WriteAllText(Path.Combine(w3svc2, "u_in240503.log"), "192.168.1.31, -, " + local.ToString("MM/dd/yy, HH:mm:ss", CultureInfo.InvariantCulture) +
                ", W3SVC2, WEB01, 10.0.0.5, 47, 320, 5120, 200, 0, GET, /blog/, -,\n");
            return t;
        }

        [Fact]
        public void IisLogDataHasRowsForTheRecentLinesOfEachSitesLogInTheFormatItsFileNameTells()
        {
            WriteSites();
            SetIisMajorVersion(10);
            DateTime t = WriteLogs();

            List<XElement> rows = IisLogRows();

            Assert.Equal(new[] { "iis /blog/ 192.168.1.31 200", "ncsa /blog/post 192.168.1.30 200", "w3c /cart 192.168.1.20 200", "w3c /checkout 192.168.1.21 302" },
                rows.Select(r => $"{r.Attribute("log_format").Value} {r.Attribute("cs_uri_stem").Value} {r.Attribute("c_ip").Value} {r.Attribute("sc_status").Value}")
                    .OrderBy(s => s, StringComparer.Ordinal));
            Assert.All(rows, r => Assert.Equal(Stamp(t), (string) r.Attribute("log_time")));
            XElement cart = rows.Single(r => (string) r.Attribute("cs_uri_stem") == "/cart");
            Assert.Equal(new[] { "id=7", "80", "-", "Mozilla/5.0", "31" }, new[] { "cs_uri_query", "s_port", "cs_username", "cs_user_agent", "time_taken" }.Select(a => (string) cart.Attribute(a)));
            XElement ncsa = rows.Single(r => (string) r.Attribute("log_format") == "ncsa"), iis = rows.Single(r => (string) r.Attribute("log_format") == "iis");
            Assert.Equal(("GET", "bob", "5120"), ((string) ncsa.Attribute("cs_method"), (string) ncsa.Attribute("cs_username"), (string) ncsa.Attribute("sc_bytes")));
            Assert.Equal(("W3SVC2", "10.0.0.5", "47", "GET"), ((string) iis.Attribute("s_sitename"), (string) iis.Attribute("s_ip"), (string) iis.Attribute("time_taken"), (string) iis.Attribute("cs_method")));
        }

        [Fact]
        public void OnIis6TheSitesAndTheirLogFoldersComeFromWmi()
        {
            WriteSites();
            SetIisMajorVersion(6);
            WriteLogs();
            string repository = Path.Combine(dir, "repository.json");
            File.WriteAllText(repository, $@"{{'root\\MicrosoftIISv2': {{
                'IIsWebServerSetting': [ {{ 'Name': 'W3SVC/1', 'ServerComment': 'Shop', 'LogFileDirectory': '{dir}/logs',
                                           'ServerBindings': [ {{ 'Port': '80', 'Ip': '', 'Hostname': 'shop.example.com' }} ] }} ],
                'IIsWebVirtualDirSetting': [ {{ 'Name': 'W3SVC/1/ROOT', 'AppPoolId': 'ShopPool', 'Path': '{dir}/shop' }} ] }} }}".Replace('\'', '"'));
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);

            Assert.Equal(new[] { $"Shop|80|/|ShopPool|{dir}/shop|Shop.Web.dll|Json.NET .NET 4.5|Json.NET|Newtonsoft||shop.example.com|" }, Column(HttpRows(), "data"));
            Assert.Equal(new[] { "/cart", "/checkout" }, Column(IisLogRows(), "cs_uri_stem").OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void W3cFieldsAreTakenByTheLatestFieldsLineWhereverDateAndTimeStand()
        {
            DateTime t1 = now.AddMinutes(-10).AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)), t2 = t1.AddMinutes(1);
            var lines = new List<string> { "#Software: Microsoft Internet Information Services 10.0",
                // Fields the dictionary does not know (x-custom, cs(Cookie)) are skipped, also before date and time.
                "#Fields: s-computername x-custom date time cs-method cs(Cookie) cs-uri-stem sc-status",
                $"WEB01 abc {t1:yyyy-MM-dd HH:mm:ss} GET a=1 /a 200",
                "WEB01 abc GET a=1 /too-few-fields 200",
                "#Fields: time c-ip cs-uri-stem date",
                $"{t2:HH:mm:ss} 192.168.1.9 /b {t2:yyyy-MM-dd}" };

            List<XElement> rows = Rows(TagName.IIS_LOG_DATA, () =>
                Call(new SyveVel.OtherInfo(), "ParseAndRecordIisLogEx", lines, "IIS_LOG_DATA", now, DateTime.UtcNow, CTR));

            Assert.Equal(2, rows.Count);
            Assert.Equal(new[] { "log_format=w3c", "log_time=" + Stamp(t1), "s_computername=WEB01", "cs_method=GET", "cs_uri_stem=/a", "sc_status=200" },
                rows[0].Attributes().Skip(1).Select(a => a.Name + "=" + a.Value));
            Assert.Equal(new[] { "log_format=w3c", "log_time=" + Stamp(t2), "c_ip=192.168.1.9", "cs_uri_stem=/b" },
                rows[1].Attributes().Skip(1).Select(a => a.Name + "=" + a.Value));
        }

        [Fact]
        public void DnsDataHasARowForEachRecordOfTheCache()
        {
            File.WriteAllText(Path.Combine(dir, "dnscache.json"), @"[
                {'name': 'www.example.com', 'records': [{'type': 'A', 'ttl': 3591, 'data': '93.184.216.34'}]},
                {'name': 'www.microsoft.com', 'records': [{'type': 'CNAME', 'ttl': 2477, 'data': 'www.microsoft.com-c-3.edgekey.net'},
                    {'name': 'e13678.dscb.akamaiedge.net', 'type': 'A', 'ttl': 20, 'data': '23.55.46.152'}]},
                {'name': 'nothere.example.com', 'nxdomain': true},
                {'name': 'ipv6.example.net', 'records': [{'type': 'AAAA', 'ttl': 300, 'data': '2606:2800:220:1:248:1893:25c8:1946'}]}]".Replace('\'', '"'));

            List<XElement> rows = Rows(TagName.DNS_DATA, () => Call(new SyveVel.OtherInfo(), "RecordDnsInfo", "DNS_DATA", now, CTR));

            Assert.Equal(new[] { "name=www.example.com a=93.184.216.34", "name=www.microsoft.com cname=www.microsoft.com-c-3.edgekey.net",
                "name=e13678.dscb.akamaiedge.net a=23.55.46.152", "name=ipv6.example.net aaaa=2606:2800:220:1:248:1893:25c8:1946" },
                rows.Select(r => string.Join(" ", r.Attributes().Skip(1).Select(a => a.Name + "=" + a.Value))));
        }

        [Fact]
        public void ArpTableDataIsOneRowOfThisMachinesNeighbours()
        {
            // /proc/net/arp: IP address, HW type, Flags (0x2 complete, 0x4 permanent), HW address, Mask, Device.
            string[] expected = File.ReadAllLines("/proc/net/arp").Skip(1).Select(l => l.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries))
                .Select(f => new { f, flags = Convert.ToInt32(f[2], 16) })
                .Select(e => File.ReadAllText("/sys/class/net/" + e.f[5] + "/ifindex").Trim() + "|" + e.f[0] + "|" + e.f[3].Replace(":", "").ToUpperInvariant() + "|" +
                             ((e.flags & 4) != 0 ? 4 : (e.flags & 2) != 0 ? 3 : 2)).ToArray();

            List<XElement> rows = Rows(TagName.ARP_TABLE_DATA, () => Call(new SyveVel.OtherInfo(), "RecordArpTable", "ARP_TABLE_DATA", now, CTR));

            Assert.Equal(expected.Length == 0 ? 0 : 1, rows.Count);
            Assert.Equal(expected.OrderBy(s => s), rows.SelectMany(r => ((string) r.Attribute("data")).Split('^')).OrderBy(s => s));
        }

        [Fact]
        public void ConnectionDataAndUdpEndpointDataHoldThisProcesssSocketsWithItsPidAndProgram()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port, pid = Process.GetCurrentProcess().Id;
            string program = Environment.GetCommandLineArgs()[0];
            try
            {
                using (var client = new TcpClient())
                using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    client.Connect(IPAddress.Loopback, port);
                    using (listener.AcceptTcpClient())
                    {
                        int clientPort = ((IPEndPoint) client.Client.LocalEndPoint).Port, udpPort = ((IPEndPoint) udp.Client.LocalEndPoint).Port;
                        var job = new SyveVel.ConnectionLogger();
                        var versions = new Dictionary<string, SyveVel.VersionInfo>();

                        List<XElement> tcp = Rows(TagName.CONNECTION_DATA, () => Call(job, "RecordTcpTable", now, now.AddMinutes(-1), versions))
                            .Where(r => (string) r.Attribute("local_port") == port.ToString() || (string) r.Attribute("local_port") == clientPort.ToString()).ToList();
                        List<XElement> udpRows = Rows(TagName.UDP_ENDPOINT_DATA, () => Call(job, "RecordUdpTable", now, now.AddMinutes(-1), versions))
                            .Where(r => (string) r.Attribute("local_port") == udpPort.ToString()).ToList();

                        Assert.Equal(new[] { $"Established 127.0.0.1:{clientPort} 127.0.0.1:{port}", $"Established 127.0.0.1:{port} 127.0.0.1:{clientPort}", $"Listen 127.0.0.1:{port} 0.0.0.0:0" }.OrderBy(s => s, StringComparer.Ordinal),
                            tcp.Select(r => $"{r.Attribute("state").Value} {r.Attribute("local_ip").Value}:{r.Attribute("local_port").Value} {r.Attribute("remote_ip").Value}:{r.Attribute("remote_port").Value}")
                               .OrderBy(s => s, StringComparer.Ordinal));
                        Assert.Equal("127.0.0.1", (string) udpRows.Single().Attribute("local_ip"));
                        FileVersionInfo version = FileVersionInfo.GetVersionInfo(program);
                        Assert.All(tcp.Concat(udpRows), r => Assert.Equal(new[] { pid.ToString(), Path.GetFileName(program), program, version.ProductName, version.CompanyName },
                            new[] { "pid", "module_name", "module_path", "product_name", "company_name" }.Select(a => (string) r.Attribute(a))));
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
