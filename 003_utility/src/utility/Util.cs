using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace Utility
{
    public static class Util
    {
        /// <summary>Process memory above which CheckMemory logs where it was measured.</summary>
        private const long MemoryWarningBytes = 500L * 1024 * 1024;

        public static string GetExceptionMsg(Exception ex)
        {
            return ex.GetType().Name + " = " + ex.Message;
        }

        public static string GetFullExceptionMsg(Exception ex)
        {
            return ex.ToString();
        }

        public static void CheckMemory(string where)
        {
            long used = GC.GetTotalMemory(false);
            if (used > MemoryWarningBytes)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Memory usage is " + (used / 1024 / 1024) + " MB. " + where + ".", "", true);
                GC.Collect();
            }
        }

        /// <summary>false: "20160101123200Z" (file names, registry times); true: the prefix of a log line.</summary>
        public static string GetTimestampStr(DateTime time, bool isForLog = false)
        {
            return isForLog ? time.ToString("yyyy-MM-dd HH:mm:ss.fff") : time.ToString("yyyyMMddHHmmss") + "Z";
        }

        public static long GetUnixMilliSec(DateTime time)
        {
            return (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        public static string GetHostName()
        {
            return Dns.GetHostName();
        }

        /// <summary>IPv4 224.0.0.0/4 or IPv6 ff00::/8.</summary>
        public static bool IsMulticastIp(string ip)
        {
            IPAddress address;
            if (!IPAddress.TryParse(ip, out address)) return false;
            byte[] bytes = address.GetAddressBytes();
            return address.AddressFamily == AddressFamily.InterNetwork ? (bytes[0] & 0xF0) == 0xE0 : bytes[0] == 0xFF;
        }

        /// <summary>Returns "" when ip is an IPv4 or IPv6 address, otherwise why not.</summary>
        public static string CheckIpFormat(string ip)
        {
            IPAddress address;
            if (ip != null && ip.Trim() != "" && IPAddress.TryParse(ip.Trim(), out address)) return "";
            return "Invalid IP address format. IP = " + ip + ".";
        }

        /// <summary>The -S argument of sqlcmd: the cluster's or this host's name, then \instance unless default.</summary>
        public static string GetServerInstanceConnectionStr(string instanceName, string clusterName)
        {
            string server = string.IsNullOrEmpty(clusterName) ? GetHostName() : clusterName;
            return string.Equals(instanceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? server : server + "\\" + instanceName;
        }

        public static string GetList(List<string> list, string separator, CpuTimeReduction CTR)
        {
            CTR.ReduceCpuTime();
            return string.Join(separator, list);
        }

        /// <summary>A random order of 0..n-1.</summary>
        public static int[] GetPermutation(int n, CpuTimeReduction CTR)
        {
            int[] permutation = Enumerable.Range(0, n).ToArray();
            Random random = new Random();
            for (int i = n - 1; i > 0; i--)
            {
                CTR.ReduceCpuTime();
                int j = random.Next(i + 1);
                int t = permutation[i]; permutation[i] = permutation[j]; permutation[j] = t;
            }
            return permutation;
        }

        public static void LogAllPcCategoryNames(CpuTimeReduction CTR)
        {
            try
            {
                List<string> names = PerformanceCounterCategory.GetCategories().Select(c => c.CategoryName).OrderBy(c => c).ToList();
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Performance counter categories = " + GetList(names, ", ", CTR) + ".", "", true);
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }

        /// <summary>Key = IPv4 address of an interface that is up, value = its MAC and mask.</summary>
        public static Dictionary<string, IpDicElement> GetIpDic(CpuTimeReduction CTR)
        {
            Dictionary<string, IpDicElement> dic = new Dictionary<string, IpDicElement>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    CTR.ReduceCpuTime();
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    string mac = string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                    foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || IsMulticastIp(unicast.Address.ToString())) continue;
                        dic[unicast.Address.ToString()] = new IpDicElement { mac = mac, mask = unicast.IPv4Mask == null ? "" : unicast.IPv4Mask.ToString() };
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
            return dic;
        }

        private static bool IsPrivateIp(string ip)
        {
            byte[] b = IPAddress.Parse(ip).GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }

        private static uint ToNumber(string ip)
        {
            byte[] b = IPAddress.Parse(ip).GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }

        /// <summary>
        /// The numerically smallest public and private addresses of ipDic. publicMac is the MAC of the public
        /// address, or of the private one when the host has no public address.
        /// </summary>
        public static void GetSmallestPublicPrivateIP(Dictionary<string, IpDicElement> ipDic, ref string publicIp,
            ref string privateIp, ref string publicMac, CpuTimeReduction CTR)
        {
            CTR.ReduceCpuTime();
            List<string> ips = ipDic.Keys.OrderBy(ToNumber).ToList();
            publicIp = ips.FirstOrDefault(ip => !IsPrivateIp(ip)) ?? "";
            privateIp = ips.FirstOrDefault(IsPrivateIp) ?? "";
            string macIp = publicIp != "" ? publicIp : privateIp;
            publicMac = macIp != "" ? ipDic[macIp].mac : "";
        }

        /// <summary>
        /// The software UUID kept in Info\SoftwareUuid.txt, made once as GUID + public MAC + private MAC,
        /// and made anew when Parameters.GenerateNewUuid is "1".
        /// </summary>
        public static string GetUuid(CpuTimeReduction CTR)
        {
            string file = LocalStorage.GetSoftwareUuidFile();
            string uuid = FileHelper.FileExists(file) ? MultipleFileAccess.ReadAllText(file).Trim() : "";
            if (uuid != "" && Parameters.GenerateNewUuid != "1") return uuid;

            Dictionary<string, IpDicElement> ipDic = GetIpDic(CTR);
            string publicIp = "", privateIp = "", publicMac = "";
            GetSmallestPublicPrivateIP(ipDic, ref publicIp, ref privateIp, ref publicMac, CTR);
            string privateMac = privateIp != "" ? ipDic[privateIp].mac : "";
            uuid = Guid.NewGuid().ToString() + publicMac.Replace(":", "") + privateMac.Replace(":", "");
            MultipleFileAccess.WriteAllText(file, uuid);
            Logger.WriteLine(MethodBase.GetCurrentMethod(), "A new UUID is made. UUID = " + uuid + ".", "", true);
            return uuid;
        }
    }
}
