using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace Utility
{
    /// <summary>
    /// Settings shared by the agent, the watchdog and the tools. The values that the installer and the
    /// server decide are read by LoadData from VERSION\Property.xml, SystemKey.xml, AccountId.json and
    /// the Info\Cmd_*.txt files; everything else is fixed here.
    /// </summary>
    public static class Parameters
    {
        // Read by Logger through MultipleFileAccess: these come first, CTR (which logs) after them.
        public static TimeSpan InitialSleepTimeAfterFileConfliction = TimeSpan.FromMilliseconds(50);
        public static TimeSpan MaxSleepTimeAfterFileConfliction = TimeSpan.FromMilliseconds(1600);
        public static CpuTimeReduction CTR_NoSleep = new CpuTimeReduction(TimeSpan.FromDays(3650), TimeSpan.Zero);
        public static CpuTimeReduction CTR_Type2 = new CpuTimeReduction(TimeSpan.FromMilliseconds(5), TimeSpan.FromMilliseconds(100));
        public static CpuTimeReduction CTR_Type3 = new CpuTimeReduction(TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(50));
        public static CpuTimeReduction CTR_Type4 = new CpuTimeReduction(TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(10));
        public static CpuTimeReduction CTR = new CpuTimeReduction();

        public static CultureInfo culture = CultureInfo.InvariantCulture;

        #region intervals and waiting times
        public static TimeSpan InitialDelay = TimeSpan.FromSeconds(10);
        public static TimeSpan AgentExtraTimeForNewSystemKey = TimeSpan.FromSeconds(20);
        public static TimeSpan AgentPcInterval = TimeSpan.FromSeconds(30);
        public static TimeSpan AgentCompileInterval = TimeSpan.FromMinutes(1);
        public static TimeSpan AgentResourceMonitorInterval = TimeSpan.FromMinutes(1);
        public static TimeSpan AgentUpdateSelectiveDcInterval = TimeSpan.FromMinutes(1);
        public static TimeSpan AgentLogPcCategoryNamesInterval = TimeSpan.FromDays(1);
        public static TimeSpan AgentSystemInfoInterval = TimeSpan.FromHours(12);
        public static TimeSpan AgentNicInfoInterval = TimeSpan.FromHours(12);
        public static TimeSpan AgentDiskDriveInterval = TimeSpan.FromHours(12);
        public static TimeSpan AgentVhdMappingInterval = TimeSpan.FromHours(12);
        public static TimeSpan AgentMountedStorageImageInterval = TimeSpan.FromHours(12);
        public static TimeSpan AgentMacAddressMappingInterval = TimeSpan.FromHours(12);
        public static TimeSpan AgentHttpSysInterval = TimeSpan.FromHours(12);
        public static TimeSpan AgentHttpInfoInterval = TimeSpan.FromHours(12);
        public static TimeSpan AgentInstalledProgramsInterval = TimeSpan.FromHours(12);
        public static TimeSpan AgentCloudInfoInterval = TimeSpan.FromHours(12);
        public static TimeSpan AgentServicesDataInterval = TimeSpan.FromHours(12);
        public static TimeSpan AgentOracleDbDataInterval = TimeSpan.FromHours(12);
        public static TimeSpan AgentMsSqlInfoInterval = TimeSpan.FromHours(12);
        public static TimeSpan AgentIisLogInterval = TimeSpan.FromHours(1);
        public static TimeSpan AgentDnsInterval = TimeSpan.FromHours(1);
        public static TimeSpan AgentArpTableInterval = TimeSpan.FromHours(1);
        public static TimeSpan AgentMsSqlDbIoRecordInterval = TimeSpan.FromMinutes(1);
        public static TimeSpan AgentUpdateMsSqlInstances = TimeSpan.FromHours(1);
        public static TimeSpan AgentUpdateMsSqlInstanceHasError = TimeSpan.FromMinutes(10);
        public static TimeSpan AgentConnectionLogInterval = TimeSpan.FromMinutes(1);
        public static TimeSpan AgentScanConnectionInterval = TimeSpan.FromMinutes(1);
        public static TimeSpan AgentDataCollectionStatusInterval = TimeSpan.FromMinutes(1);
        public static TimeSpan CheckMonitorThreadInteral = TimeSpan.FromMinutes(1);
        public static TimeSpan OtherInfoSleepTime = TimeSpan.FromSeconds(1);

        public static TimeSpan WatchdogResourceMonitorInterval = TimeSpan.FromMinutes(1);
        public static TimeSpan WatchdogAgentSleepTime = TimeSpan.FromMinutes(30);
        public static TimeSpan ClearStopCountInterval = TimeSpan.FromHours(1);
        public static TimeSpan WatchdogImmediateLogSendingInterval = TimeSpan.FromMinutes(1);
        public static TimeSpan WatchdogDataSendInterval = TimeSpan.FromMinutes(1);
        public static TimeSpan WatchdogConsecutiveDataSendInterval = TimeSpan.FromSeconds(1);
        public static TimeSpan WatchdogMaxConsecutiveDataSendInterval = TimeSpan.FromMinutes(30);
        public static TimeSpan WatchdogLogCompileInterval = TimeSpan.FromMinutes(10);
        public static TimeSpan WatchdogUpdateHostsFileInterval = TimeSpan.FromHours(1);
        public static TimeSpan WatchdogStatusSendInterval = TimeSpan.FromMinutes(1);

        public static TimeSpan CurlWaitingTime = TimeSpan.FromMinutes(2);
        public static TimeSpan CurlWaitingTime_OFF = TimeSpan.FromSeconds(20);
        public static TimeSpan CurlWaitingTime_FileDownload = TimeSpan.FromMinutes(30);
        public static TimeSpan CurlWaitingTime_FileDownloadType2 = TimeSpan.FromMinutes(60);
        public static TimeSpan WaitingTime_InstallCloudEndureAgent = TimeSpan.FromMinutes(30);
        public static TimeSpan WaitingTime_InstallAsrConfigServer = TimeSpan.FromMinutes(120);
        public static TimeSpan WaitingTime_InstallAsrAgent = TimeSpan.FromMinutes(30);
        public static TimeSpan WaitingTime_RegisterAsrAgent = TimeSpan.FromMinutes(10);
        public static TimeSpan WaitingTime_AsrFileExtration = TimeSpan.FromMinutes(10);
        public static TimeSpan WaitingTime_psModule = TimeSpan.FromMinutes(5);

        public static TimeSpan SleepTime10s = TimeSpan.FromSeconds(10);
        public static TimeSpan SleepTime1m = TimeSpan.FromMinutes(1);
        public static TimeSpan SleepTime_AsynchronousReadType1 = TimeSpan.FromMilliseconds(100);
        public static TimeSpan SleepTime_AsynchronousReadType2 = TimeSpan.FromMilliseconds(500);
        public static int DefaultSleepTime = 1000;
        #endregion

        #region install properties (VERSION\Property.xml), keys and server
        public static string CustomerKey = "";
        public static string SystemKey = "";
        public static string AccountId = "";
        public static string PublicIP = "";
        public static string Version = "";
        public static string ProductCode = "";
        public static string ProductName = "Garnerix Agent";
        public static ProductType ProdType = ProductType.ASSESS;
        public static string ServerIp = "";
        public static string ServerDomainName = "";
        public static string UseProxy = "0";
        public static string HttpsProxy = "";
        public static string ProxyPort = "";
        public static string UseProxyCredential = "0";
        public static string ProxyUserName = "";
        public static SecureString ProxyPassword = new SecureString();
        public static string ProxyAuthenticationMethod = "";
        public static string IsServerCertificateSignedByCA = "1";
        public static string IsProxyCertificateSignedByCA = "1";
        public static string AllowHostsFileUpdate = "0";
        public static string AlwaysTraceAll = "0";
        public static string AlwaysTraceSocket = "0";
        public static string GenerateNewUuid = "0";
        public static string NoUpgrade = "0";
        public static string InstallSqlServerPsModule = "0";
        public static bool IsDebugMsi = false;
        public static bool IsAgentlessDC = false;
        public static bool BackupScratchData = false;
        /// <summary>The domain of the CloudEndure (AWS replication) installer's S3 address (install property cloudendure_s3_domain).</summary>
        public static string CloudEndureS3Domain = "amazonaws.com";
        /// <summary>The address of the cloud's instance metadata service that CloudInfo asks (install property cloud_metadata_address).</summary>
        public static string CloudMetadataAddress = "169.254.169.254";

        public static string GetRegisterURL(string domain) { return "https://" + domain + "/api/register"; }
        public static string GetUploadURL(string domain) { return "https://" + domain + "/api/upload"; }
        public static string GetTestURL(string domain) { return "https://" + domain + "/api/test"; }
        public static string RegisterURL { get { return GetRegisterURL(ServerDomainName); } }
        public static string UploadURL { get { return GetUploadURL(ServerDomainName); } }
        public static string StatusURL { get { return "https://" + ServerDomainName + "/api/status"; } }
        public static string OperationURL { get { return "https://" + ServerDomainName + "/api/operation"; } }
        public static string DownloadURL { get { return "https://" + ServerDomainName + "/api/download"; } }
        public static string ListOfConnectionsURL { get { return "https://" + ServerDomainName + "/api/connections"; } }

        /// <summary>Attempts of the registration that a REGISTER command runs.</summary>
        public enum InitialTask { REGISTER = 3 }
        #endregion

        #region state and tables
        public static bool[] CmdEnabled = new bool[Enum.GetValues(typeof(AllCommand)).Cast<int>().Max() + 1];
        /// <summary>Key = (int)QueryType / FunctionHanging, value = the WMI query hung once and is not used anymore.</summary>
        public static Dictionary<int, bool> FuncHangingOrNotDic
            = Enum.GetValues(typeof(QueryType)).Cast<int>().ToDictionary(i => i, i => false);
        public static Dictionary<string, bool> PcCategoryErrorDic = new Dictionary<string, bool>();
        /// <summary>Key = English counter name, value = other names the counter goes by on localized systems.</summary>
        public static Dictionary<string, List<string>> localizedNamesDic = new Dictionary<string, List<string>>();
        /// <summary>Key = file name prefix in DATA, value = the file type sent with the upload.</summary>
        public static Dictionary<string, FileType> FileTypeDic = new Dictionary<string, FileType>
        {
            { "data", FileType.WindowsData },
            { "log", FileType.WindowsLog },
            { "log-backup", FileType.WindowsLog },
            { "log-msi", FileType.WindowsLog },
            { "log-cloudendure-bin", FileType.WindowsCloudEndureLog },
        };

        public static List<string> hypervCategoryL = new List<string> {
            "Hyper-V Hypervisor Virtual Processor", "Hyper-V Dynamic Memory VM",
            "Hyper-V Virtual Storage Device", "Hyper-V Virtual Network Adapter" };

        public static List<TagName> BasicDataTagNameV = new List<TagName> {
            TagName.PROCESSOR_DATA, TagName.PHYSICALDISK_DATA, TagName.LOGICALDISK_DATA,
            TagName.NETWORKINTERFACE_DATA, TagName.SYSTEM_DATA, TagName.SYSTEM_INFO_DATA, TagName.NIC_INFO_DATA,
            TagName.DISKDRIVE_DATA, TagName.CLOUD_INFO_DATA, TagName.HYPERV_DYNAMIC_MEMORY_VM_DATA,
            TagName.HYPERV_HYPERVISOR_VIRTUAL_PROCESSOR_DATA, TagName.HYPERV_VIRTUAL_STORAGE_DEVICE_DATA,
            TagName.HYPERV_VIRTUAL_NETWORK_ADAPTER_DATA, TagName.VHD_MAPPING_DATA,
            TagName.MOUNTED_STORAGE_IMAGE_DATA, TagName.MAC_ADDRESS_MAPPING_DATA };

        public static List<TagName> ApplicationDataTagNameV = new List<TagName> {
            TagName.PROCESS_DATA, TagName.SMB_SERVER_SHARES_DATA, TagName.MS_SQL_DATABASES_DATA,
            TagName.MS_SQL_DB_IO_DATA, TagName.CONNECTION_DATA, TagName.UDP_ENDPOINT_DATA, TagName.URL_GROUP_DATA,
            TagName.HTTP_DATA, TagName.INSTALLED_PROGRAMS_DATA, TagName.MS_SQL_INFO_DATA, TagName.MS_SQL_INFO_V2_DATA,
            TagName.IIS_LOG_DATA, TagName.DNS_DATA, TagName.ARP_TABLE_DATA, TagName.SERVICES_DATA,
            TagName.ORACLE_DB_DATA };

        /// <summary>Key = W3C field name in an IIS log's #Fields line, value = recorded name.</summary>
        public static Dictionary<string, string> iisLogFieldDic = new[] {
            "date", "time", "s-sitename", "s-computername", "s-ip", "cs-method", "cs-uri-stem", "cs-uri-query",
            "s-port", "cs-username", "c-ip", "cs-version", "cs(User-Agent)", "cs(Referer)", "cs-host",
            "sc-status", "sc-substatus", "sc-win32-status", "sc-bytes", "cs-bytes", "time-taken" }
            .ToDictionary(f => f, f => Regex.Replace(f.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_'));

        private static readonly Dictionary<string, string[]> pcCounterNames = new Dictionary<string, string[]>
        {
            { "Processor", new[] { "% Processor Time", "% User Time", "% Privileged Time", "% Interrupt Time", "% Idle Time", "Interrupts/sec" } },
            { "Memory", new[] { "Available MBytes", "Committed Bytes", "% Committed Bytes In Use", "Pages/sec", "Page Faults/sec", "Cache Bytes", "Pool Nonpaged Bytes" } },
            { "PhysicalDisk", new[] { "% Disk Time", "% Idle Time", "Avg. Disk Queue Length", "Disk Reads/sec", "Disk Writes/sec", "Disk Read Bytes/sec", "Disk Write Bytes/sec", "Avg. Disk sec/Read", "Avg. Disk sec/Write" } },
            { "LogicalDisk", new[] { "% Free Space", "Free Megabytes", "Avg. Disk Queue Length", "Disk Reads/sec", "Disk Writes/sec", "Disk Read Bytes/sec", "Disk Write Bytes/sec" } },
            { "Network Interface", new[] { "Bytes Received/sec", "Bytes Sent/sec", "Bytes Total/sec", "Current Bandwidth", "Packets Received/sec", "Packets Sent/sec", "Output Queue Length" } },
            { "System", new[] { "Processor Queue Length", "Context Switches/sec", "System Calls/sec", "Processes", "Threads", "System Up Time" } },
            { "SMB Server Shares", new[] { "Read Bytes/sec", "Write Bytes/sec", "Data Requests/sec", "Current Open File Count", "Avg. sec/Read", "Avg. sec/Write" } },
            { "SQLServer:Databases", new[] { "Data File(s) Size (KB)", "Log File(s) Size (KB)", "Log File(s) Used Size (KB)", "Active Transactions", "Transactions/sec", "Log Flushes/sec" } },
            { "Hyper-V Hypervisor Virtual Processor", new[] { "% Guest Run Time", "% Hypervisor Run Time", "% Total Run Time" } },
            { "Hyper-V Dynamic Memory VM", new[] { "Physical Memory", "Guest Visible Physical Memory", "Current Pressure", "Average Pressure" } },
            { "Hyper-V Virtual Storage Device", new[] { "Read Bytes/sec", "Write Bytes/sec", "Read Operations/Sec", "Write Operations/Sec", "Error Count", "Queue Length", "Read Count", "Write Count", "Flush Count" } },
            { "Hyper-V Virtual Network Adapter", new[] { "Bytes Received/sec", "Bytes Sent/sec", "Packets Received/sec", "Packets Sent/sec" } },
            { "Process", new[] { "% Processor Time", "Working Set", "Private Bytes", "IO Read Bytes/sec", "IO Write Bytes/sec", "Thread Count", "ID Process" } },
            { "HTTP Service Request Queues", new[] { "Arrival Rate", "CurrentQueueSize", "RejectedRequests" } },
            { "HTTP Service Url Groups", new[] { "Bytes Received Rate", "Bytes Sent Rate", "Bytes Transferred Rate", "CurrentConnections" } },
        };

        /// <summary>
        /// Key = English counter name of the category, value = its field name in the recorded row
        /// ("% Processor Time" = "percent_processor_time", "Disk Reads/sec" = "disk_reads_per_sec").
        /// An SQL Server instance's category (MSSQL$name:Databases) uses the SQLServer:Databases counters.
        /// </summary>
        public static Dictionary<string, string> GetNameMap(string category, CpuTimeReduction CTR)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            string[] names;
            if (!pcCounterNames.TryGetValue(Regex.Replace(category, @"^MSSQL\$[^:]*:", "SQLServer:"), out names))
            {
                return map;
            }
            foreach (string name in names)
            {
                CTR.ReduceCpuTime();
                string field = name.ToLowerInvariant().Replace("%", "percent ").Replace("/sec", " per sec");
                map[name] = Regex.Replace(field, "[^a-z0-9]+", "_").Trim('_');
            }
            return map;
        }
        #endregion

        /// <summary>
        /// Loads what the installer and the watchdog wrote: VERSION\Property.xml (one element a property,
        /// named like CmdLineOption in lower case, with its value in @value), SystemKey.xml, AccountId.json,
        /// and the commands in force (Info\Cmd_NAME.txt holding "1").
        /// </summary>
        public static void LoadData(CpuTimeReduction CTR)
        {
            try
            {
                Dictionary<string, string> p = ReadPropertyFile();
                Func<string, string, string> get = (name, def) => p.TryGetValue(name, out string v) ? v : def;

                CustomerKey = get("customerkey", CustomerKey);
                UseProxy = get("use_proxy", UseProxy);
                HttpsProxy = get("https_proxy", HttpsProxy);
                ProxyPort = get("proxy_port", ProxyPort);
                UseProxyCredential = get("use_proxy_credential", UseProxyCredential);
                ProxyUserName = get("proxy_user_name", ProxyUserName);
                if (p.ContainsKey("proxy_password")) ProxyPassword = SecureStringHelper.GetSecureString(p["proxy_password"]);
                ProxyAuthenticationMethod = get("proxy_authentication_method", ProxyAuthenticationMethod);
                IsServerCertificateSignedByCA = get("is_server_certificate_signed_by_ca", IsServerCertificateSignedByCA);
                IsProxyCertificateSignedByCA = get("is_proxy_certificate_signed_by_ca", IsProxyCertificateSignedByCA);
                NoUpgrade = get("no_upgrade", NoUpgrade);
                AlwaysTraceSocket = get("always_trace_socket", AlwaysTraceSocket);
                AlwaysTraceAll = get("always_trace_all", AlwaysTraceAll);
                ServerIp = get("server_ip", ServerIp);
                ServerDomainName = get("server_domain_name", ServerDomainName);
                GenerateNewUuid = get("generate_new_uuid", GenerateNewUuid);
                AllowHostsFileUpdate = get("allow_hosts_file_update", AllowHostsFileUpdate);
                InstallSqlServerPsModule = get("install_sql_server_ps_module", InstallSqlServerPsModule);
                Version = get("version", Version);
                ProductCode = get("product_code", ProductCode);
                CloudEndureS3Domain = get("cloudendure_s3_domain", CloudEndureS3Domain);
                CloudMetadataAddress = get("cloud_metadata_address", CloudMetadataAddress);
                IsDebugMsi = get("is_debug_msi", "0") == "1";
                IsAgentlessDC = get("is_agentless_dc", "0") == "1";
                string errorMsg = "";
                if (p.ContainsKey("product_type")) ProdType = EnumHelper.GetProductType(p["product_type"], ref errorMsg);

                SystemKey = XmlTemplate.GetSystemKey(LocalStorage.GetSystemKeyFile(), true);
                AccountId = JsonTemplate.GetAccountId(LocalStorage.GetAccountIdFile(), true);

                foreach (AllCommand cmd in Enum.GetValues(typeof(AllCommand)))
                {
                    CTR.ReduceCpuTime();
                    string file = LocalStorage.GetCmdFile(cmd.ToString());
                    CmdEnabled[(int)cmd] = FileHelper.FileExists(file) && MultipleFileAccess.ReadAllText(file).Trim() == "1";
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException)) throw new ThreadInterruptedException();
            }
        }

        private static Dictionary<string, string> ReadPropertyFile()
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            string file = LocalStorage.GetPropertyFile();
            if (!FileHelper.FileExists(file))
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Property file does not exist. File = " + file + ".", "", true);
                return properties;
            }
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(MultipleFileAccess.ReadAllText(file));
            foreach (XmlNode node in xmlDoc.SelectNodes("/properties/*"))
            {
                XmlAttribute value = node.Attributes["value"];
                properties[node.Name.ToLowerInvariant()] = value != null ? value.Value.Trim() : node.InnerText.Trim();
            }
            return properties;
        }
    }
}
