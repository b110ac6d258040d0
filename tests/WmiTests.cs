using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Newtonsoft.Json.Linq;
using Utility;
using Xunit;

namespace Tests
{
    /// <summary>The rules in Utility's Wmi that the agent's jobs rest on, answered from a WMI repository the test writes.</summary>
    public class WmiTests
    {
        // Never sleeps: the rules, not the CPU throttling, are under test.
        static readonly CpuTimeReduction CTR = new CpuTimeReduction(TimeSpan.FromDays(1), TimeSpan.Zero);

        public WmiTests() { var unused = Setup.InstallFolder; }

        /// <summary>Runs body with WMI_REPOSITORY naming a file whose root\cimv2 holds the given classes (JSON, ' for ").</summary>
        static void WithRepository(string cimv2Classes, Action body)
        {
            string path = Path.Combine(Path.GetTempPath(), "garnerix-wmi-" + Guid.NewGuid().ToString("N") + ".json");
            string before = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            File.WriteAllText(path, new JObject { ["root\\cimv2"] = JObject.Parse(cimv2Classes) }.ToString());
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", path);
            try { body(); }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_REPOSITORY", before);
                File.Delete(path);
            }
        }

        static string Uuid(string wmiUuid, out string whyFailed)
        {
            string errorMsg = "", why = "", result = null;
            WithRepository("{ 'Win32_ComputerSystemProduct': [ { 'UUID': '" + wmiUuid + "' } ] }",
                () => result = Wmi.GetUuid(new ManagementScope(), ref errorMsg, CTR, ref why));
            Assert.Equal("", errorMsg);
            whyFailed = why;
            return result;
        }

        [Fact]
        public void GetUuidReversesTheBytesOfEachGroupAndRejectsAllFsAndAllZeros()
        {
            string why;
            Assert.Equal("44454C4C-4200-1035-5280-32314B4FC0B4", Uuid("4C4C4544-0042-3510-8052-B4C04F4B3132", out why));
            Assert.Equal("", why);
            Assert.Equal("EC2A1B2C-4D3E-6F5A-8B7C-A9B8C7D6E5F4", Uuid("2C1B2AEC-3E4D-5A6F-7C8B-F4E5D6C7B8A9", out why));
            Assert.Equal("", Uuid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", out why));
            Assert.Equal("UUID is all F's", why);
            Assert.Equal("", Uuid("00000000-0000-0000-0000-000000000000", out why));
            Assert.Equal("UUID is all zeros", why);
        }

        const string Adapters = @"{ 'Win32_NetworkAdapterConfiguration': [
            { 'Description': 'Intel(R) 82574L', 'MACAddress': '00:15:5D:01:02:03', 'InterfaceIndex': 12,
              'IPAddress': [ '192.168.1.10', 'fe80::1c2d:3e4f:5a6b:7c8d', '10.0.0.5', '239.255.255.250' ],
              'IPSubnet': [ '255.255.255.0', '64', '255.0.0.0', '255.255.255.255' ],
              'DefaultIPGateway': [ '192.168.1.1', '224.0.0.1', 'fe80::1' ],
              'DNSServerSearchOrder': [ '192.168.1.2', '224.0.0.251', '8.8.8.8', '2001:4860:4860::8888' ], 'DHCPServer': '192.168.1.1' },
            { 'Description': 'Multicast only', 'MACAddress': '00:15:5D:0A:0B:0C', 'IPAddress': [ '224.0.0.252' ], 'IPSubnet': [ '255.255.255.255' ] },
            { 'Description': 'Disabled adapter', 'MACAddress': '00:15:5D:FF:FF:FF', 'IPAddress': null, 'IPSubnet': null },
            { 'Description': 'WAN Miniport (no MAC)', 'IPAddress': [ '172.16.0.9' ], 'IPSubnet': [ '255.255.0.0' ] } ] }";

        [Fact]
        public void GetIpDicMapsEachUnicastIpv4AddressToItsOwnMaskAndTheAdaptersMac()
        {
            Dictionary<string, IpDicElement> ips = null;
            WithRepository(Adapters, () => ips = Wmi.GetIpDic(new ManagementScope(), CTR));

            Assert.Equal(new[] { "10.0.0.5", "172.16.0.9", "192.168.1.10" }, ips.Keys.OrderBy(k => k));
            Assert.Equal(("255.255.255.0", "00155D010203"), (ips["192.168.1.10"].mask, ips["192.168.1.10"].mac));
            Assert.Equal(("255.0.0.0", "00155D010203"), (ips["10.0.0.5"].mask, ips["10.0.0.5"].mac));
            Assert.Equal(("255.255.0.0", ""), (ips["172.16.0.9"].mask, ips["172.16.0.9"].mac));
        }

        [Fact]
        public void GetNicInfoKeepsMulticastOutOfAddressesGatewaysAndDnsAndSkipsAdaptersWithoutMac()
        {
            Dictionary<int, Dictionary<string, string>> nics = null;
            WithRepository(Adapters, () => nics = Wmi.GetNicInfo(new ManagementScope(), CTR));

            Assert.Equal(new[] { "00155D010203", "00155D0A0B0C", "00155DFFFFFF" }, nics.Values.Select(n => n["mac"]));
            var nic = nics[1];
            Assert.Equal(("Intel(R) 82574L", "10.0.0.5", "fe80::1c2d:3e4f:5a6b:7c8d"), (nic["name"], nic["ipv4"], nic["ipv6"]));
            Assert.Equal(("192.168.1.1", "192.168.1.2,8.8.8.8", "2001:4860:4860::8888"), (nic["gateway_ipv4"], nic["dns_ipv4"], nic["dns_ipv6"]));
            Assert.Equal(("192.168.1.1", "12"), (nic["dhcp_ipv4"], nic["interface_index"]));
            Assert.Equal(("", ""), (nics[2]["ipv4"], nics[3]["ipv4"]));
        }

        [Fact]
        public void PartitionsJoinToTheirLogicalDisksAndDisksThroughTheAntecedentAndDependentPaths()
        {
            const string disks = @"{
              'Win32_LogicalDiskToPartition': [
                { 'Antecedent': '\\\\WIN01\\root\\cimv2:Win32_DiskPartition.DeviceID=""Disk #0, Partition #1""', 'Dependent': '\\\\WIN01\\root\\cimv2:Win32_LogicalDisk.DeviceID=""C:""' },
                { 'Antecedent': '\\\\WIN01\\root\\cimv2:Win32_DiskPartition.DeviceID=""Disk #1, Partition #0""', 'Dependent': '\\\\WIN01\\root\\cimv2:Win32_LogicalDisk.DeviceID=""D:""' } ],
              'Win32_DiskDriveToDiskPartition': [
                { 'Antecedent': '\\\\WIN01\\root\\cimv2:Win32_DiskDrive.DeviceID=""\\\\\\\\.\\\\PHYSICALDRIVE0""', 'Dependent': '\\\\WIN01\\root\\cimv2:Win32_DiskPartition.DeviceID=""Disk #0, Partition #1""' },
                { 'Antecedent': '\\\\WIN01\\root\\cimv2:Win32_DiskDrive.DeviceID=""\\\\\\\\.\\\\PHYSICALDRIVE1""', 'Dependent': '\\\\WIN01\\root\\cimv2:Win32_DiskPartition.DeviceID=""Disk #1, Partition #0""' } ],
              'Win32_DiskPartition': [
                { 'DeviceID': 'Disk #0, Partition #0', 'Type': 'Installable File System' },
                { 'DeviceID': 'Disk #0, Partition #1', 'Type': 'Installable File System' },
                { 'DeviceID': 'Disk #1, Partition #0', 'Type': 'Logical Disk Manager' } ] }";
            Dictionary<string, string> toLogical = null, toPhysical = null;
            string dynamicOrBasic = null;
            WithRepository(disks, () =>
            {
                toLogical = Wmi.GetPartitionToLogicalDisk(new ManagementScope(), CTR);
                toPhysical = Wmi.GetPartitionToPhysicalDisk(new ManagementScope(), CTR);
                dynamicOrBasic = Wmi.GetDynamicOrBasicDisks(new ManagementScope(), toLogical, CTR);
            });

            Assert.Equal(new Dictionary<string, string> { ["disk #0, partition #1"] = "C:", ["disk #1, partition #0"] = "D:" }, toLogical);
            Assert.Equal("~Disk #0, Partition #0~basic|C:~Disk #0, Partition #1~basic|D:~Disk #1, Partition #0~dynamic", dynamicOrBasic);
            Assert.Equal(new[] { "disk #0, partition #1", "disk #1, partition #0" }, toPhysical.Keys.OrderBy(k => k));
            Assert.EndsWith("PHYSICALDRIVE0", toPhysical["disk #0, partition #1"]);
            Assert.EndsWith("PHYSICALDRIVE1", toPhysical["disk #1, partition #0"]);
        }

        [Fact]
        public void TotalPhysicalMemoryIsWmisValueAndOnlyTheAgentFallsBackToTheLocalComputer()
        {
            ulong agent = 0, watchdog = 0, agentNoWmi = 0, watchdogNoWmi = 1;
            WithRepository("{ 'Win32_ComputerSystem': [ { 'TotalPhysicalMemory:uint64': 17179869184 } ] }", () =>
            {
                agent = Wmi.GetTotalPhysicalMemory(true, new ManagementScope());
                watchdog = Wmi.GetTotalPhysicalMemory(false, new ManagementScope());
            });
            WithRepository("{}", () =>
            {
                agentNoWmi = Wmi.GetTotalPhysicalMemory(true, new ManagementScope());
                watchdogNoWmi = Wmi.GetTotalPhysicalMemory(false, new ManagementScope());
            });

            Assert.Equal((17179869184UL, 17179869184UL), (agent, watchdog));
            ulong memTotalKb = ulong.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            Assert.Equal(memTotalKb * 1024, agentNoWmi);
            Assert.Equal(0UL, watchdogNoWmi);
        }

        [Fact]
        public void GetServicesDataGivesEachServiceWithTheProgramItsPathNameRuns()
        {
            JArray services = null;
            WithRepository(@"{ 'Win32_Service': [
                { 'Name': 'vds', 'DisplayName': 'Virtual Disk', 'ProcessId': 0, 'PathName': '""C:\\Windows\\System32\\vds.exe""', 'State': 'Stopped' },
                { 'Name': 'Dnscache', 'DisplayName': 'DNS Client', 'ProcessId': 1044, 'PathName': 'C:\\Windows\\system32\\svchost.exe -k NetworkService -p', 'State': 'Running' },
                { 'Name': 'MSSQLSERVER', 'DisplayName': 'SQL Server (MSSQLSERVER)', 'ProcessId': 2288, 'PathName': '""C:\\Program Files\\Microsoft SQL Server\\MSSQL15.MSSQLSERVER\\MSSQL\\Binn\\sqlservr.exe"" -sMSSQLSERVER', 'State': 'Running' },
                { 'Name': 'Legacy', 'DisplayName': 'Legacy Driver', 'ProcessId': 0, 'PathName': 'C:\\Drivers\\OLD.EXE /service', 'State': 'Stopped' },
                { 'Name': 'NoPath', 'DisplayName': 'No Path', 'ProcessId': 0, 'PathName': null, 'State': 'Stopped' } ] }",
                () => services = Wmi.GetServicesData(CTR));

            Assert.Equal(new[] { "vds", "Dnscache", "MSSQLSERVER", "Legacy", "NoPath" }, services.Select(s => (string) s["Name"]));
            var dns = services[1];
            Assert.Equal(("DNS Client", 1044L, "Running"), ((string) dns["DisplayName"], (long) dns["ProcessId"], (string) dns["State"]));
            Assert.Equal(@"C:\Windows\system32\svchost.exe -k NetworkService -p", (string) dns["PathName"]);
            Assert.Equal(new[] { @"C:\Windows\System32\vds.exe", @"C:\Windows\system32\svchost.exe",
                @"C:\Program Files\Microsoft SQL Server\MSSQL15.MSSQLSERVER\MSSQL\Binn\sqlservr.exe", @"C:\Drivers\OLD.EXE", "" },
                services.Select(s => (string) s["ProcessPath"]));
        }

        [Fact]
        public void AnEmptyRepositoryTakesEachFunctionsNothingFoundPath()
        {
            WithRepository("{}", () =>
            {
                var scope = new ManagementScope();
                string errorMsg = "", whyFailed = "", osVersion = "x";
                Assert.Equal("", Wmi.GetUuid(scope, ref errorMsg, CTR, ref whyFailed));
                Assert.Equal(("UUID is empty", ""), (whyFailed, errorMsg));
                Assert.Empty(Wmi.GetIpDic(scope, CTR));
                Assert.Empty(Wmi.GetNicInfo(scope, CTR));
                Assert.Empty(Wmi.GetPartitionToLogicalDisk(scope, CTR));
                Assert.Empty(Wmi.GetPartitionToPhysicalDisk(scope, CTR));
                Assert.Equal("", Wmi.GetDynamicOrBasicDisks(scope, new Dictionary<string, string>(), CTR));
                Assert.Empty(Wmi.GetDiskDrive(scope, CTR));
                Assert.Empty(Wmi.GetServicesData(CTR));
                Assert.Null(Wmi.GetOsVersion(scope, ref osVersion));
                Assert.Equal("", osVersion);
                Assert.Empty(Wmi.GetSqlServerOwnerNode(scope, CTR));
                Assert.Empty(Wmi.GetVhdMapping(scope, CTR));
                Assert.Empty(Wmi.GetMountedStorageImage(scope, CTR));
                Assert.Empty(Wmi.GetMacAddressMapping(scope, CTR));
            });
        }

        [Fact]
        public void VirtualStorageDeviceCountsAreFalseWhenNothingIsFoundSoTheCallerTriesTheNextClass()
        {
            const string raw = "Win32_PerfRawData_Counters_HyperVVirtualStorageDevice";
            const string formatted = "Win32_PerfFormattedData_StorageStats_HyperVVirtualStorageDevice";
            const string device = "D:-VMs-web01-Virtual Hard Disks-web01.vhdx";
            var absent = new VirtualStorageDeviceCounters();
            var otherName = new VirtualStorageDeviceCounters();
            var found = new VirtualStorageDeviceCounters();
            bool absentOk = true, otherNameOk = true, foundOk = false;
            WithRepository("{ '" + raw + "': [ { 'Name': 'C:-other.vhdx', 'ReadCount:uint64': 1, 'WriteCount:uint64': 2, 'FlushCount:uint64': 3 }," +
                " { 'Name': '" + device + "', 'ReadCount:uint64': 4021, 'WriteCount:uint64': 1187, 'FlushCount:uint64': 36 } ] }", () =>
            {
                absentOk = Wmi.GetCountsForVirtualStorageDevice(new ManagementScope(), formatted, device, ref absent);
                otherNameOk = Wmi.GetCountsForVirtualStorageDevice(new ManagementScope(), raw, "E:-none.vhdx", ref otherName);
                foundOk = Wmi.GetCountsForVirtualStorageDevice(new ManagementScope(), raw, device, ref found);
            });

            Assert.False(absentOk);
            Assert.False(otherNameOk);
            Assert.Equal((0f, 0f, 0f), (otherName.read_count, otherName.write_count, otherName.flush_count));
            Assert.True(foundOk);
            Assert.Equal((4021f, 1187f, 36f), (found.read_count, found.write_count, found.flush_count));
        }
    }
}
