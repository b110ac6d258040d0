using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Utility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The agent's jobs on host facts (OtherInfo's system info, NIC info, disk drives, Hyper-V VHD / mounted image / MAC
    /// mappings, services, installed programs), run as OtherInfo.Run runs them, on a Windows host described by a WMI
    /// repository, Mono's registry and cmd.exe's ver, all written by the test.
    /// </summary>
    public class HostFactsTests : IDisposable
    {
        static readonly CpuTimeReduction CTR = new CpuTimeReduction(TimeSpan.FromDays(1), TimeSpan.Zero);
        static readonly DateTime Now = new DateTime(2024, 5, 3, 12, 0, 0, DateTimeKind.Utc);
        static readonly DateTime Prev = Now.AddHours(-12);
        const string Vm1 = "9755972E-92B2-4209-A702-20888576EE3A", Vm2 = "2ADF81A7-E75C-470B-AC06-F57428EFBA94";

        // A Windows Server 2019 Hyper-V host with two of each item. JSON with ' for " (C#'s "" is JSON's ").
        const string Host = @"{
          'root\\cimv2': {
            'Win32_Processor': [
              { 'Name': 'Intel(R) Xeon(R) Gold 6230 CPU @ 2.10GHz', 'Family': 179, 'NumberOfCores': 20, 'NumberOfLogicalProcessors': 40,
                'L2CacheSize': 20480, 'L3CacheSize': 28160, 'L2CacheSpeed': null, 'L3CacheSpeed': 0,
                'Caption': 'Intel64 Family 6 Model 85 Stepping 7', 'CurrentClockSpeed': 2095 },
              { 'Name': 'Intel(R) Xeon(R) Gold 6230 CPU @ 2.10GHz', 'Family': 179, 'NumberOfCores': 20, 'NumberOfLogicalProcessors': 40,
                'Caption': 'Intel64 Family 6 Model 85 Stepping 7', 'CurrentClockSpeed': 2095 } ],
            'Win32_PhysicalMemory': [ { 'Speed': 2933 }, { 'Speed': 2933 } ],
            'Win32_OperatingSystem': [ { 'Name': 'Microsoft Windows Server 2019 Datacenter|C:\\Windows|\\Device\\Harddisk0\\Partition2',
              'Version': '10.0.17763', 'Caption': 'Microsoft Windows Server 2019 Datacenter', 'LastBootUpTime': '20240503125459.500000+000',
              'BuildNumber': '17763', 'CSDVersion': null } ],
            'Win32_ComputerSystemProduct': [ { 'Vendor': 'Dell Inc.', 'UUID': '4C4C4544-0042-3510-8052-B4C04F4B3132' } ],
            'Win32_ComputerSystem': [ { 'Model': 'PowerEdge R640', 'NumberOfLogicalProcessors': 80, 'NumberOfProcessors': 2,
              'DNSHostName': 'WIN-HV01', 'Domain': 'corp.example.com', 'DomainRole': 3, 'Manufacturer': 'Dell Inc.', 'Name': 'WIN-HV01',
              'Workgroup': null, 'PartOfDomain': true, 'SystemType': 'x64-based PC', 'TotalPhysicalMemory:uint64': 68719476736 } ],
            'Win32_DiskPartition': [ { 'DeviceID': 'Disk #0, Partition #0', 'Type': 'GPT: Basic Data' },
                                     { 'DeviceID': 'Disk #1, Partition #0', 'Type': 'Logical Disk Manager' } ],
            'Win32_LogicalDiskToPartition': [
              { 'Antecedent': '\\\\WIN-HV01\\root\\cimv2:Win32_DiskPartition.DeviceID=""Disk #0, Partition #0""', 'Dependent': '\\\\WIN-HV01\\root\\cimv2:Win32_LogicalDisk.DeviceID=""C:""' },
              { 'Antecedent': '\\\\WIN-HV01\\root\\cimv2:Win32_DiskPartition.DeviceID=""Disk #1, Partition #0""', 'Dependent': '\\\\WIN-HV01\\root\\cimv2:Win32_LogicalDisk.DeviceID=""D:""' } ],
            'Win32_Volume': [
              { 'Name': 'C:\\', 'DeviceID': '\\\\?\\Volume{1b2c3d4e-0000-0000-0000-100000000000}\\', 'FileSystem': 'NTFS', 'Label': 'OS',
                'BootVolume': true, 'Compressed': false, 'Capacity:uint64': 479559725056, 'FreeSpace:uint64': 301989888000 },
              { 'Name': 'D:\\', 'DeviceID': '\\\\?\\Volume{5f6a7b8c-0000-0000-0000-100000000000}\\', 'FileSystem': 'ReFS', 'Label': 'VMs',
                'BootVolume': false, 'Compressed': false, 'Capacity:uint64': 1099511627776, 'FreeSpace:uint64': 549755813888 } ],
            'Win32_BIOS': [ { 'SerialNumber': '7XK2Q53', 'Version': 'DELL   - 1072009' } ],
            'Win32_DiskDrive': [
              { 'Index': 0, 'InterfaceType': 'SCSI', 'Manufacturer': '(Standard disk drives)', 'Model': 'DELL PERC H730P Mini SCSI Disk Device',
                'SerialNumber': '0064f1a2b3c4d5e6', 'Description': 'Disk drive' },
              { 'Index': 1, 'InterfaceType': 'SCSI', 'Manufacturer': '(Standard disk drives)', 'Model': 'MSFT Virtual HD SCSI Disk Device',
                'SerialNumber': null, 'Description': 'Disk drive' } ],
            'Win32_Service': [
              { 'Name': 'W32Time', 'DisplayName': 'Windows Time', 'ProcessId': 1044, 'PathName': 'C:\\Windows\\system32\\svchost.exe -k LocalService', 'State': 'Running' },
              { 'Name': 'Spooler', 'DisplayName': 'Print Spooler', 'ProcessId': 0, 'PathName': 'C:\\Windows\\System32\\spoolsv.exe', 'State': 'Stopped' } ] },
          'root\\CIMV2\\Security\\MicrosoftVolumeEncryption': { 'Win32_EncryptableVolume': [
              { 'DriveLetter': 'C:', 'ProtectionStatus': 1, 'EncryptionMethod': 6 }, { 'DriveLetter': 'D:', 'ProtectionStatus': 0, 'EncryptionMethod': 0 } ] },
          'root\\MSCluster': { 'MSCluster_Resource': [
              { 'Name': 'Cluster IP Address', 'OwnerNode': 'WIN-HV01', 'PrivateProperties': { 'Address': '10.0.0.50', 'LeaseObtainedTime': null } },
              { 'Name': 'Cluster Name', 'OwnerNode': 'WIN-HV02' } ] },
          'root\\WMI': { 'MSiSCSIInitiator_SessionClass': [
              { 'TargetName': 'iqn.1991-05.com.microsoft:san01-vms', 'Devices': [ { 'DeviceNumber': 1, 'PartitionNumber': 0 } ] },
              { 'TargetName': 'iqn.1991-05.com.microsoft:san01-backup', 'Devices': null } ] },
          'root\\virtualization\\v2': {
            'Msvm_VirtualSystemSettingData': [
              { 'ElementName': 'web01', 'InstanceID': 'Microsoft:" + Vm1 + @"', 'BIOSGUID': '{4A1C2B3D-5E6F-4071-8293-A4B5C6D7E8F9}',
                'VirtualSystemSubType': 'Microsoft:Hyper-V:SubType:2' },
              { 'ElementName': 'sql01', 'InstanceID': 'Microsoft:" + Vm2 + @"', 'BIOSGUID': '{0B1C2D3E-4F50-4162-8374-95A6B7C8D9EA}',
                'VirtualSystemSubType': 'Microsoft:Hyper-V:SubType:1' } ],
            'Msvm_ComputerSystem': [
              { 'Name': 'WIN-HV01', 'Caption': 'Hosting Computer System' },
              { 'Name': '" + Vm1 + @"', '__related': [ 'Msvm_KvpExchangeComponent.SystemName=""" + Vm1 + @"""' ] },
              { 'Name': '" + Vm2 + @"', '__related': [ 'Msvm_KvpExchangeComponent.SystemName=""" + Vm2 + @"""' ] } ],
            'Msvm_KvpExchangeComponent': [
              { 'SystemName': '" + Vm1 + @"', 'GuestIntrinsicExchangeItems': [
                '<INSTANCE CLASSNAME=""Msvm_KvpExchangeDataItem""><PROPERTY NAME=""Data"" TYPE=""string""><VALUE>web01.corp.example.com</VALUE></PROPERTY><PROPERTY NAME=""Name"" TYPE=""string""><VALUE>FullyQualifiedDomainName</VALUE></PROPERTY></INSTANCE>',
                '<INSTANCE CLASSNAME=""Msvm_KvpExchangeDataItem""><PROPERTY NAME=""Data"" TYPE=""string""><VALUE>Windows Server 2016 Standard</VALUE></PROPERTY><PROPERTY NAME=""Name"" TYPE=""string""><VALUE>OSName</VALUE></PROPERTY></INSTANCE>' ] },
              { 'SystemName': '" + Vm2 + @"', 'GuestIntrinsicExchangeItems': [
                '<INSTANCE CLASSNAME=""Msvm_KvpExchangeDataItem""><PROPERTY NAME=""Data"" TYPE=""string""><VALUE>Windows Server 2012 R2 Standard</VALUE></PROPERTY><PROPERTY NAME=""Name"" TYPE=""string""><VALUE>OSName</VALUE></PROPERTY></INSTANCE>' ] } ],
            'Msvm_StorageAllocationSettingData': [
              { 'InstanceID': 'Microsoft:" + Vm1 + @"\\83F8638B-8DCA-4152-9EDA-2CA8B33039B4\\0\\0\\D', 'HostResource': [ 'D:\\VMs\\web01\\web01.vhdx' ],
                'ResourceSubType': 'Microsoft:Hyper-V:Virtual Hard Disk' },
              { 'InstanceID': 'Microsoft:" + Vm2 + @"\\83F8638B-8DCA-4152-9EDA-2CA8B33039B4\\0\\0\\D', 'HostResource': [ 'D:\\VMs\\sql01\\sql01.vhd' ],
                'ResourceSubType': 'Microsoft:Hyper-V:Virtual Hard Disk' } ],
            'Msvm_ImageManagementService': [ { 'Name': 'vhdsvc', '__methods': {
              'GetVirtualHardDiskSettingData': [
                { 'in': { 'Path': 'D:\\VMs\\web01\\web01.vhdx' }, 'out': { 'ReturnValue': 0, 'SettingData': '<INSTANCE><PROPERTY NAME=""MaxInternalSize"" TYPE=""uint64""><VALUE>137438953472</VALUE></PROPERTY></INSTANCE>' } },
                { 'in': { 'Path': 'D:\\VMs\\sql01\\sql01.vhd' }, 'out': { 'ReturnValue': 0, 'SettingData': '<INSTANCE><PROPERTY NAME=""MaxInternalSize"" TYPE=""uint64""><VALUE>274877906944</VALUE></PROPERTY></INSTANCE>' } } ],
              'GetVirtualHardDiskState': [
                { 'in': { 'Path': 'D:\\VMs\\web01\\web01.vhdx' }, 'out': { 'ReturnValue': 0, 'State': '<INSTANCE><PROPERTY NAME=""FileSize"" TYPE=""uint64""><VALUE>21474836480</VALUE></PROPERTY></INSTANCE>' } },
                { 'in': { 'Path': 'D:\\VMs\\sql01\\sql01.vhd' }, 'out': { 'ReturnValue': 0, 'State': '<INSTANCE><PROPERTY NAME=""FileSize"" TYPE=""uint64""><VALUE>274877907456</VALUE></PROPERTY></INSTANCE>' } } ] } } ],
            'Msvm_MountedStorageImage': [
              { 'PnpDevicePath': 'SCSI\\DISK&VEN_MSFT&PROD_VIRTUAL_DISK\\2&1F4ADFFE&0&000001', 'Name': 'D:\\Images\\tools.vhdx',
                'InstanceID': 'Microsoft:" + Vm1 + @"\\93C4F8FD-B52D-42E0-BF72-1774F954BDCA\\D\\3' },
              { 'PnpDevicePath': 'SCSI\\CDROM&VEN_MSFT&PROD_VIRTUAL_DVD-ROM\\2&1F4ADFFE&0&000002', 'Name': 'D:\\Images\\sql2019.iso',
                'InstanceID': 'Microsoft:" + Vm2 + @"\\93C4F8FD-B52D-42E0-BF72-1774F954BDCA\\D\\4' } ],
            'Msvm_SyntheticEthernetPortSettingData': [
              { 'Address': '00155D010A01', 'InstanceID': 'Microsoft:" + Vm1 + @"\\C8FE8FF1-6FE9-4E3B-B162-7E3C01404E65' },
              { 'Address': '00155D010A02', 'InstanceID': 'Microsoft:" + Vm2 + @"\\0D5E6F70-8192-4A3B-9C4D-5E6F708192A3' } ] } }";

        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string Uninstall32 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";

        // The registry keys the jobs read, each with its values; Dispose deletes each key the test made.
        static readonly Dictionary<string, Dictionary<string, object>> Keys = new Dictionary<string, Dictionary<string, object>>
        {
            [@"HARDWARE\DESCRIPTION\System\BIOS"] = new Dictionary<string, object> { ["SystemManufacturer"] = "Contoso", ["SystemProductName"] = "Virtual Machine" },
            [@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"] = new Dictionary<string, object> {
                ["Identifier"] = "Intel64 Family 6 Model 79 Stepping 1", ["ProcessorNameString"] = "Intel(R) Xeon(R) CPU E5-2673 v4 @ 2.30GHz" },
            [@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5"] = new Dictionary<string, object> { ["Version"] = "3.5.30729.4926", ["Install"] = 1 },
            [@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"] = new Dictionary<string, object> { ["Version"] = "4.8.03761", ["Install"] = 1 },
            [@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Client"] = new Dictionary<string, object> { ["Version"] = "4.8.03761", ["Install"] = 1 },
            [@"SYSTEM\CurrentControlSet\Control\hivelist"] = new Dictionary<string, object> { [@"\REGISTRY\MACHINE\BCD00000000"] = @"\Device\HarddiskVolume2\EFI\Microsoft\Boot\BCD" },
            [@"SYSTEM\CurrentControlSet\Control\Windows"] = new Dictionary<string, object> { ["ShutdownTime"] = BitConverter.GetBytes(new DateTime(2024, 5, 1, 8, 30, 0, DateTimeKind.Utc).ToFileTimeUtc()) },
            // Two programs, each in both views: the later InstallDate / VersionMinor wins, and its size goes with it.
            [Uninstall + "{0D8A1C6E-3B2F-4E5A-9C7D-1F2E3D4C5B6A}"] = new Dictionary<string, object> { ["DisplayName"] = "Contoso Backup Agent",
                ["DisplayVersion"] = "7.4", ["VersionMajor"] = 7, ["VersionMinor"] = 4, ["InstallDate"] = "20240301", ["EstimatedSize"] = 52000, ["Publisher"] = "" },
            [Uninstall32 + "{0D8A1C6E-3B2F-4E5A-9C7D-1F2E3D4C5B6A}"] = new Dictionary<string, object> { ["DisplayName"] = "Contoso Backup Agent",
                ["DisplayVersion"] = "7.4", ["VersionMajor"] = 7, ["VersionMinor"] = 4, ["InstallDate"] = "20240115", ["EstimatedSize"] = 48000,
                ["Publisher"] = "Contoso Ltd.", ["InstallLocation"] = @"C:\Program Files (x86)\Contoso\Backup\" },
            [Uninstall + "7-Zip"] = new Dictionary<string, object> { ["DisplayName"] = "7-Zip 23.01 (x64)", ["DisplayVersion"] = "23.01",
                ["VersionMajor"] = 23, ["VersionMinor"] = 0, ["InstallDate"] = "20231110", ["EstimatedSize"] = 5637, ["Publisher"] = "Igor Pavlov" },
            [Uninstall32 + "7-Zip"] = new Dictionary<string, object> { ["DisplayName"] = "7-Zip 23.01 (x64)", ["DisplayVersion"] = "23.01",
                ["VersionMajor"] = 23, ["VersionMinor"] = 1, ["InstallDate"] = "20231225", ["EstimatedSize"] = 5800, ["Publisher"] = "Igor Pavlov",
                ["InstallLocation"] = @"C:\Program Files\7-Zip\" },
            [@"SYSTEM\CurrentControlSet\Services\HostFactsTestSvc"] = new Dictionary<string, object> {
                ["ImagePath"] = "/nonexistent/HostFactsTestSvc.exe", ["DisplayName"] = "Host Facts Test Service" },
        };

        readonly List<string> madeKeys = new List<string>();
        readonly string folder = Path.Combine(Path.GetTempPath(), "garnerix-hostfacts-" + Guid.NewGuid().ToString("N"));
        readonly string path = Environment.GetEnvironmentVariable("PATH");

        public HostFactsTests()
        {
            var unused = Setup.InstallFolder;
            foreach (var key in Keys)
            {
                // The highest key that is not there yet is the one to delete afterwards.
                string[] parts = key.Key.Split('\\');
                for (int i = 1; i <= parts.Length; i++)
                {
                    string part = string.Join("\\", parts.Take(i));
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(part))
                        if (k == null) { madeKeys.Add(part); break; }
                }
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key.Key))
                    foreach (var value in key.Value)
                        k.SetValue(value.Key, value.Value);
            }
            // cmd.exe's ver, from the stand-in on PATH, as the installer gives the services.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "ver.txt"), "Microsoft Windows [Version 10.0.17763.5329]\n");
            Environment.SetEnvironmentVariable("WINDOWS_STUB_DATA", folder);
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs/windows")) + ":" + path);
            WriteRepository(Host);
        }

        public void Dispose()
        {
            foreach (string key in madeKeys)
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            Environment.SetEnvironmentVariable("WINDOWS_STUB_DATA", null);
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(folder, true);
        }

        void WriteRepository(string json)
        {
            string file = Path.Combine(folder, "repository.json");
            File.WriteAllText(file, JObject.Parse(json).ToString());
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", file);
        }

        /// <summary>Runs OtherInfo's job as Run calls it and gives the rows it wrote to SCRATCH\TAG.txt.</summary>
        static List<XElement> RunJob(string method, TagName tag)
        {
            string scratch = Path.Combine(LocalStorage.GetScratchFolder(), tag + ".txt");
            File.Delete(scratch);
            MethodInfo job = typeof(SyveVel.OtherInfo).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
            object[] args = job.GetParameters().Length == 4 ? new object[] { tag.ToString(), Now, Prev, CTR } : new object[] { tag.ToString(), Now, CTR };
            job.Invoke(new SyveVel.OtherInfo(), args);
            if (!File.Exists(scratch))
                return new List<XElement>();
            List<XElement> rows = File.ReadAllLines(scratch).Select(XElement.Parse).ToList();
            File.Delete(scratch);
            return rows;
        }

        static string[] Column(List<XElement> rows, string name) => rows.Select(r => (string) r.Attribute(name)).ToArray();

        [Fact]
        public void SystemInfoRowHoldsTheHostFromWmiTheRegistryAndVer()
        {
            XElement row = RunJob("RecordSystemInfo", TagName.SYSTEM_INFO_DATA).Single();

            Assert.Equal(("20240503120000Z", "20240503000000Z"), ((string) row.Attribute("timestamp"), (string) row.Attribute("previous_timestamp")));
            Assert.Equal(("Intel(R) Xeon(R) Gold 6230 CPU @ 2.10GHz", "2.10GHz", "40", "Intel64 Family 6 Model 85 Stepping 7"),
                ((string) row.Attribute("processor"), (string) row.Attribute("processor_clock_rate"),
                 (string) row.Attribute("processor_number_of_logical_processors"), (string) row.Attribute("processor_caption")));
            Assert.Equal(("2933MHz", "Microsoft Windows Server 2019 Datacenter 10.0.17763", "Microsoft Windows Server 2019 Datacenter", "17763", "null"),
                ((string) row.Attribute("memory_bus_clock_rate"), (string) row.Attribute("operating_system_version"), (string) row.Attribute("os_caption"),
                 (string) row.Attribute("os_build_number"), (string) row.Attribute("os_service_pack")));
            Assert.Equal(("20240501083000Z", "20240503125459Z", "Microsoft Windows [Version 10.0.17763.5329]"),
                ((string) row.Attribute("operating_system_last_shutdown_time"), (string) row.Attribute("operating_system_last_boot_up_time"),
                 (string) row.Attribute("os_version_from_cmdline")));
            Assert.Equal(("Dell Inc.", "PowerEdge R640", "WIN-HV01", "corp.example.com", "2", "True"),
                ((string) row.Attribute("system_manufacturer"), (string) row.Attribute("system_model"), (string) row.Attribute("system_name"),
                 (string) row.Attribute("system_domain"), (string) row.Attribute("number_of_chips"), (string) row.Attribute("system_part_of_domain")));
            // CPUID is x86 machine code that is not stood in: its fields stay as the code leaves them.
            Assert.Equal(new[] { "", "", "", "", "" }, new[] { "cpuid0", "cpuid1", "cpuid2", "cpuid4", "processor_brand_string" }.Select(a => (string) row.Attribute(a)));

            // other_info: partitions, boot mode, encryption, volumes, .NET, VM generations, cluster, iSCSI, BIOS,
            // .NET files (none here), previous system key, RAM MB, UUID.
            string[] other = ((string) row.Attribute("other_info")).Split(new[] { "^|" }, StringSplitOptions.None);
            Assert.Equal(13, other.Length);
            Assert.Equal(new[] {
                "C:~Disk #0, Partition #0~basic|D:~Disk #1, Partition #0~dynamic",
                @"EFI~\Device\HarddiskVolume2\EFI\Microsoft\Boot\BCD",
                "C:~1~6|D:~0~0",
                @"C:\~\\?\Volume{1b2c3d4e-0000-0000-0000-100000000000}\~NTFS~OS~True~False~479559725056~301989888000|" +
                @"D:\~\\?\Volume{5f6a7b8c-0000-0000-0000-100000000000}\~ReFS~VMs~False~False~1099511627776~549755813888",
                "3.5.30729.4926|4.8.03761",
                "web01~2~" + Vm1 + "|sql01~1~" + Vm2,
                "Cluster IP Address~WIN-HV01~Address=10.0.0.50~LeaseObtainedTime=|Cluster Name~WIN-HV02",
                "iqn.1991-05.com.microsoft:san01-vms~1~0~D:|iqn.1991-05.com.microsoft:san01-backup~",
                "7XK2Q53~DELL   - 1072009" }, other.Take(9));
            Assert.Equal(("65536", "44454C4C-4200-1035-5280-32314B4FC0B4"), (other[11], other[12]));
        }

        [Fact]
        public void SystemInfoFallsBackToTheRegistryAndTheLocalMachineWhenWmiHasNothing()
        {
            WriteRepository("{}");
            long logLength = new FileInfo(LocalStorage.GetLogFile()).Length;

            XElement row = RunJob("RecordSystemInfo", TagName.SYSTEM_INFO_DATA).Single();

            Assert.Equal(("Intel(R) Xeon(R) CPU E5-2673 v4 @ 2.30GHz", "2.30GHz", "Intel64 Family 6 Model 79 Stepping 1"),
                ((string) row.Attribute("processor"), (string) row.Attribute("processor_clock_rate"), (string) row.Attribute("processor_caption")));
            Assert.Equal(("Contoso", "Virtual Machine"), ((string) row.Attribute("system_manufacturer"), (string) row.Attribute("system_model")));
            Assert.Equal((Environment.MachineName, Environment.UserDomainName, Environment.ProcessorCount.ToString()),
                ((string) row.Attribute("system_name"), (string) row.Attribute("system_domain"), (string) row.Attribute("processor_number_of_logical_processors")));
            Assert.Null(row.Attribute("os_caption"));
            Assert.Equal("Microsoft Windows [Version 10.0.17763.5329]", (string) row.Attribute("os_version_from_cmdline"));
            string[] other = ((string) row.Attribute("other_info")).Split(new[] { "^|" }, StringSplitOptions.None);
            Assert.Equal(new[] { "", @"EFI~\Device\HarddiskVolume2\EFI\Microsoft\Boot\BCD", "", "", "3.5.30729.4926|4.8.03761", "", "", "", "" }, other.Take(9));
            Assert.Equal("", other[12]);

            string log = ReadLogFrom(logLength);
            Assert.Contains("1st method failed to get processor info. Trying 2nd method.", log);
            Assert.Contains("UUID is empty.", log);
        }

        static string ReadLogFrom(long offset)
        {
            using (var stream = new FileStream(LocalStorage.GetLogFile(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void NicInfoHasARowForEachNetworkInterfaceOfTheHost()
        {
            List<XElement> rows = RunJob("RecordNicInfo", TagName.NIC_INFO_DATA);

            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            Assert.Equal(nics.Select(n => n.Name), Column(rows, "name"));
            Assert.Equal(nics.Select(n => n.GetPhysicalAddress().ToString()), Column(rows, "mac"));
            Assert.Equal(nics.Select(n => n.OperationalStatus.ToString()), Column(rows, "status"));
        }

        [Fact]
        public void DiskDriveHasARowForEachWin32DiskDrive()
        {
            List<XElement> rows = RunJob("RecordDiskDrive", TagName.DISKDRIVE_DATA);

            Assert.Equal(new[] { "0", "1" }, Column(rows, "index"));
            Assert.Equal(new[] { "DELL PERC H730P Mini SCSI Disk Device", "MSFT Virtual HD SCSI Disk Device" }, Column(rows, "model"));
            Assert.Equal(new[] { "0064f1a2b3c4d5e6", "" }, Column(rows, "serial_number"));
            Assert.Equal(new[] { "SCSI", "SCSI" }, Column(rows, "interface_type"));
        }

        [Fact]
        public void VhdMappingHasARowForEachVirtualHardDiskWithItsVmAndSizes()
        {
            List<XElement> rows = RunJob("RecordVhdMapping", TagName.VHD_MAPPING_DATA);

            Assert.Equal(new[] { "web01", "sql01" }, Column(rows, "vm_name"));
            Assert.Equal(new[] { @"D:\VMs\web01\web01.vhdx", @"D:\VMs\sql01\sql01.vhd" }, Column(rows, "vhd_file"));
            Assert.Equal(new[] { "21474836480", "274877907456" }, Column(rows, "file_size"));
            Assert.Equal(new[] { "137438953472", "274877906944" }, Column(rows, "max_internal_size"));
            Assert.Equal("Microsoft:" + Vm2 + @"\83F8638B-8DCA-4152-9EDA-2CA8B33039B4\0\0\D", (string) rows[1].Attribute("full_id"));
        }

        [Fact]
        public void MountedStorageImageHasARowForEachImageWithItsVm()
        {
            List<XElement> rows = RunJob("RecordMountedStorageImage", TagName.MOUNTED_STORAGE_IMAGE_DATA);

            Assert.Equal(new[] { "web01", "sql01" }, Column(rows, "vm_name"));
            Assert.Equal(new[] { @"D:\Images\tools.vhdx", @"D:\Images\sql2019.iso" }, Column(rows, "vhd_file"));
            Assert.Equal(@"SCSI\CDROM&VEN_MSFT&PROD_VIRTUAL_DVD-ROM\2&1F4ADFFE&0&000002", (string) rows[1].Attribute("pnp_device_path"));
            Assert.Equal("Microsoft:" + Vm1 + @"\93C4F8FD-B52D-42E0-BF72-1774F954BDCA\D\3", (string) rows[0].Attribute("image_instance_id"));
        }

        [Fact]
        public void MacAddressMappingHasARowForEachVmAdapterWithTheGuestOs()
        {
            List<XElement> rows = RunJob("RecordMacAddressMapping", TagName.MAC_ADDRESS_MAPPING_DATA);

            Assert.Equal(new[] { "web01", "sql01" }, Column(rows, "vm_name"));
            Assert.Equal(new[] { "00155D010A01", "00155D010A02" }, Column(rows, "mac_address"));
            Assert.Equal(new[] { "4A1C2B3D-5E6F-4071-8293-A4B5C6D7E8F9", "0B1C2D3E-4F50-4162-8374-95A6B7C8D9EA" }, Column(rows, "uuid"));
            Assert.Equal(new[] { "Windows Server 2016 Standard", "Windows Server 2012 R2 Standard" }, Column(rows, "os_name"));
        }

        [Fact]
        public void ServicesDataIsOneRowOfWmisServicesAndTheServiceControlManagersWhenWmiHasNone()
        {
            XElement row = RunJob("RecordServicesData", TagName.SERVICES_DATA).Single();
            JArray services = JArray.Parse((string) row.Attribute("data"));
            Assert.Null(row.Attribute("previous_timestamp"));
            Assert.Equal(new[] { "W32Time", "Spooler" }, services.Select(s => (string) s["Name"]));
            Assert.Equal(new[] { @"C:\Windows\system32\svchost.exe", @"C:\Windows\System32\spoolsv.exe" }, services.Select(s => (string) s["ProcessPath"]));
            Assert.Equal(new[] { "Running", "Stopped" }, services.Select(s => (string) s["State"]));

            WriteRepository("{}");
            services = JArray.Parse((string) RunJob("RecordServicesData", TagName.SERVICES_DATA).Single().Attribute("data"));
            JToken registered = services.Single(s => string.Equals((string) s["Name"], "HostFactsTestSvc", StringComparison.OrdinalIgnoreCase));
            Assert.Equal(("Host Facts Test Service", "Stopped"), ((string) registered["DisplayName"], (string) registered["State"]));
        }

        [Fact]
        public void InstalledProgramsHasOneRowPerProgramFromBothViewsKeepingTheNewerInstall()
        {
            List<XElement> rows = RunJob("RecordInstalledPrograms", TagName.INSTALLED_PROGRAMS_DATA)
                .Where(r => ((string) r.Attribute("display_name")).StartsWith("Contoso") || ((string) r.Attribute("display_name")).StartsWith("7-Zip")).ToList();

            Assert.Equal(new[] { "7-Zip 23.01 (x64)", "Contoso Backup Agent" }, Column(rows, "display_name"));
            // 7-Zip: the 32-bit view's entry is newer, so its minor version, date and size win.
            Assert.Equal(new[] { "1", "4" }, Column(rows, "version_minor"));
            Assert.Equal(new[] { "20231225", "20240301" }, Column(rows, "install_date"));
            Assert.Equal(new[] { "5800", "52000" }, Column(rows, "estimated_size"));
            // What one entry lacks comes from the other.
            Assert.Equal(new[] { "Igor Pavlov", "Contoso Ltd." }, Column(rows, "publisher"));
            Assert.Equal(new[] { @"C:\Program Files\7-Zip\", @"C:\Program Files (x86)\Contoso\Backup\" }, Column(rows, "install_location"));
        }
    }
}
