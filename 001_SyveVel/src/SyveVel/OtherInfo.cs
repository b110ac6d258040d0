/*
 * Runs a background thread that periodically gathers host inventory (system and CPU details,
 * network adapters, disks and VHD mappings, HTTP.sys URL groups, IIS sites and logs, the DNS
 * cache, the ARP table, services, installed programs, cloud metadata and database rows) and passes
 * each collected row to FileDbHelper.Record under a tag name. Run keeps one due-time per
 * collector. A collector fires when SelectiveDc enables its tag and its interval has elapsed, and
 * a long pause follows each firing. Shell-based collectors work in two stages: a helper starts
 * cmd.exe and fills a line-buffer field from an asynchronous output handler, then a parser turns
 * that buffer into numbered row dictionaries. The collector and parser methods catch and log their
 * own exceptions, rethrowing only ThreadInterruptedException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Web.Administration;
using Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyveVel
{
    /// <summary>
    /// Worker thread hosted by ThreadBase. Run is the thread body, and stopFlag, inherited from the
    /// base, ends it. All private fields are scratch state shared between a command runner, its
    /// output handler and the matching parser, so those three must run in sequence on this one
    /// thread.
    /// </summary>
    class OtherInfo : ThreadBase
    {
        /// <summary>
        /// Counts the output lines seen by whichever asynchronous reader is active. The netsh and
        /// DNS runners share it, and each runner resets it to 0 before starting its process. The
        /// handlers compare it against the 10000-line cap.
        /// </summary>
        private int lineCount;
        /// <summary>
        /// Gate for AsynchronousReadLine. It is set just before the netsh process starts and
        /// cleared after the grace sleep. A handler invocation that arrives later appends nothing
        /// to netshOutput.
        /// </summary>
        private bool enableAsynchronousRead;
        /// <summary>
        /// Same gate as enableAsynchronousRead, but for the ipconfig DNS-cache reader and the
        /// dnsOutput buffer.
        /// </summary>
        private bool enableAsynchronousRead_dns;
        /// <summary>
        /// Raw stdout lines from "netsh http show servicestate", capped at 10000.
        /// GetNetshInfoFromCmd clears and fills it, and ParseNetshOutput consumes it.
        /// </summary>
        private List<string> netshOutput = new List<string>();
        /// <summary>
        /// Raw stdout lines from "ipconfig /displaydns", capped at 10000. GetDnsInfoFromCmd clears
        /// and fills it, and ParseDnsOutput reads it.
        /// </summary>
        private List<string> dnsOutput = new List<string>();
        /// <summary>
        /// Rows built by ParseNetshOutput, keyed 0, 1, 2 and so on. Each value holds a single
        /// "data" entry of five '|'-joined fields. RecordHttpSys receives it as its AllInfo
        /// argument, so it must be parsed before it is recorded.
        /// </summary>
        Dictionary<int, Dictionary<string, string>> urlGroupInfo = new Dictionary<int, Dictionary<string, string>>();

        /// <summary>
        /// Passes the declaring type's name ("OtherInfo") to ThreadBase, resolved through
        /// reflection instead of a literal.
        /// </summary>
        public OtherInfo()
            : base(MethodBase.GetCurrentMethod().DeclaringType.Name)
        {

        }

        /// <summary>
        /// Thread body. It waits for the startup delay, wipes each tag's scratch file, primes every
        /// due-time, then loops until stopFlag is set or the monitor thread is found stopped.
        /// Collectors are visited in a fixed order on each pass. A pass ends with
        /// OtherInfoSleepTime. An exception escaping a pass is logged and the loop continues,
        /// including an interrupt rethrown by a collector.
        /// </summary>
        protected override void Run()
        {
            // Each *PrevTime holds when its collector last ran. A collector is due once PrevTime +
            // its interval <= currTimestamp. If setup throws before these are assigned, they
            // remain DateTime.MinValue, and every collector is then due on the first pass.
            DateTime currTimestamp = default(DateTime);
            DateTime systemInfoPrevTime = default(DateTime);
            DateTime nicInfoPrevTime = default(DateTime);
            DateTime diskDrivePrevTime = default(DateTime);
            DateTime vhdMappingPrevTime = default(DateTime);
            DateTime mountedStorageImagePrevTime = default(DateTime);
            DateTime macAddressMappingPrevTime = default(DateTime);
            DateTime httpSysPrevTime = default(DateTime);
            DateTime httpInfoPrevTime = default(DateTime);
            DateTime iisLogPrevTime = default(DateTime);
            DateTime installedProgramsPrevTime = default(DateTime);
            DateTime cloudInfoPrevTime = default(DateTime);
            DateTime dnsPrevTime = default(DateTime);
            DateTime arpTablePrevTime = default(DateTime);
            DateTime servicesDataPrevTime = default(DateTime);
            DateTime oracleDbDataPrevTime = default(DateTime);
            DateTime lastThreadCheckTimestamp = default(DateTime);
            DateTime logPcCategoryNamesPrevTime = default(DateTime);
            // True until the first full pass finishes. Start/Done log lines are written for each
            // collector only during that pass. If a pass throws partway, the next pass still
            // counts as first.
            bool isFirstRun = true;
            // Holds the tag of the collector currently running. It is only used as the tag
            // argument and in the first-pass log text.
            string nextTag = "";

            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is started.");
                // Blocks the thread for the combined startup delays before any scratch file is
                // touched or any data is collected.
                Thread.Sleep(Parameters.InitialDelay + Parameters.AgentExtraTimeForNewSystemKey);

                #region Wipe some scratch files
                // Each tag this thread writes has its scratch file wiped once at start, before any
                // Record call. The LogPcCategoryNames step writes no tag and so has no entry here.
                FileDbHelper.WipeScratchFile(TagName.SYSTEM_INFO_DATA.ToString(), Parameters.CTR);
                FileDbHelper.WipeScratchFile(TagName.NIC_INFO_DATA.ToString(), Parameters.CTR);
                FileDbHelper.WipeScratchFile(TagName.DISKDRIVE_DATA.ToString(), Parameters.CTR);
                FileDbHelper.WipeScratchFile(TagName.VHD_MAPPING_DATA.ToString(), Parameters.CTR);
                FileDbHelper.WipeScratchFile(TagName.MOUNTED_STORAGE_IMAGE_DATA.ToString(), Parameters.CTR);
                FileDbHelper.WipeScratchFile(TagName.MAC_ADDRESS_MAPPING_DATA.ToString(), Parameters.CTR);
                FileDbHelper.WipeScratchFile(TagName.URL_GROUP_DATA.ToString(), Parameters.CTR);
                FileDbHelper.WipeScratchFile(TagName.HTTP_DATA.ToString(), Parameters.CTR);
                FileDbHelper.WipeScratchFile(TagName.INSTALLED_PROGRAMS_DATA.ToString(), Parameters.CTR);
                FileDbHelper.WipeScratchFile(TagName.CLOUD_INFO_DATA.ToString(), Parameters.CTR);
                FileDbHelper.WipeScratchFile(TagName.IIS_LOG_DATA.ToString(), Parameters.CTR);
                FileDbHelper.WipeScratchFile(TagName.DNS_DATA.ToString(), Parameters.CTR);
                FileDbHelper.WipeScratchFile(TagName.ARP_TABLE_DATA.ToString(), Parameters.CTR);
                FileDbHelper.WipeScratchFile(TagName.SERVICES_DATA.ToString(), Parameters.CTR);
                FileDbHelper.WipeScratchFile(TagName.ORACLE_DB_DATA.ToString(), Parameters.CTR);
                #endregion

                #region Get the current timestamp
                // Priming each PrevTime as now minus its interval makes every collector due on the
                // first pass. For example, with now = 10:00 and a one-hour interval, PrevTime =
                // 09:00, and 09:00 + 1h <= 10:00 holds.
                currTimestamp = DateTime.UtcNow;
                systemInfoPrevTime = currTimestamp - Parameters.AgentSystemInfoInterval;
                nicInfoPrevTime = currTimestamp - Parameters.AgentNicInfoInterval;
                diskDrivePrevTime = currTimestamp - Parameters.AgentDiskDriveInterval;
                vhdMappingPrevTime = currTimestamp - Parameters.AgentVhdMappingInterval;
                mountedStorageImagePrevTime = currTimestamp - Parameters.AgentMountedStorageImageInterval;
                macAddressMappingPrevTime = currTimestamp - Parameters.AgentMacAddressMappingInterval;
                httpSysPrevTime = currTimestamp - Parameters.AgentHttpSysInterval;
                httpInfoPrevTime = currTimestamp - Parameters.AgentHttpInfoInterval;
                installedProgramsPrevTime = currTimestamp - Parameters.AgentInstalledProgramsInterval;
                cloudInfoPrevTime = currTimestamp - Parameters.AgentCloudInfoInterval;
                iisLogPrevTime = currTimestamp - Parameters.AgentIisLogInterval;
                dnsPrevTime = currTimestamp - Parameters.AgentDnsInterval;
                arpTablePrevTime = currTimestamp - Parameters.AgentArpTableInterval;
                servicesDataPrevTime = currTimestamp - Parameters.AgentServicesDataInterval;
                oracleDbDataPrevTime = currTimestamp - Parameters.AgentOracleDbDataInterval;
                // The monitor check is primed to now, unlike the collectors, so it first runs one
                // CheckMonitorThreadInteral after start and not at once.
                lastThreadCheckTimestamp = currTimestamp;
                logPcCategoryNamesPrevTime = currTimestamp - Parameters.AgentLogPcCategoryNamesInterval;
                #endregion
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
            }

            // Exits only through the break on stopFlag or the break on a stopped monitor thread.
            // Exceptions inside a pass are caught below, and the loop continues.
            while (true)
            {
                try
                {
                    // stopFlag is checked only here at the top of a pass. A stop request made
                    // mid-pass waits for the remaining due collectors and their pauses, unless an
                    // interrupt cuts a sleep short.
                    if (stopFlag)
                        break;

                    // One timestamp per pass. Every collector in the pass uses it both as its
                    // record time and as its new PrevTime, even though earlier collectors may have
                    // slept minutes before a later one starts.
                    currTimestamp = DateTime.UtcNow;

                    #region Check MonitorA thread status
                    // If the monitor thread reports not running, this thread ends too. The check
                    // runs at most once per CheckMonitorThreadInteral.
                    if (lastThreadCheckTimestamp + Parameters.CheckMonitorThreadInteral <= currTimestamp)
                    {
                        if (!SyveVelService.IsMonitorThreadRunning())
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "MonitorA thread is stopped.");
                            break;
                        }

                        lastThreadCheckTimestamp = currTimestamp;
                    }
                    #endregion

                    #region Record SystemInfo
                    // GetStatus reports whether this tag is enabled, and through isStatusChanged
                    // whether that setting flipped since the last query. isActive is not used in
                    // any step of this loop.
                    bool status = SelectiveDc.GetStatus(TagName.SYSTEM_INFO_DATA, out bool isStatusChanged, out bool isActive);
                    // When the enable setting changes, PrevTime is rewound so that PrevTime +
                    // interval == now. A collector that was just enabled then runs in this same
                    // pass, without waiting out the rest of its old interval.
                    if (isStatusChanged)
                        systemInfoPrevTime = currTimestamp - Parameters.AgentSystemInfoInterval;

                    // Runs only if the tag is enabled and a full interval has passed since the
                    // last run. A disabled tag keeps its old PrevTime, but the rewind above makes
                    // it due as soon as it is enabled again.
                    if (status && systemInfoPrevTime + Parameters.AgentSystemInfoInterval <= currTimestamp)
                    {
                        nextTag = TagName.SYSTEM_INFO_DATA.ToString();
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with " + nextTag + ".");

                        // prevTime is the previous run's time, or the primed or rewound value when
                        // there was none. FileDbHelper.Record receives it along with
                        // currTimestamp.
                        RecordSystemInfo(nextTag, currTimestamp, systemInfoPrevTime, Parameters.CTR);
                        Util.CheckMemory("After RecordSystemInfo()");

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with " + nextTag + ".");

                        // Outside debug MSI mode, each collector that actually ran is followed by
                        // a pause of AgentCompileInterval plus two minutes. A pass where several
                        // collectors are due therefore lasts several such pauses before
                        // OtherInfoSleepTime.
                        if (Parameters.IsDebugMsi == false)
                            Thread.Sleep(Parameters.AgentCompileInterval + new TimeSpan(0, 2, 0));

                        // PrevTime is set to the pass's start time, not the time after the pause,
                        // so the pause does not push back the next due time.
                        systemInfoPrevTime = currTimestamp;
                    }
                    #endregion

                    #region Log PC category names
                    // Unlike the collectors, this step is not gated by SelectiveDc and is not
                    // followed by the two-minute pause. It runs purely on
                    // AgentLogPcCategoryNamesInterval.
                    if (logPcCategoryNamesPrevTime + Parameters.AgentLogPcCategoryNamesInterval <= currTimestamp)
                    {
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with LogPcCategoryNames.");

                        LogPcCategoryNames(Parameters.CTR);

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with LogPcCategoryNames.");

                        logPcCategoryNamesPrevTime = currTimestamp;
                    }
                    #endregion

                    #region Record NicInfo
                    status = SelectiveDc.GetStatus(TagName.NIC_INFO_DATA, out isStatusChanged, out isActive);
                    if (isStatusChanged)
                        nicInfoPrevTime = currTimestamp - Parameters.AgentNicInfoInterval;

                    if (status && nicInfoPrevTime + Parameters.AgentNicInfoInterval <= currTimestamp)
                    {
                        nextTag = TagName.NIC_INFO_DATA.ToString();
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with " + nextTag + ".");

                        RecordNicInfo(nextTag, currTimestamp, nicInfoPrevTime, Parameters.CTR);
                        Util.CheckMemory("After RecordNicInfo()");

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with " + nextTag + ".");

                        if (Parameters.IsDebugMsi == false)
                            Thread.Sleep(Parameters.AgentCompileInterval + new TimeSpan(0, 2, 0));

                        nicInfoPrevTime = currTimestamp;
                    }
                    #endregion

                    #region Record DiskDrive
                    status = SelectiveDc.GetStatus(TagName.DISKDRIVE_DATA, out isStatusChanged, out isActive);
                    if (isStatusChanged)
                        diskDrivePrevTime = currTimestamp - Parameters.AgentDiskDriveInterval;

                    if (status && diskDrivePrevTime + Parameters.AgentDiskDriveInterval <= currTimestamp)
                    {
                        nextTag = TagName.DISKDRIVE_DATA.ToString();
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with " + nextTag + ".");

                        RecordDiskDrive(nextTag, currTimestamp, diskDrivePrevTime, Parameters.CTR);
                        Util.CheckMemory("After RecordDiskDrive()");

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with " + nextTag + ".");

                        if (Parameters.IsDebugMsi == false)
                            Thread.Sleep(Parameters.AgentCompileInterval + new TimeSpan(0, 2, 0));

                        diskDrivePrevTime = currTimestamp;
                    }
                    #endregion

                    #region Record VhdMapping
                    status = SelectiveDc.GetStatus(TagName.VHD_MAPPING_DATA, out isStatusChanged, out isActive);
                    if (isStatusChanged)
                        vhdMappingPrevTime = currTimestamp - Parameters.AgentVhdMappingInterval;

                    if (status && vhdMappingPrevTime + Parameters.AgentVhdMappingInterval <= currTimestamp)
                    {
                        nextTag = TagName.VHD_MAPPING_DATA.ToString();
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with " + nextTag + ".");

                        RecordVhdMapping(nextTag, currTimestamp, vhdMappingPrevTime, Parameters.CTR);
                        Util.CheckMemory("After RecordVhdMapping()");

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with " + nextTag + ".");

                        if (Parameters.IsDebugMsi == false)
                            Thread.Sleep(Parameters.AgentCompileInterval + new TimeSpan(0, 2, 0));

                        vhdMappingPrevTime = currTimestamp;
                    }
                    #endregion

                    #region Record MountedStorageImage
                    status = SelectiveDc.GetStatus(TagName.MOUNTED_STORAGE_IMAGE_DATA, out isStatusChanged, out isActive);
                    if (isStatusChanged)
                        mountedStorageImagePrevTime = currTimestamp - Parameters.AgentMountedStorageImageInterval;

                    if (status && mountedStorageImagePrevTime + Parameters.AgentMountedStorageImageInterval <= currTimestamp)
                    {
                        nextTag = TagName.MOUNTED_STORAGE_IMAGE_DATA.ToString();
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with " + nextTag + ".");

                        RecordMountedStorageImage(nextTag, currTimestamp, mountedStorageImagePrevTime, Parameters.CTR);
                        Util.CheckMemory("After RecordMountedStorageImage()");

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with " + nextTag + ".");

                        if (Parameters.IsDebugMsi == false)
                            Thread.Sleep(Parameters.AgentCompileInterval + new TimeSpan(0, 2, 0));

                        mountedStorageImagePrevTime = currTimestamp;
                    }
                    #endregion

                    #region Record MacAddressMapping
                    status = SelectiveDc.GetStatus(TagName.MAC_ADDRESS_MAPPING_DATA, out isStatusChanged, out isActive);
                    if (isStatusChanged)
                        macAddressMappingPrevTime = currTimestamp - Parameters.AgentMacAddressMappingInterval;

                    if (status && macAddressMappingPrevTime + Parameters.AgentMacAddressMappingInterval <= currTimestamp)
                    {
                        nextTag = TagName.MAC_ADDRESS_MAPPING_DATA.ToString();
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with " + nextTag + ".");

                        RecordMacAddressMapping(nextTag, currTimestamp, macAddressMappingPrevTime, Parameters.CTR);
                        Util.CheckMemory("After RecordMacAddressMapping()");

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with " + nextTag + ".");

                        if (Parameters.IsDebugMsi == false)
                            Thread.Sleep(Parameters.AgentCompileInterval + new TimeSpan(0, 2, 0));

                        macAddressMappingPrevTime = currTimestamp;
                    }
                    #endregion

                    #region Record HttpSys
                    // The HTTP.sys step is gated by the URL_GROUP_DATA tag and its own
                    // AgentHttpSysInterval, separate from the IIS site step below.
                    status = SelectiveDc.GetStatus(TagName.URL_GROUP_DATA, out isStatusChanged, out isActive);
                    if (isStatusChanged)
                        httpSysPrevTime = currTimestamp - Parameters.AgentHttpSysInterval;

                    if (status && httpSysPrevTime + Parameters.AgentHttpSysInterval <= currTimestamp)
                    {
                        nextTag = TagName.URL_GROUP_DATA.ToString();
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with " + nextTag + ".");

                        // The next three calls must stay in this order. The first fills
                        // netshOutput, the second rebuilds urlGroupInfo from it, and the third
                        // records urlGroupInfo.
                        GetNetshInfoFromCmd();
                        Util.CheckMemory("After GetNetshInfoFromCmd()");

                        ParseNetshOutput(Parameters.CTR);
                        Util.CheckMemory("After ParseNetshOutput()");

                        RecordHttpSys(nextTag, urlGroupInfo, currTimestamp, httpSysPrevTime, Parameters.CTR);
                        Util.CheckMemory("After RecordHttpSys()");

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with " + nextTag + ".");

                        if (Parameters.IsDebugMsi == false)
                            Thread.Sleep(Parameters.AgentCompileInterval + new TimeSpan(0, 2, 0));

                        httpSysPrevTime = currTimestamp;
                    }
                    #endregion

                    #region Record HttpInfo
                    status = SelectiveDc.GetStatus(TagName.HTTP_DATA, out isStatusChanged, out isActive);
                    if (isStatusChanged)
                        httpInfoPrevTime = currTimestamp - Parameters.AgentHttpInfoInterval;

                    if (status && httpInfoPrevTime + Parameters.AgentHttpInfoInterval <= currTimestamp)
                    {
                        nextTag = TagName.HTTP_DATA.ToString();
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with " + nextTag + ".");

                        RecordHttpInfo(nextTag, currTimestamp, httpInfoPrevTime, Parameters.CTR);
                        Util.CheckMemory("After RecordHttpInfo()");

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with " + nextTag + ".");

                        if (Parameters.IsDebugMsi == false)
                            Thread.Sleep(Parameters.AgentCompileInterval + new TimeSpan(0, 2, 0));

                        httpInfoPrevTime = currTimestamp;
                    }
                    #endregion

                    #region Record CloudInfo
                    status = SelectiveDc.GetStatus(TagName.CLOUD_INFO_DATA, out isStatusChanged, out isActive);
                    if (isStatusChanged)
                        cloudInfoPrevTime = currTimestamp - Parameters.AgentCloudInfoInterval;

                    if (status && cloudInfoPrevTime + Parameters.AgentCloudInfoInterval <= currTimestamp)
                    {
                        nextTag = TagName.CLOUD_INFO_DATA.ToString();
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with " + nextTag + ".");

                        // Cloud info, IIS logs, DNS, the ARP table and services are recorded
                        // without a previous time. Their Record calls pass null for prevTime.
                        RecordCloudInfo(nextTag, currTimestamp, Parameters.CTR);
                        Util.CheckMemory("After RecordCloudInfo()");

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with " + nextTag + ".");

                        if (Parameters.IsDebugMsi == false)
                            Thread.Sleep(Parameters.AgentCompileInterval + new TimeSpan(0, 2, 0));

                        cloudInfoPrevTime = currTimestamp;
                    }
                    #endregion

                    #region Record IisLog
                    status = SelectiveDc.GetStatus(TagName.IIS_LOG_DATA, out isStatusChanged, out isActive);
                    if (isStatusChanged)
                        iisLogPrevTime = currTimestamp - Parameters.AgentIisLogInterval;

                    if (status && iisLogPrevTime + Parameters.AgentIisLogInterval <= currTimestamp)
                    {
                        nextTag = TagName.IIS_LOG_DATA.ToString();
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with " + nextTag + ".");

                        // IIS log and DNS collection receive Parameters.CTR_Type2 instead of
                        // Parameters.CTR, which every other collector here receives.
                        RecordIisLogInfo(nextTag, currTimestamp, Parameters.CTR_Type2);
                        Util.CheckMemory("After RecordIisLogInfo()");

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with " + nextTag + ".");

                        if (Parameters.IsDebugMsi == false)
                            Thread.Sleep(Parameters.AgentCompileInterval + new TimeSpan(0, 2, 0));

                        iisLogPrevTime = currTimestamp;
                    }
                    #endregion

                    #region Record Dns
                    status = SelectiveDc.GetStatus(TagName.DNS_DATA, out isStatusChanged, out isActive);
                    if (isStatusChanged)
                        dnsPrevTime = currTimestamp - Parameters.AgentDnsInterval;

                    if (status && dnsPrevTime + Parameters.AgentDnsInterval <= currTimestamp)
                    {
                        nextTag = TagName.DNS_DATA.ToString();
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with " + nextTag + ".");

                        RecordDnsInfo(nextTag, currTimestamp, Parameters.CTR_Type2);
                        Util.CheckMemory("After RecordDnsInfo()");

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with " + nextTag + ".");

                        if (Parameters.IsDebugMsi == false)
                            Thread.Sleep(Parameters.AgentCompileInterval + new TimeSpan(0, 2, 0));

                        dnsPrevTime = currTimestamp;
                    }
                    #endregion

                    #region Record ArpTable
                    status = SelectiveDc.GetStatus(TagName.ARP_TABLE_DATA, out isStatusChanged, out isActive);
                    if (isStatusChanged)
                        arpTablePrevTime = currTimestamp - Parameters.AgentArpTableInterval;

                    if (status && arpTablePrevTime + Parameters.AgentArpTableInterval <= currTimestamp)
                    {
                        nextTag = TagName.ARP_TABLE_DATA.ToString();
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with " + nextTag + ".");

                        RecordArpTable(nextTag, currTimestamp, Parameters.CTR);
                        Util.CheckMemory("After RecordArpTable()");

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with " + nextTag + ".");

                        if (Parameters.IsDebugMsi == false)
                            Thread.Sleep(Parameters.AgentCompileInterval + new TimeSpan(0, 2, 0));

                        arpTablePrevTime = currTimestamp;
                    }
                    #endregion

                    #region Record ServicesData
                    status = SelectiveDc.GetStatus(TagName.SERVICES_DATA, out isStatusChanged, out isActive);
                    if (isStatusChanged)
                        servicesDataPrevTime = currTimestamp - Parameters.AgentServicesDataInterval;

                    if (status && servicesDataPrevTime + Parameters.AgentServicesDataInterval <= currTimestamp)
                    {
                        nextTag = TagName.SERVICES_DATA.ToString();
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with " + nextTag + ".");

                        RecordServicesData(nextTag, currTimestamp, Parameters.CTR);
                        Util.CheckMemory("After RecordServicesData()");

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with " + nextTag + ".");

                        if (Parameters.IsDebugMsi == false)
                            Thread.Sleep(Parameters.AgentCompileInterval + new TimeSpan(0, 2, 0));

                        servicesDataPrevTime = currTimestamp;
                    }
                    #endregion

                    #region Record InstalledPrograms
                    status = SelectiveDc.GetStatus(TagName.INSTALLED_PROGRAMS_DATA, out isStatusChanged, out isActive);
                    if (isStatusChanged)
                        installedProgramsPrevTime = currTimestamp - Parameters.AgentInstalledProgramsInterval;

                    if (status && installedProgramsPrevTime + Parameters.AgentInstalledProgramsInterval <= currTimestamp)
                    {
                        nextTag = TagName.INSTALLED_PROGRAMS_DATA.ToString();
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with " + nextTag + ".");

                        RecordInstalledPrograms(nextTag, currTimestamp, installedProgramsPrevTime, Parameters.CTR);
                        Util.CheckMemory("After RecordInstalledPrograms()");

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with " + nextTag + ".");

                        if (Parameters.IsDebugMsi == false)
                            Thread.Sleep(Parameters.AgentCompileInterval + new TimeSpan(0, 2, 0));

                        installedProgramsPrevTime = currTimestamp;
                    }
                    #endregion

                    #region Record OracleDbData
                    status = SelectiveDc.GetStatus(TagName.ORACLE_DB_DATA, out isStatusChanged, out isActive);
                    if (isStatusChanged)
                        oracleDbDataPrevTime = currTimestamp - Parameters.AgentOracleDbDataInterval;

                    if (status && oracleDbDataPrevTime + Parameters.AgentOracleDbDataInterval <= currTimestamp)
                    {
                        nextTag = TagName.ORACLE_DB_DATA.ToString();
                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Start with " + nextTag + ".");

                        RecordOracleDbData(nextTag, currTimestamp, oracleDbDataPrevTime, Parameters.CTR);
                        Util.CheckMemory("After RecordOracleDbData()");

                        if (isFirstRun)
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Done with " + nextTag + ".");

                        if (Parameters.IsDebugMsi == false)
                            Thread.Sleep(Parameters.AgentCompileInterval + new TimeSpan(0, 2, 0));

                        oracleDbDataPrevTime = currTimestamp;
                    }
                    #endregion

                    // Cleared only when a pass finishes without an exception, so first-pass
                    // logging repeats after a failed pass.
                    isFirstRun = false;
                    // Idle time between passes. It is added on top of any per-collector pauses
                    // taken during the pass.
                    Thread.Sleep(Parameters.OtherInfoSleepTime);
                }
                catch (Exception e)
                {
                    // A pass that throws is logged and the loop moves straight on to the next pass
                    // without the OtherInfoSleepTime pause. A rethrown ThreadInterruptedException
                    // lands here as well, so an interrupt alone does not end the thread.
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                }
            }

            // Reached after either break. Falling out of Run is what ends the thread.
            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is stopped.");
        }

        /// <summary>
        /// Fetches database rows through OracleDb.GetOracleDbData and records each returned row
        /// separately under the tag. The integer keys of the result are ignored.
        /// </summary>
        private void RecordOracleDbData(string tagName, DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            try
            {
                CTR.ReduceCpuTime();
                OracleDb oracleDb = new OracleDb();
                Dictionary<int, Dictionary<string, string>> allInfo = oracleDb.GetOracleDbData(CTR);

                foreach (var info in allInfo)
                {
                    CTR.ReduceCpuTime();
                    FileDbHelper.Record("", info.Value, tagName, currTime, prevTime, CTR);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                // This interrupt-rethrow pattern appears in every collector. An interrupt is
                // logged here, then a fresh ThreadInterruptedException is thrown to the caller
                // instead of being swallowed. Other exceptions end the method quietly after
                // logging.
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// State machine over netshOutput that rebuilds urlGroupInfo. Session ID and version
        /// persist across groups. A group's ID, request queue name and HTTP URLs accumulate until a
        /// blank line or the next "URL group ID:" line. At that boundary, one row per URL is
        /// emitted, but only if ID, queue and at least one URL are all present.
        /// </summary>
        private void ParseNetshOutput(CpuTimeReduction CTR)
        {
            try
            {
                // Cleared first, so that an empty netsh capture leaves no rows from the previous
                // run for RecordHttpSys.
                urlGroupInfo.Clear();
                if (netshOutput.Count == 0)
                    return;

                int num = 0;
                string serverSessionID = "";
                string version = "";
                string urlGroupId = "";
                string requestQueueName = "";
                List<string> urlList = new List<string>();
                List<string> tokens = new List<string>();

                foreach (var line in netshOutput)
                {
                    CTR.ReduceCpuTime();
                    tokens = Parser.GetToken(line);

                    // A line whose tokens start with Server, session, ID: sets the session ID from
                    // its fourth token. The value then applies to every later group until another
                    // such line appears.
                    if (tokens.Count >= 4 && tokens[0] == "Server" && tokens[1] == "session" && tokens[2] == "ID:")
                        serverSessionID = tokens[3];

                    if (tokens.Count >= 2 && tokens[0] == "Version:")
                        version = tokens[1];

                    // The line must have a fourth token after "Request queue name:". The name is
                    // then taken as all text after that label and trimmed, so names containing
                    // spaces stay whole, unlike the single-token ID fields.
                    if (tokens.Count >= 4 && tokens[0] == "Request" && tokens[1] == "queue" && tokens[2] == "name:")
                    {
                        Regex myRegex = new Regex("Request queue name:");
                        string[] tempTokens = myRegex.Split(line);

                        // If the label text does not split the raw line in two, requestQueueName
                        // keeps its previous value.
                        if (tempTokens.Length >= 2)
                            requestQueueName = tempTokens[1].Trim();
                    }

                    if (tokens.Count >= 1 && tokens[0].Length >= 4 && tokens[0].Substring(0, 4) == "HTTP")
                        urlList.Add(tokens[0]);

                    CTR.ReduceCpuTime();
                    // Group boundary. It applies to an empty token list (blank line) or to a new
                    // group header with at least four tokens.
                    if (tokens.Count == 0 || (tokens.Count >= 4 && tokens[0] == "URL" && tokens[1] == "group" && tokens[2] == "ID:"))
                    {
                        // All three parts must be set before rows are emitted. A group that lacks
                        // a queue name or URLs emits nothing at this boundary, and its collected
                        // values carry forward.
                        if (urlGroupId != "" && requestQueueName != "" && urlList.Count != 0)
                        {
                            foreach (var url in urlList)
                            {
                                CTR.ReduceCpuTime();
                                Dictionary<string, string> tempData = new Dictionary<string, string>();
                                tempData.Add("data", serverSessionID + "|" + version + "|" + urlGroupId + "|" + requestQueueName + "|" + url);
                                // Example: session "S", version "2.0", group "G" and queue "Q"
                                // with URLs u1 and u2 produce rows num and num+1, with data
                                // "S|2.0|G|Q|u1" and "S|2.0|G|Q|u2".
                                urlGroupInfo.Add(num++, tempData);
                            }

                            // Only the per-group parts are reset. serverSessionID and version stay
                            // for the groups that follow.
                            urlGroupId = "";
                            requestQueueName = "";
                            urlList.Clear();
                        }

                        // On a header line, the fourth token becomes the new group ID. A blank
                        // line leaves urlGroupId empty after a flush.
                        if (tokens.Count != 0)
                            urlGroupId = tokens[3];
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Runs "netsh http show servicestate" through cmd.exe and collects stdout into netshOutput
        /// via AsynchronousReadLine. It waits up to 20 seconds, kills a process that is still
        /// running, then allows a grace period for late output events before closing the gate.
        /// </summary>
        private void GetNetshInfoFromCmd()
        {
            try
            {
                // Resets the shared line counter before the process starts. The handler compares
                // against this value, so a leftover count from the DNS runner would cut the
                // capture short.
                lineCount = 0;
                using (Process Pro = new Process())
                {
                    Pro.StartInfo.FileName = "cmd.exe";
                    Pro.StartInfo.Arguments = "/C netsh http show servicestate";
                    Pro.StartInfo.RedirectStandardOutput = true;
                    Pro.StartInfo.RedirectStandardError = true;
                    Pro.StartInfo.UseShellExecute = false;
                    Pro.StartInfo.CreateNoWindow = true;
                    Pro.StartInfo.Verb = "runas";

                    // Emptied before the handler is attached and the process starts, so the buffer
                    // holds only this run's output.
                    netshOutput.Clear();

                    Pro.OutputDataReceived += new DataReceivedEventHandler(AsynchronousReadLine);

                    // Opened before Start so that the first lines the handler receives are kept.
                    enableAsynchronousRead = true;

                    Pro.Start();
                    Pro.BeginOutputReadLine();
                    // Waits up to 20000 ms. On timeout, HasExited is false, and the process is
                    // killed below.
                    Pro.WaitForExit(20000);

                    if (!Pro.HasExited)
                        ProcessHelper.KillProcess(Pro, "netsh");

                    // Output events are raised on other threads and can still arrive after exit or
                    // kill. This pause gives them time to append before the gate is closed.
                    Thread.Sleep(Parameters.SleepTime_AsynchronousReadType2);

                    // Closing the gate before detaching means any event that still fires is
                    // ignored instead of appended while the parser reads the list.
                    enableAsynchronousRead = false;
                    // Delegates built from the same instance method compare equal, so removing a
                    // new delegate detaches the one added earlier.
                    Pro.OutputDataReceived -= new DataReceivedEventHandler(AsynchronousReadLine);

                    // A count above 10000 means the handler hit the cap and killed netsh, so the
                    // captured output is truncated. Only a log line marks this; parsing proceeds
                    // with what was kept.
                    if (lineCount > 10000)
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), string.Format("Too many lines. Threshold = {0}.", 10000));
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Same pattern as GetNetshInfoFromCmd, but it runs "ipconfig /displaydns", fills dnsOutput
        /// through AsynchronousReadLine_dns, waits up to 40 seconds, and redirects only stdout.
        /// </summary>
        private void GetDnsInfoFromCmd()
        {
            try
            {
                lineCount = 0;
                using (Process Pro = new Process())
                {
                    Pro.StartInfo.FileName = "cmd.exe";
                    Pro.StartInfo.Arguments = "/C ipconfig /displaydns";
                    Pro.StartInfo.RedirectStandardOutput = true;
                    Pro.StartInfo.UseShellExecute = false;
                    Pro.StartInfo.CreateNoWindow = true;
                    Pro.StartInfo.Verb = "runas";

                    dnsOutput.Clear();

                    Pro.OutputDataReceived += new DataReceivedEventHandler(AsynchronousReadLine_dns);

                    enableAsynchronousRead_dns = true;

                    Pro.Start();
                    Pro.BeginOutputReadLine();
                    Pro.WaitForExit(40000);

                    if (!Pro.HasExited)
                        ProcessHelper.KillProcess(Pro, "ipconfig");

                    Thread.Sleep(Parameters.SleepTime_AsynchronousReadType2);

                    enableAsynchronousRead_dns = false;
                    Pro.OutputDataReceived -= new DataReceivedEventHandler(AsynchronousReadLine_dns);

                    if (lineCount > 10000)
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), string.Format("Too many lines. Threshold = {0}.", 10000));
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        private void AsynchronousReadLine(object sendingProcess, DataReceivedEventArgs outLine)
        {
            // Called on each handler invocation before the null and gate checks, so it also runs
            // for ignored lines.
            Parameters.CTR_Type4.ReduceCpuTime();
            if (outLine.Data != null && enableAsynchronousRead == true)
            {
                lineCount++;
                if (lineCount <= 10000)
                {
                    netshOutput.Add(outLine.Data);
                }
                else
                {
                    enableAsynchronousRead = false;
                    ProcessHelper.KillProcess((Process)sendingProcess, "Asynchronous Netsh");
                }
            }
        }

        /// <summary>
        /// DNS counterpart of AsynchronousReadLine. It has the same 10000-line cap and kill
        /// behaviour, but uses dnsOutput and enableAsynchronousRead_dns.
        /// </summary>
        private void AsynchronousReadLine_dns(object sendingProcess, DataReceivedEventArgs outLine)
        {
            Parameters.CTR_Type4.ReduceCpuTime();
            if (outLine.Data != null && enableAsynchronousRead_dns == true)
            {
                lineCount++;
                if (lineCount <= 10000)
                {
                    dnsOutput.Add(outLine.Data);
                }
                else
                {
                    enableAsynchronousRead_dns = false;
                    ProcessHelper.KillProcess((Process)sendingProcess, "Asynchronous DNS");
                }
            }
        }

        /// <summary>
        /// Builds one system-info row. It starts from Wmi.GetSystemInfo, then adds cloud instance
        /// type, CPUID strings, processor brand, UTC offset and agent version. It fills missing WMI
        /// fields from the registry or Environment, and appends a composite "other_info" string.
        /// The row is recorded once.
        /// </summary>
        private void RecordSystemInfo(string tagName, DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            try
            {
                CTR.ReduceCpuTime();
                // The WMI dictionary is the base row. The later assignments use the indexer, so
                // they add or overwrite keys rather than throwing on duplicates.
                Dictionary<string, string> systemInfo = Wmi.GetSystemInfo(true, new ManagementScope(), CTR);

                CloudInfo cloudInfo = new CloudInfo();
                cloudInfo.GetAnyCloudInfo(CTR);
                // Only the instance type from the cloud lookup is stored in this row. The full
                // cloud record is made separately by RecordCloudInfo.
                systemInfo["instance_type"] = cloudInfo.instanceType;

                // CPUID leaves 0, 1 and 2 are read with subleaf 0, each stored as returned by
                // CpuID.GetCpuID.
                systemInfo["cpuid0"] = CpuID.GetCpuID(0x0, 0x0, CTR);
                systemInfo["cpuid1"] = CpuID.GetCpuID(0x1, 0x0, CTR);
                systemInfo["cpuid2"] = CpuID.GetCpuID(0x2, 0x0, CTR);

                string cpuid4 = "";
                // Leaf 4 is read for subleaves 0 to 9. The loop stops at the first result whose
                // second character is '0'. Example: if subleaves 0 to 2 pass and subleaf 3 has '0'
                // there, cpuid4 = "s0|s1|s2". If subleaf 0 stops it, cpuid4 stays "".
                for (uint i = 0; i < 10; i++)
                {
                    CTR.ReduceCpuTime();
                    string tempStr = CpuID.GetCpuID(0x4, i, CTR);
                    if (tempStr.Length >= 2 && tempStr[1] == '0')
                        break;

                    if (cpuid4 == "")
                        cpuid4 = tempStr;
                    else
                        cpuid4 = cpuid4 + "|" + tempStr;
                }
                systemInfo["cpuid4"] = cpuid4;

                systemInfo["processor_brand_string"] = CpuID.GetProcessorBrandString(CTR);
                // The format depends on the offset's minutes component. For +09:00, Minutes is 0,
                // so "zz" gives "+09". For +05:30, Minutes is 30, so "zzz" gives "+05:30".
                // Negative half-hour offsets have nonzero Minutes and also use "zzz".
                systemInfo["utc_offset"] = DateTime.Now.ToString(TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).Minutes == 0 ? "zz" : "zzz");
                systemInfo["agent_version"] = Parameters.Version;

                CTR.ReduceCpuTime();
                string tempValue;
                // A missing key, the literal text "null" and the empty string all count as absent.
                // This same three-way test guards each fallback below, except the
                // logical-processor count, which treats "0" as absent instead of "null".
                if (!systemInfo.TryGetValue("processor", out tempValue) || tempValue == "null" || tempValue == "")
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "1st method failed to get processor info. Trying 2nd method.");
                    string result = RegistryHelper.GetSystemInfo(SystemInfoElement.processor);
                    systemInfo["processor"] = result;

                    // The clock rate is derived only when the registry string has exactly one '@'.
                    // For "Model X @ 2.40GHz", tokens[1] is " 2.40GHz", and removing spaces stores
                    // "2.40GHz". Zero or several '@' leave processor_clock_rate unchanged.
                    string[] tokens = result.Split('@');
                    if (tokens.Length == 2)
                        systemInfo["processor_clock_rate"] = tokens[1].Replace(" ", "");

                    if (result == "")
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "2nd method failed to get processor info.");
                }

                if (!systemInfo.TryGetValue("system_manufacturer", out tempValue) || tempValue == "null" || tempValue == "")
                    systemInfo["system_manufacturer"] = RegistryHelper.GetSystemInfo(SystemInfoElement.systemManufacturer);

                CTR.ReduceCpuTime();
                if (!systemInfo.TryGetValue("system_model", out tempValue) || tempValue == "null" || tempValue == "")
                    systemInfo["system_model"] = RegistryHelper.GetSystemInfo(SystemInfoElement.systemModel);

                if (!systemInfo.TryGetValue("processor_caption", out tempValue) || tempValue == "null" || tempValue == "")
                    systemInfo["processor_caption"] = RegistryHelper.GetSystemInfo(SystemInfoElement.processorCaption);

                CTR.ReduceCpuTime();
                if (!systemInfo.TryGetValue("system_name", out tempValue) || tempValue == "null" || tempValue == "")
                    systemInfo["system_name"] = Environment.MachineName;

                if (!systemInfo.TryGetValue("system_domain", out tempValue) || tempValue == "null" || tempValue == "")
                    systemInfo["system_domain"] = Environment.UserDomainName;

                // This fallback is taken only when the key is absent, empty or "0".
                // Environment.ProcessorCount then supplies the value.
                if (!systemInfo.TryGetValue("processor_number_of_logical_processors", out tempValue) || tempValue == "0" || tempValue == "")
                    systemInfo["processor_number_of_logical_processors"] = Environment.ProcessorCount.ToString();

                // The partition-to-logical-disk map is computed once and passed to both the
                // disk-type query and the iSCSI query, which need it.
                Dictionary<string, string> partitionToLogicalDisk = Wmi.GetPartitionToLogicalDisk(new ManagementScope(), CTR);
                string otherInfo = Wmi.GetDynamicOrBasicDisks(new ManagementScope(), partitionToLogicalDisk, CTR);
                // other_info is a positional list joined by "^|". The order is: disk type, boot
                // mode, volume encryption, volume info, .NET versions ('|'-joined), VM generation,
                // cluster resources, iSCSI initiator, BIOS, file .NET version, previous system
                // key, memory size, UUID. Readers depend on these positions, so new fields belong
                // at the end.
                otherInfo += "^|" + RegistryHelper.GetBootMode();
                otherInfo += "^|" + Wmi.GetVolumeEncryptionInfo(new ManagementScope(), CTR);
                otherInfo += "^|" + Wmi.GetVolumeInfo(new ManagementScope(), CTR);
                otherInfo += "^|" + Util.GetList(RegistryHelper.GetDotNetVersion(CTR), "|", CTR);
                otherInfo += "^|" + Wmi.GetVmGenerationInfo(new ManagementScope(), CTR);
                otherInfo += "^|" + Wmi.GetClusterResource(new ManagementScope(), CTR);
                otherInfo += "^|" + Wmi.GetiScsiInitiatorInfo(new ManagementScope(), partitionToLogicalDisk, CTR);
                otherInfo += "^|" + Wmi.GetBiosInfo(new ManagementScope(), CTR);
                otherInfo += "^|" + RegistryHelper.GetFileDotNetVersion(CTR);

                // The separator is always written, so the previous-key slot exists even when it is
                // empty, and later positions stay fixed.
                otherInfo += "^|";
                string previousSystemKey = XmlTemplate.GetSystemKey(LocalStorage.GetPreviousSystemKeyFile(), false);
                string currentSystemKey = XmlTemplate.GetSystemKey(LocalStorage.GetSystemKeyFile(), true);
                // The previous key is written only when both keys are known and differ. Equal or
                // missing keys leave the slot empty.
                if (previousSystemKey != "" && currentSystemKey != "" && previousSystemKey != currentSystemKey)
                    otherInfo += previousSystemKey;

                // Divided by 1024 twice with integer division. For example, 8589934592 becomes
                // 8192.
                otherInfo += "^|" + (Wmi.GetTotalPhysicalMemory(true, new ManagementScope()) / 1024 / 1024).ToString();

                string cpuId = "";
                string sn = "";
                // GetUuid also writes sn and cpuId through ref parameters, but only the returned
                // UUID is appended here.
                string uuid = Wmi.GetUuid(new ManagementScope(), ref sn, CTR, ref cpuId);

                otherInfo += "^|" + uuid;

                // otherInfo already contains the separators at this point, so this test passes and
                // other_info is set on every successful run.
                if (otherInfo != "")
                    systemInfo["other_info"] = otherInfo;

                FileDbHelper.Record("", systemInfo, tagName, currTime, prevTime, CTR);
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Records one row per network adapter, using NetworkInterface first. The WMI list is read
        /// only when that first pass throws. In that case, any adapter whose MAC was already
        /// recorded before the failure is skipped. A null adapter array or a completed first pass
        /// returns without touching WMI.
        /// </summary>
        private void RecordNicInfo(string tagName, DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            try
            {
                CTR.ReduceCpuTime();
                // Holds the MAC of each row recorded by the first pass, so the WMI fallback can
                // skip those adapters after a mid-loop failure.
                HashSet<string> recordedMacs = new HashSet<string>();
                try
                {
                    // This inner try is what routes to the WMI fallback. A normal finish returns
                    // early, and only an exception falls through to the code after it.
                    NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                    if (networkInterfaces == null)
                        return;

                    foreach (NetworkInterface networkInterface in networkInterfaces)
                    {
                        CTR.ReduceCpuTime();
                        // Each adapter is followed by a DefaultSleepTime pause before its row is
                        // built.
                        Thread.Sleep(Parameters.DefaultSleepTime);
                        Dictionary<string, string> info = new Dictionary<string, string>();

                        info["name"] = networkInterface.Name;
                        info["description"] = networkInterface.Description;
                        info["type"] = networkInterface.NetworkInterfaceType.ToString();

                        // PhysicalAddress.ToString gives hex digits with no separators, for
                        // example "001122AABBCC". An adapter with no address object gets "", so
                        // the info["mac"] lookup below always finds a key.
                        PhysicalAddress phyAddr = networkInterface.GetPhysicalAddress();
                        if (phyAddr == null)
                            info["mac"] = "";
                        else
                            info["mac"] = phyAddr.ToString();

                        info["status"] = networkInterface.OperationalStatus.ToString();

                        CTR.ReduceCpuTime();
                        IPInterfaceProperties ipInterfaceProperties = networkInterface.GetIPProperties();
                        if (ipInterfaceProperties != null)
                        {
                            if (ipInterfaceProperties.UnicastAddresses != null)
                            {
                                string ipv4 = "";
                                string ipv6 = "";
                                string ipv4Mask = "";
                                // If an adapter has several unicast addresses, the last IPv4 one
                                // and the last non-IPv4 one win. Only that IPv4 address's mask is
                                // kept. The ipv4, ipv6 and ipv4_mask keys exist only when the
                                // collection is non-null.
                                foreach (UnicastIPAddressInformation unicastIPAddressInformation in ipInterfaceProperties.UnicastAddresses)
                                {
                                    CTR.ReduceCpuTime();
                                    if (unicastIPAddressInformation != null && unicastIPAddressInformation.Address != null)
                                    {
                                        if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                                        {
                                            ipv4 = unicastIPAddressInformation.Address.ToString();
                                            if (unicastIPAddressInformation.IPv4Mask != null)
                                                ipv4Mask = unicastIPAddressInformation.IPv4Mask.ToString();
                                        }
                                        else
                                        {
                                            ipv6 = unicastIPAddressInformation.Address.ToString();
                                        }
                                    }
                                }
                                info.Add("ipv4", ipv4);
                                info.Add("ipv6", ipv6);
                                info.Add("ipv4_mask", ipv4Mask);
                            }

                            if (ipInterfaceProperties.DhcpServerAddresses != null)
                            {
                                string dhcpIpv4 = "";
                                foreach (IPAddress ipAddress in ipInterfaceProperties.DhcpServerAddresses)
                                {
                                    CTR.ReduceCpuTime();
                                    if (ipAddress != null && ipAddress.AddressFamily == AddressFamily.InterNetwork)
                                        dhcpIpv4 = ipAddress.ToString();
                                }
                                info.Add("dhcp_ipv4", dhcpIpv4);
                            }

                            if (ipInterfaceProperties.GatewayAddresses != null)
                            {
                                string gatewayIpv4 = "";
                                foreach (GatewayIPAddressInformation gatewayIp in ipInterfaceProperties.GatewayAddresses)
                                {
                                    CTR.ReduceCpuTime();
                                    if (gatewayIp != null && gatewayIp.Address.AddressFamily == AddressFamily.InterNetwork)
                                        gatewayIpv4 = gatewayIp.Address.ToString();
                                }
                                info.Add("gateway_ipv4", gatewayIpv4);
                            }

                            if (ipInterfaceProperties.DnsAddresses != null)
                            {
                                string dnsIpv4 = "";
                                string dnsIpv6 = "";
                                foreach (IPAddress ipAddress in ipInterfaceProperties.DnsAddresses)
                                {
                                    CTR.ReduceCpuTime();
                                    if (ipAddress != null)
                                    {
                                        if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                                        {
                                            if (dnsIpv4 == "")
                                                dnsIpv4 = ipAddress.ToString();
                                            else
                                                dnsIpv4 = dnsIpv4 + "," + ipAddress.ToString();
                                        }
                                        else
                                        {
                                            if (dnsIpv6 == "")
                                                dnsIpv6 = ipAddress.ToString();
                                            else
                                                dnsIpv6 = dnsIpv6 + "," + ipAddress.ToString();
                                        }
                                    }
                                }
                                info.Add("dns_ipv4", dnsIpv4);
                                info.Add("dns_ipv6", dnsIpv6);
                            }

                            // interface_index comes from the IPv4 properties. When those are null,
                            // the row has no interface_index key.
                            IPv4InterfaceProperties ipProperties = ipInterfaceProperties.GetIPv4Properties();
                            if (ipProperties != null)
                                info.Add("interface_index", ipProperties.Index.ToString());
                        }
                        CTR.ReduceCpuTime();

                        // The MAC is added to recordedMacs only after Record returns, so an
                        // adapter whose own Record call throws is not treated as recorded.
                        FileDbHelper.Record("", info, tagName, currTime, prevTime, CTR);
                        recordedMacs.Add(info["mac"]);
                    }
                    // A completed first pass returns here, so the WMI query below runs only after
                    // an exception.
                    return;
                }
                catch (Exception e)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                    if (e.GetType() == typeof(ThreadInterruptedException))
                        throw new ThreadInterruptedException();
                }

                // WMI fallback. It records each adapter row unless its "mac" value matches one
                // already recorded above. A row without a "mac" key is always recorded.
                foreach (var networkInterface in Wmi.GetNicInfo(new ManagementScope(), CTR).Values)
                {
                    CTR.ReduceCpuTime();
                    string mac;
                    if (networkInterface.TryGetValue("mac", out mac) && recordedMacs.Contains(mac)) continue; // recorded above
                    FileDbHelper.Record("", networkInterface, tagName, currTime, prevTime, CTR);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Records every disk-drive row from WMI as its own record, ignoring the dictionary keys.
        /// The VHD, mounted-image and MAC-mapping collectors below follow the same shape.
        /// </summary>
        private void RecordDiskDrive(string tagName, DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            try
            {
                CTR.ReduceCpuTime();
                foreach (var info in Wmi.GetDiskDrive(new ManagementScope(), CTR).Values)
                {
                    CTR.ReduceCpuTime();
                    FileDbHelper.Record("", info, tagName, currTime, prevTime, CTR);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Records each VHD mapping row returned by Wmi.GetVhdMapping, one Record call per row.
        /// </summary>
        private void RecordVhdMapping(string tagName, DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            try
            {
                CTR.ReduceCpuTime();
                foreach (var info in Wmi.GetVhdMapping(new ManagementScope(), CTR).Values)
                {
                    CTR.ReduceCpuTime();
                    FileDbHelper.Record("", info, tagName, currTime, prevTime, CTR);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Records each mounted storage image row returned by Wmi.GetMountedStorageImage, one
        /// Record call per row.
        /// </summary>
        private void RecordMountedStorageImage(string tagName, DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            try
            {
                CTR.ReduceCpuTime();
                foreach (var info in Wmi.GetMountedStorageImage(new ManagementScope(), CTR).Values)
                {
                    CTR.ReduceCpuTime();
                    FileDbHelper.Record("", info, tagName, currTime, prevTime, CTR);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Records each MAC address mapping row returned by Wmi.GetMacAddressMapping, one Record
        /// call per row.
        /// </summary>
        private void RecordMacAddressMapping(string tagName, DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            try
            {
                CTR.ReduceCpuTime();
                foreach (var info in Wmi.GetMacAddressMapping(new ManagementScope(), CTR).Values)
                {
                    CTR.ReduceCpuTime();
                    FileDbHelper.Record("", info, tagName, currTime, prevTime, CTR);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Records the rows prepared by ParseNetshOutput. Run passes the urlGroupInfo field as
        /// AllInfo, so the output is only as fresh as the last parse.
        /// </summary>
        private void RecordHttpSys(string tagName, Dictionary<int, Dictionary<string, string>> AllInfo, DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            try
            {
                CTR.ReduceCpuTime();
                foreach (var info in AllInfo.Values)
                {
                    CTR.ReduceCpuTime();
                    FileDbHelper.Record("", info, tagName, currTime, prevTime, CTR);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Builds IIS web-application rows from the site list for the detected IIS major version.
        /// Version 6 reads the WMI metabase provider, later versions use ServerManager, and lower
        /// or unknown versions record nothing. Each row is twelve '|'-joined fields: site, port,
        /// app path, pool, physical path, assembly file, description, product, company, IP, host
        /// and raw binding.
        /// </summary>
        private void RecordHttpInfo(string tagName, DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            try
            {
                int major = RegistryHelper.GetIisMajorVersion();
                CTR.ReduceCpuTime();
                List<WebSiteInfo> webSiteInfoList = new List<WebSiteInfo>();

                if (major == 6)
                    webSiteInfoList = GetWebSiteInfoByWMI(CTR);
                else if (major > 6)
                    webSiteInfoList = GetWebSiteInfoByServerMgr(CTR);
                else
                    return;

                foreach (WebSiteInfo webSite in webSiteInfoList)
                {
                    CTR.ReduceCpuTime();
                    // Entries with an empty physical path produce no rows.
                    if (webSite.physicalPath != "")
                    {
                        string assemblyName = "";
                        // The assembly name comes from the Inherits attribute in Global.asax. If
                        // the file is absent or the attribute is missing, assemblyName stays ""
                        // and the bin folder is scanned instead.
                        string globalAsaxPath = Path.Combine(webSite.physicalPath, "Global.asax");
                        if (FileHelper.FileExists(globalAsaxPath))
                        {
                            Match match = Regex.Match(MultipleFileAccess.ReadAllText(globalAsaxPath), "Inherits=[\"]([^\"]+)[\"]");
                            CTR.ReduceCpuTime();
                            if (match.Success)
                            {
                                // The last dotted segment is treated as the class name and
                                // dropped. For Inherits="A.B.Global", the tokens are A, B and
                                // Global, giving "A.B.dll". A value with no dot yields one token,
                                // so assemblyName stays "".
                                string[] tempTokens = Regex.Split(match.Groups[1].Value, "\\.");
                                if (tempTokens.Length >= 2)
                                {
                                    assemblyName = tempTokens[0];
                                    for (int i = 1; i < tempTokens.Length - 1; i++)
                                    {
                                        CTR.ReduceCpuTime();
                                        assemblyName = assemblyName + "." + tempTokens[i];
                                    }
                                    assemblyName = assemblyName + ".dll";
                                }
                            }
                        }

                        CTR.ReduceCpuTime();
                        // When Global.asax names an assembly, only that DLL in bin is recorded,
                        // and nothing is recorded if that DLL file does not exist.
                        if (assemblyName != "")
                        {
                            // The path is built by string concatenation, not Path.Combine, so a
                            // physicalPath that ends in a backslash yields a doubled separator.
                            string dllFullPath = webSite.physicalPath + "\\bin\\" + assemblyName;
                            if (FileHelper.FileExists(dllFullPath))
                            {
                                VersionInfo info = new VersionInfo();
                                ConnectionLogger.GetVersionInfo(dllFullPath, ref info);

                                CTR.ReduceCpuTime();
                                string value = webSite.siteName +
                                               "|" + webSite.port +
                                               "|" + webSite.applicationPath +
                                               "|" + webSite.applicationPool +
                                               "|" + webSite.physicalPath +
                                               "|" + assemblyName +
                                               "|" + info.FileDescription +
                                               "|" + info.ProductName +
                                               "|" + info.CompanyName +
                                               "|" + webSite.ip +
                                               "|" + webSite.hostName +
                                               "|" + webSite.bindingInfo;

                                Dictionary<string, string> dic = new Dictionary<string, string>();
                                dic.Add("data", value);
                                FileDbHelper.Record("", dic, tagName, currTime, prevTime, CTR);
                            }
                        }
                        else
                        {
                            // When no assembly could be derived, a site with no bin folder still
                            // gets one row, with the four assembly and version fields left empty.
                            string folderPath = webSite.physicalPath + "\\bin";
                            if (!FileHelper.DirectoryExists(folderPath))
                            {
                                string value = webSite.siteName +
                                               "|" + webSite.port +
                                               "|" + webSite.applicationPath +
                                               "|" + webSite.applicationPool +
                                               "|" + webSite.physicalPath +
                                               "|" + "" +
                                               "|" + "" +
                                               "|" + "" +
                                               "|" + "" +
                                               "|" + webSite.ip +
                                               "|" + webSite.hostName +
                                               "|" + webSite.bindingInfo;

                                CTR.ReduceCpuTime();
                                Dictionary<string, string> dic = new Dictionary<string, string>();
                                dic.Add("data", value);
                                FileDbHelper.Record("", dic, tagName, currTime, prevTime, CTR);
                            }
                            else
                            {
                                // Otherwise, each file in bin whose last dot-separated segment is
                                // "dll" in any letter case gets its own row.
                                int count = 0;
                                DirectoryInfo info = new DirectoryInfo(folderPath);
                                foreach (var file in info.GetFiles())
                                {
                                    CTR.ReduceCpuTime();
                                    // The full path is split on dots, and only the final segment
                                    // is compared. "C:\site\bin\Lib.DLL" matches, and a file with
                                    // no dot in its path never does.
                                    string[] tempTokens = Regex.Split(file.FullName, "\\.");
                                    if (tempTokens[tempTokens.Length - 1].ToLower() == "dll")
                                    {
                                        VersionInfo info2 = new VersionInfo();
                                        ConnectionLogger.GetVersionInfo(file.FullName, ref info2);

                                        CTR.ReduceCpuTime();
                                        string value = webSite.siteName +
                                                       "|" + webSite.port +
                                                       "|" + webSite.applicationPath +
                                                       "|" + webSite.applicationPool +
                                                       "|" + webSite.physicalPath +
                                                       "|" + file.Name +
                                                       "|" + info2.FileDescription +
                                                       "|" + info2.ProductName +
                                                       "|" + info2.CompanyName +
                                                       "|" + webSite.ip +
                                                       "|" + webSite.hostName +
                                                       "|" + webSite.bindingInfo;

                                        Dictionary<string, string> dic = new Dictionary<string, string>();
                                        dic.Add("data", value);
                                        FileDbHelper.Record("", dic, tagName, currTime, prevTime, CTR);
                                        count++;

                                        // count is incremented after each recorded row and tested
                                        // afterwards, so the scan stops after the 51st DLL row of
                                        // a site.
                                        if (count > 50)
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Lists IIS 7+ sites through ServerManager. It emits one WebSiteInfo for every site,
        /// application, virtual directory and binding combination that yields a port. The result is
        /// capped at 101 entries, because adding happens while the count is 100 or less and the
        /// next candidate returns the list.
        /// </summary>
        private List<WebSiteInfo> GetWebSiteInfoByServerMgr(CpuTimeReduction CTR)
        {
            try
            {
                List<WebSiteInfo> webSiteInfoList = new List<WebSiteInfo>();
                // The ServerManager is disposed when the using block ends, so every field copied
                // into WebSiteInfo is read before the method returns.
                using (ServerManager serverManager = new ServerManager())
                {
                    SiteCollection sites = serverManager.Sites;
                    CTR.ReduceCpuTime();
                    if (sites == null)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "Sites do not exist.");
                        GC.Collect();
                        return webSiteInfoList;
                    }

                    // Bindings belong to the site, so each binding is paired again with every
                    // application and virtual directory of that site.
                    foreach (Site site in sites)
                    {
                        CTR.ReduceCpuTime();
                        if (site.Applications == null)
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Applications do not exist.");
                            continue;
                        }

                        foreach (Application application in site.Applications)
                        {
                            CTR.ReduceCpuTime();
                            if (application.VirtualDirectories == null)
                            {
                                Logger.WriteLine(MethodBase.GetCurrentMethod(), "VirtualDirectories do not exist.");
                                continue;
                            }

                            foreach (VirtualDirectory virtualDirectory in application.VirtualDirectories)
                            {
                                CTR.ReduceCpuTime();
                                if (site.Bindings == null)
                                {
                                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Bindings do not exist.");
                                    continue;
                                }

                                foreach (Binding binding in site.Bindings)
                                {
                                    CTR.ReduceCpuTime();
                                    // Per-binding try. One malformed binding is logged and skipped
                                    // without losing the rest of the site.
                                    try
                                    {
                                        WebSiteInfo webSiteInfo = new WebSiteInfo();

                                        webSiteInfo.siteName = site.Name;
                                        if (binding.BindingInformation != null)
                                        {
                                            webSiteInfo.bindingInfo = binding.BindingInformation.Trim();

                                            // The common form is "ip:port:host". For "*:80:", the
                                            // tokens are "*", "80" and "": the IP stays unset for
                                            // "*", the port becomes "80", and the host is "".
                                            string[] tempTokens = Regex.Split(binding.BindingInformation.Trim(), ":");
                                            CTR.ReduceCpuTime();
                                            // Exactly three parts means a plain IPv4 or wildcard
                                            // binding. Any other count, such as an IPv6 address
                                            // containing colons, goes to the bracket parser.
                                            if (tempTokens.Length == 3)
                                            {
                                                // An empty or "*" IP is left unset, so the EndPoint
                                                // address below can fill it.
                                                if (tempTokens[0].Length >= 1 && tempTokens[0] != "*")
                                                    webSiteInfo.ip = tempTokens[0];

                                                int port = 0;
                                                // The port is set only when it parses as an integer,
                                                // but the original text is stored, not the parsed
                                                // number.
                                                if (int.TryParse(tempTokens[1], out port))
                                                    webSiteInfo.port = tempTokens[1];

                                                webSiteInfo.hostName = tempTokens[2];
                                            }
                                            else
                                            {
                                                // Bracketed IPv6 form "[addr]:port:host".
                                                // "[::1]:8080:site" splits on "]:" into "[::1" and
                                                // "8080:site", which gives IP "::1", port "8080" and
                                                // host "site".
                                                Regex myRegex = new Regex("]:");
                                                tempTokens = myRegex.Split(binding.BindingInformation.Trim());
                                                if (tempTokens.Length >= 2)
                                                {
                                                    if (tempTokens[0].Length >= 1 && tempTokens[0][0] == '[')
                                                        webSiteInfo.ip = tempTokens[0].Substring(1);

                                                    // The port must be at least one character long (idx
                                                    // > 0) before host and port are taken. "8080:"
                                                    // yields port "8080" and an empty host.
                                                    int idx = tempTokens[1].IndexOf(':');
                                                    if (idx > 0)
                                                    {
                                                        string tempPort = tempTokens[1].Substring(0, idx);
                                                        int port = 0;
                                                        if (int.TryParse(tempPort, out port))
                                                            webSiteInfo.port = tempPort;

                                                        webSiteInfo.hostName = tempTokens[1].Substring(idx + 1, tempTokens[1].Length - idx - 1);
                                                    }
                                                }
                                            }
                                        }

                                        // If no port came from the binding text, the EndPoint's
                                        // port is used instead.
                                        if (webSiteInfo.port == "" && binding.EndPoint != null)
                                            webSiteInfo.port = binding.EndPoint.Port.ToString();

                                        // Bindings still lacking a port are dropped, since rows
                                        // without a port are not kept.
                                        if (webSiteInfo.port == "")
                                            continue;

                                        if (binding.BindingInformation == null && binding.EndPoint == null)
                                            continue;

                                        string endPointIp = "";
                                        if (binding.EndPoint != null && binding.EndPoint.Address != null)
                                            endPointIp = binding.EndPoint.Address.ToString();

                                        // A non-empty EndPoint address replaces the IP parsed from
                                        // the text.
                                        if (endPointIp != "" && endPointIp != webSiteInfo.ip)
                                            webSiteInfo.ip = endPointIp;

                                        // A non-empty Host from the binding object overrides the
                                        // parsed host name. The mismatch is logged with both
                                        // values.
                                        if (binding.Host != null && binding.Host != "" && binding.Host != webSiteInfo.hostName)
                                        {
                                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Host name from BindingInformation = " + webSiteInfo.hostName + ". Host name from EndPoint.Address = " + binding.Host + ".");
                                            webSiteInfo.hostName = binding.Host;
                                        }

                                        CTR.ReduceCpuTime();

                                        if (application.ApplicationPoolName != null)
                                            webSiteInfo.applicationPool = application.ApplicationPoolName;

                                        if (application.Path != null)
                                            webSiteInfo.applicationPath = application.Path;

                                        // A virtual directory other than "/" extends the
                                        // application path. App "/" with directory "/img" gives
                                        // "/img", and app "/shop" with directory "/img" gives
                                        // "/shop/img".
                                        if (virtualDirectory.Path != null && virtualDirectory.Path != "/")
                                        {
                                            if (webSiteInfo.applicationPath == "/")
                                                webSiteInfo.applicationPath = virtualDirectory.Path;
                                            else
                                                webSiteInfo.applicationPath += virtualDirectory.Path;
                                        }

                                        // Environment variables in the physical path are expanded,
                                        // so "%SystemDrive%\inetpub\wwwroot" becomes a concrete
                                        // path that the file checks in RecordHttpInfo can use.
                                        if (virtualDirectory.PhysicalPath != null)
                                            webSiteInfo.physicalPath = Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath);

                                        // Entries are added while the count is 100 or less, so up
                                        // to 101 are kept. The 102nd candidate returns the list
                                        // early.
                                        if (webSiteInfoList.Count <= 100)
                                        {
                                            webSiteInfoList.Add(webSiteInfo);
                                        }
                                        else
                                        {
                                            GC.Collect();
                                            return webSiteInfoList;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                                        if (e.GetType() == typeof(ThreadInterruptedException))
                                            throw new ThreadInterruptedException();
                                    }
                                }
                            }
                        }
                    }
                }

                GC.Collect();
                return webSiteInfoList;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }

            // Reached only after the outer catch has logged a failure. It yields an empty list, so
            // RecordHttpInfo records nothing.
            return new List<WebSiteInfo>();
        }

        /// <summary>
        /// Lists IIS 6 sites from the MicrosoftIISv2 WMI namespace in two queries. The first builds
        /// a map from each server setting's Name to its comment and parallel binding lists. The
        /// second matches each virtual directory to its server by name prefix and emits one
        /// WebSiteInfo per binding. The result has the same 101-entry cap as the ServerManager
        /// version.
        /// </summary>
        private List<WebSiteInfo> GetWebSiteInfoByWMI(CpuTimeReduction CTR)
        {
            try
            {
                // The key is the server setting's Name. When two entries share a name, only the
                // first is kept.
                Dictionary<string, WebServerSetting> webServerSettings = new Dictionary<string, WebServerSetting>();
                ManagementScope scope = new ManagementScope(@"\\.\root\MicrosoftIISv2");
                CTR.ReduceCpuTime();
                ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM IIsWebServerSetting");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, objectQuery))
                using (ManagementObjectCollection managementObjectCollection = searcher.Get())
                {
                    CTR.ReduceCpuTime();
                    foreach (ManagementObject managementObject in managementObjectCollection)
                    {
                        using (managementObject)
                        {
                            CTR.ReduceCpuTime();
                            WebServerSetting webServerSetting = new WebServerSetting();

                            object property = Wmi.TryToGetValueObject(managementObject, "ServerComment");
                            if (property != null)
                                webServerSetting.siteName = property.ToString();

                            CTR.ReduceCpuTime();
                            // A binding is added only if Port, Ip and Hostname are all present.
                            // This keeps the three lists the same length, so index i in each
                            // refers to the same binding.
                            property = Wmi.TryToGetValueObject(managementObject, "ServerBindings");
                            if (property != null)
                            {
                                ManagementBaseObject[] bindingList = property as ManagementBaseObject[];
                                if (bindingList != null)
                                {
                                    foreach (var binding in bindingList)
                                    {
                                        CTR.ReduceCpuTime();
                                        var port_obj = Wmi.TryToGetValueObject(binding, "Port");
                                        var ip_obj = Wmi.TryToGetValueObject(binding, "Ip");
                                        var hostname_obj = Wmi.TryToGetValueObject(binding, "Hostname");

                                        CTR.ReduceCpuTime();
                                        if (port_obj != null && ip_obj != null && hostname_obj != null)
                                        {
                                            webServerSetting.port.Add(port_obj.ToString());
                                            webServerSetting.ip.Add(ip_obj.ToString());
                                            webServerSetting.hostName.Add(hostname_obj.ToString());
                                        }
                                    }
                                }
                            }

                            CTR.ReduceCpuTime();
                            property = Wmi.TryToGetValueObject(managementObject, "Name");
                            if (property != null)
                            {
                                string tempKey = property.ToString();
                                if (!webServerSettings.ContainsKey(tempKey))
                                    webServerSettings.Add(tempKey, webServerSetting);
                            }
                        }
                    }
                }
                GC.Collect();

                CTR.ReduceCpuTime();
                List<WebSiteInfo> webSiteInfoList = new List<WebSiteInfo>();
                // Second query. Virtual directory names are paths under a server name and are
                // joined back to the first query's map by their leading two segments.
                objectQuery = new ObjectQuery("SELECT * FROM IIsWebVirtualDirSetting");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, objectQuery))
                using (ManagementObjectCollection managementObjectCollection = searcher.Get())
                {
                    CTR.ReduceCpuTime();
                    foreach (ManagementObject managementObject in managementObjectCollection)
                    {
                        using (managementObject)
                        {
                            CTR.ReduceCpuTime();
                            object property = Wmi.TryToGetValueObject(managementObject, "Name");
                            if (property != null)
                            {
                                string tempValue = property.ToString();
                                // Positions of every '/' in the name. For "W3SVC/1/ROOT/app", the
                                // slashes are at 5, 7 and 12.
                                List<int> slashIndexes = new List<int>();

                                for (int i = 0; i < tempValue.Length; i++)
                                {
                                    CTR.ReduceCpuTime();
                                    if (tempValue[i] == '/')
                                        slashIndexes.Add(i);
                                }

                                // Names with fewer than two slashes have no server prefix and are
                                // skipped.
                                if (slashIndexes.Count >= 2)
                                {
                                    // The key is the text before the second slash:
                                    // "W3SVC/1/ROOT/app" gives "W3SVC/1", which matches a Name
                                    // from the first query.
                                    string tempKey = tempValue.Substring(0, slashIndexes[1]);
                                    WebServerSetting webServerSetting;
                                    if (webServerSettings.TryGetValue(tempKey, out webServerSetting))
                                    {
                                        // One entry is produced per binding of the matched server,
                                        // each carrying this virtual directory's path, pool and
                                        // physical folder.
                                        for (int i = 0; i < webServerSetting.port.Count; i++)
                                        {
                                            CTR.ReduceCpuTime();
                                            WebSiteInfo webSiteInfo = new WebSiteInfo();

                                            webSiteInfo.siteName = webServerSetting.siteName;
                                            webSiteInfo.port = webServerSetting.port[i];
                                            webSiteInfo.ip = webServerSetting.ip[i];
                                            webSiteInfo.hostName = webServerSetting.hostName[i];

                                            // Exactly two slashes, as in "W3SVC/1/ROOT", marks the
                                            // site root "/". Otherwise, the text from the third
                                            // slash is appended, so "W3SVC/1/ROOT/app" gives
                                            // "/app".
                                            if (slashIndexes.Count == 2)
                                                webSiteInfo.applicationPath = "/";
                                            else
                                                webSiteInfo.applicationPath += tempValue.Substring(slashIndexes[2]);

                                            property = Wmi.TryToGetValueObject(managementObject, "AppPoolId");
                                            if (property != null)
                                                webSiteInfo.applicationPool = property.ToString();

                                            property = Wmi.TryToGetValueObject(managementObject, "Path");
                                            if (property != null)
                                                webSiteInfo.physicalPath = property.ToString();

                                            CTR.ReduceCpuTime();
                                            // The 101-entry cap is checked before each add, as in
                                            // GetWebSiteInfoByServerMgr.
                                            if (webSiteInfoList.Count <= 100)
                                            {
                                                webSiteInfoList.Add(webSiteInfo);
                                            }
                                            else
                                            {
                                                GC.Collect();
                                                return webSiteInfoList;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                GC.Collect();
                return webSiteInfoList;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }

            return new List<WebSiteInfo>();
        }

        /// <summary>
        /// Collects the service list as one JSON array, from WMI first and from ServiceHelper when
        /// WMI returns none. The whole array is stored as a single record under "data". Nothing is
        /// recorded if both sources are empty.
        /// </summary>
        private void RecordServicesData(string tagName, DateTime currTime, CpuTimeReduction CTR)
        {
            try
            {
                CTR.ReduceCpuTime();
                JArray servicesData;
                servicesData = Wmi.GetServicesData(CTR);

                if (servicesData.Count == 0)
                    servicesData = ServiceHelper.GetServicesData(CTR);

                if (servicesData.Count > 0)
                {
                    Dictionary<string, string> tempData = new Dictionary<string, string>();
                    tempData["data"] = servicesData.ToString();
                    // A null prevTime is passed, so this record goes to Record without a
                    // previous-run time.
                    FileDbHelper.Record("", tempData, tagName, currTime, null, CTR);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Records each entry's Value from RegistryHelper.GetInstalledPrograms as one record per
        /// program. The keys are not used.
        /// </summary>
        private void RecordInstalledPrograms(string tagName, DateTime currTime, DateTime prevTime, CpuTimeReduction CTR)
        {
            try
            {
                CTR.ReduceCpuTime();
                foreach (var info in RegistryHelper.GetInstalledPrograms())
                {
                    CTR.ReduceCpuTime();
                    FileDbHelper.Record("", info.Value, tagName, currTime, prevTime, CTR);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Records one cloud-metadata row with seven fixed keys, but only when GetAnyCloudInfo
        /// found a vendor. A host with no detected vendor records nothing.
        /// </summary>
        private void RecordCloudInfo(string tagName, DateTime currTime, CpuTimeReduction CTR)
        {
            try
            {
                CTR.ReduceCpuTime();
                Dictionary<string, string> info = new Dictionary<string, string>();

                CloudInfo cloudInfo = new CloudInfo();
                cloudInfo.GetAnyCloudInfo(CTR);

                if (cloudInfo.vendor != "")
                {
                    info.Add("vendor", cloudInfo.vendor);
                    info.Add("cloud_instance_id", cloudInfo.cloudInstanceId);
                    info.Add("instance_type", cloudInfo.instanceType);
                    info.Add("public_ip", cloudInfo.publicIp);
                    info.Add("zone", cloudInfo.zone);
                    info.Add("other_info", cloudInfo.otherInfo);
                    info.Add("account_id", cloudInfo.accountId);

                    CTR.ReduceCpuTime();
                    FileDbHelper.Record("", info, tagName, currTime, null, CTR);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }


        /// <summary>
        /// Captures the DNS resolver cache through ipconfig, parses it into name/address rows, and
        /// records each row with a null prevTime.
        /// </summary>
        private void RecordDnsInfo(string tagName, DateTime currTime, CpuTimeReduction CTR)
        {
            try
            {
                // Fills dnsOutput, which ParseDnsOutput reads next, so the two calls must stay in
                // this order.
                GetDnsInfoFromCmd();
                Util.CheckMemory("After GetDnsInfoFromCmd()");

                Dictionary<int, Dictionary<string, string>> AllInfo = ParseDnsOutput(CTR);
                Util.CheckMemory("After ParseDnsOutput()");

                foreach (var info in AllInfo)
                {
                    CTR.ReduceCpuTime();
                    FileDbHelper.Record("", info.Value, tagName, currTime, null, CTR);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// The ARP table from IpHelper is passed to Record as one dictionary in a single call.
        /// </summary>
        private void RecordArpTable(string tagName, DateTime currTime, CpuTimeReduction CTR)
        {
            try
            {
                FileDbHelper.Record("", IpHelper.GetArpTable(CTR), tagName, currTime, null, CTR);
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Turns dnsOutput into rows by carrying the most recent "Record Name" forward. Each
        /// following A, AAAA or CNAME line emits a row of that name plus the line's last token.
        /// Rows are keyed 0, 1, 2 and so on, and parsing stops at 5000 rows.
        /// </summary>
        private Dictionary<int, Dictionary<string, string>> ParseDnsOutput(CpuTimeReduction CTR)
        {
            try
            {
                Dictionary<int, Dictionary<string, string>> AllInfo = new Dictionary<int, Dictionary<string, string>>();
                List<string> tokens;

                string tempRecordName = "";
                int num = 0;
                foreach (string line in dnsOutput)
                {
                    CTR.ReduceCpuTime();
                    tokens = Parser.GetToken(line);

                    // Blank lines carry no record data and are skipped before any token index is
                    // read.
                    if (tokens.Count == 0)
                        continue;

                    // The last token is taken as the value, so the dotted leader between label and
                    // colon does not matter. For "Record Name . . . : host.local", the current
                    // name becomes "host.local".
                    if (tokens.Count >= 2 && tokens[0] == "Record" && tokens[1] == "Name")
                    {
                        tempRecordName = tokens[tokens.Count - 1];
                    }
                    else if (tokens.Count >= 3 && tokens[0] == "A" && tokens[1] == "(Host)" && tokens[2] == "Record")
                    {
                        Dictionary<string, string> dic = new Dictionary<string, string>();
                        dic.Add("name", tempRecordName);
                        dic.Add("a", tokens[tokens.Count - 1]);
                        AllInfo.Add(num++, dic);
                    }
                    else if (tokens.Count >= 2 && tokens[0] == "AAAA" && tokens[1] == "Record")
                    {
                        // An AAAA line becomes {name, aaaa} with the last token as the address.
                        Dictionary<string, string> dic = new Dictionary<string, string>();
                        dic.Add("name", tempRecordName);
                        dic.Add("aaaa", tokens[tokens.Count - 1]);
                        AllInfo.Add(num++, dic);
                    }
                    else if (tokens.Count >= 2 && tokens[0] == "CNAME" && tokens[1] == "Record")
                    {
                        // A CNAME line becomes {name, cname}, with the alias target as the last
                        // token.
                        Dictionary<string, string> dic = new Dictionary<string, string>();
                        dic.Add("name", tempRecordName);
                        dic.Add("cname", tokens[tokens.Count - 1]);
                        AllInfo.Add(num++, dic);
                    }

                    // Stops once 5000 rows exist. The remaining lines of the capture are not
                    // examined.
                    if (AllInfo.Count >= 5000)
                        break;
                }

                return AllInfo;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }

            return new Dictionary<int, Dictionary<string, string>>();
        }

        /// <summary>
        /// Samples recent IIS access-log lines. It finds each site's log folder, skips files not
        /// written within AgentIisLogInterval, reads each remaining file's last chunk, and sends it
        /// to the parser chosen by file name. The whole run, including parsing, shares a time
        /// budget equal to AgentIisLogInterval measured from timeLimit.
        /// </summary>
        private void RecordIisLogInfo(string tagName, DateTime currTime, CpuTimeReduction CTR)
        {
            try
            {
                Dictionary<string, int> dic = new Dictionary<string, int>();
                int major = RegistryHelper.GetIisMajorVersion();
                CTR.ReduceCpuTime();

                // Folder lists are keyed by path. The int values are placeholders, and the
                // dictionary only serves to remove duplicate folders.
                if (major == 6)
                    dic = GetLogFolderByWMI(CTR);
                else if (major > 6)
                    dic = GetLogFolderByServerMgr(CTR);
                else
                    return;

                CTR.ReduceCpuTime();
                // Start of the time budget. Both this loop and the three parsers stop once
                // timeLimit + AgentIisLogInterval has passed.
                DateTime timeLimit = DateTime.UtcNow;

                foreach (string folder in dic.Keys)
                {
                    CTR.ReduceCpuTime();
                    // Folders that do not exist are skipped silently.
                    if (FileHelper.DirectoryExists(folder))
                    {
                        DirectoryInfo directoryInfo = new DirectoryInfo(folder);
                        foreach (var file in directoryInfo.GetFiles())
                        {
                            CTR.ReduceCpuTime();
                            // Budget check before each file. Exceeding it abandons all remaining
                            // files and folders.
                            if (timeLimit + Parameters.AgentIisLogInterval <= DateTime.UtcNow)
                            {
                                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Reached a processing time limit.");
                                return;
                            }

                            // Only files modified within one interval of currTime are read. With a
                            // one-hour interval and currTime 10:00, a file last written at 08:59
                            // is skipped, and one written at 09:30 is read.
                            if (file.LastWriteTime.ToUniversalTime() + Parameters.AgentIisLogInterval <= currTime)
                                continue;

                            // Only the last chunk of each file is parsed, as returned by
                            // FileHelper.GetLastFileChunk, not the whole file.
                            List<string> lastChunkLines = FileHelper.GetLastFileChunk(file, CTR);
                            CTR.ReduceCpuTime();

                            // The format is chosen by substring, tested in this order: "ex" picks
                            // W3C, then "in" picks IIS, then "nc" picks NCSA. A name containing
                            // both "ex" and "in" goes to the W3C parser. Names matching none are
                            // read but not parsed.
                            if (file.Name.Contains("ex"))
                                ParseAndRecordIisLogEx(ref lastChunkLines, tagName, currTime, timeLimit, CTR);
                            else if (file.Name.Contains("in"))
                                ParseAndRecordIisLogIn(ref lastChunkLines, tagName, currTime, timeLimit, CTR);
                            else if (file.Name.Contains("nc"))
                                ParseAndRecordIisLogNc(ref lastChunkLines, tagName, currTime, timeLimit, CTR);

                            // The chunk reference is dropped and a collection forced after each
                            // file, so that one file's lines are released before the next is read.
                            lastChunkLines = null;
                            GC.Collect();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// IIS 6 log folders from WMI, built as LogFileDirectory + "\W3SVC" + the text after the
        /// first '/' in Name. With directory "C:\Logs" and Name "W3SVC/1", the folder is
        /// "C:\Logs\W3SVC1".
        /// </summary>
        private Dictionary<string, int> GetLogFolderByWMI(CpuTimeReduction CTR)
        {
            try
            {
                Dictionary<string, int> dic = new Dictionary<string, int>();

                ManagementScope scope = new ManagementScope(@"\\.\root\MicrosoftIISv2");
                CTR.ReduceCpuTime();

                ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM IISWebServerSetting");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, objectQuery))
                using (ManagementObjectCollection managementObjectCollection = searcher.Get())
                {
                    CTR.ReduceCpuTime();
                    foreach (ManagementObject managementObject in managementObjectCollection)
                    {
                        using (managementObject)
                        {
                            CTR.ReduceCpuTime();
                            string parent = "";
                            // A missing LogFileDirectory is logged and leaves parent empty, which
                            // excludes this server below.
                            object property = managementObject["LogFileDirectory"];
                            if (property != null)
                                parent = property.ToString();
                            else
                                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Cannot find LogFileDirectory.");

                            string child = "";
                            property = managementObject["Name"];
                            if (property != null)
                            {
                                string tempValue = property.ToString();
                                // IndexOf finds the first slash, so everything after it becomes
                                // the server ID.
                                int lastIdx = tempValue.IndexOf('/');
                                if (lastIdx >= 0)
                                    child = tempValue.Substring(lastIdx + 1);
                                else
                                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Cannot find a server ID.");
                            }

                            // A folder is added only when both the directory and the server ID
                            // were found. Duplicate paths are added once.
                            if (parent != "" && child != "")
                            {
                                string tempKey = parent + "\\W3SVC" + child;
                                if (!dic.ContainsKey(tempKey))
                                    dic.Add(tempKey, 0);
                            }
                        }
                    }
                }
                GC.Collect();

                return dic;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }

            return new Dictionary<string, int>();
        }

        /// <summary>
        /// IIS 7+ log folders, one per site, built as the site's log directory + "\W3SVC" + site ID
        /// with environment variables expanded. For example, "%SystemDrive%\inetpub\logs\LogFiles"
        /// and ID 2 give "...\LogFiles\W3SVC2" under the system drive.
        /// </summary>
        private Dictionary<string, int> GetLogFolderByServerMgr(CpuTimeReduction CTR)
        {
            try
            {
                Dictionary<string, int> dic = new Dictionary<string, int>();
                using (ServerManager serverManager = new ServerManager())
                {
                    SiteCollection sites = serverManager.Sites;
                    CTR.ReduceCpuTime();
                    foreach (Site site in sites)
                    {
                        CTR.ReduceCpuTime();
                        string key = Environment.ExpandEnvironmentVariables(site.LogFile.Directory + "\\W3SVC" + site.Id);
                        if (!dic.ContainsKey(key))
                            dic.Add(key, 0);
                    }
                }

                GC.Collect();
                return dic;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }

            return new Dictionary<string, int>();
        }

        /// <summary>
        /// Reads a W3C "#Fields:" header and maps it to data column positions. For each header
        /// token found in FieldDic, it adds the data column index to validIdx and the mapped name
        /// to validName. It returns how many columns data lines must have, or 0 on failure.
        /// </summary>
        private int GetValidField(string line, Dictionary<string, string> FieldDic, ref List<int> validIdx, ref List<string> validName, CpuTimeReduction CTR)
        {
            try
            {
                // Splits on runs of spaces. Token 0 is the "#Fields:" label itself, which is why
                // scanning starts at index 1.
                string[] tokens = Regex.Split(line, "[ ]+");

                // Example: "#Fields: date time c-ip" gives four tokens. date maps to column 0,
                // time to 1 and c-ip to 2, for whichever of them FieldDic contains. The return
                // value is 3.
                for (int i = 1; i < tokens.Length; i++)
                {
                    CTR.ReduceCpuTime();
                    string value = "";
                    if (FieldDic.TryGetValue(tokens[i], out value))
                    {
                        // i - 1 converts a header position to a data position, because data lines
                        // have no label token.
                        validIdx.Add(i - 1);
                        validName.Add(value);
                    }
                }

                // The count includes unmapped fields, so the column-count check in the caller
                // matches the full header width.
                return tokens.Length - 1;
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }

            return 0;
        }

        /// <summary>
        /// Parses W3C extended-format lines. It locates the first "#Fields:" header, then reads the
        /// following lines, reparsing any later header. Lines are kept if their column count
        /// matches, if they fall within one interval of currTime, and if they pass random sampling
        /// that limits a file to about 1000 recorded rows.
        /// </summary>
        private void ParseAndRecordIisLogEx(ref List<string> Lines, string tagName, DateTime currTime, DateTime actualCurrTime, CpuTimeReduction CTR)
        {
            try
            {
                // W3C dates are used without timezone conversion. This parser compares them
                // against currTime in UTC, while the IIS and NCSA parsers convert their parsed
                // local times.
                DateTime currTime2 = currTime.ToUniversalTime();
                CTR.ReduceCpuTime();
                List<int> validIdx = new List<int>();
                List<string> validName = new List<string>();
                int num = 0;

                #region Checking field line
                int dateIdx = -1;
                int timeIdx = -1;
                int i = 0;
                // The header search starts at the second line, and Lines[0] is never examined. If
                // no header is found, i ends at Lines.Count, and the data loop below does not run.
                for (i = 1; i < Lines.Count; i++)
                {
                    CTR.ReduceCpuTime();
                    string line = Lines[i].Trim();
                    if (!String.IsNullOrEmpty(line) && line.Length >= 1 && line[0] == '#' && line.Length >= 7 && line.Substring(1, 6) == "Fields")
                    {
                        validIdx.Clear();
                        validName.Clear();
                        // Each header replaces the previous column mapping, so files whose headers
                        // change partway through are parsed with the mapping in force at each
                        // line.
                        num = GetValidField(line, Parameters.iisLogFieldDic, ref validIdx, ref validName, CTR);
                        // "date" and "time" are pulled out of the generic field list and kept as
                        // separate column indexes, because they are combined into log_time instead
                        // of being stored as their own keys.
                        dateIdx = validName.FindIndex(x => x == "date");
                        if (dateIdx >= 0)
                        {
                            validName.RemoveAt(dateIdx);
                            // validName and validIdx share positions, so the list position found
                            // in validName converts to a data column through validIdx.
                            dateIdx = validIdx[dateIdx];
                            // List.Remove drops the first element equal to the column number.
                            // Column indexes are distinct, so this removes exactly the date entry
                            // that matches the name removed above.
                            validIdx.Remove(dateIdx);
                        }

                        timeIdx = validName.FindIndex(x => x == "time");
                        if (timeIdx >= 0)
                        {
                            validName.RemoveAt(timeIdx);
                            timeIdx = validIdx[timeIdx];
                            validIdx.Remove(timeIdx);
                        }
                        CTR.ReduceCpuTime();
                        break;
                    }
                }
                #endregion

                // firstFlag marks that the sampling rate has not been set yet. prob starts at 1.0,
                // so every line is kept until the first line passes the time filter, which then
                // sets the rate.
                bool firstFlag = true;
                // Seeded from a fresh GUID's hash, so separate calls made close together still
                // draw different sequences.
                Random r = new Random(Guid.NewGuid().GetHashCode());
                double prob = 1.0;

                #region Parse data
                // Data lines start right after the header found above.
                for (i = i + 1; i < Lines.Count; i++)
                {
                    CTR.ReduceCpuTime();
                    string line = Lines[i].Trim();
                    if (!String.IsNullOrEmpty(line))
                    {
                        if (line.Length >= 1 && line[0] == '#')
                        {
                            // A later header within the chunk resets the column mapping, using the
                            // same steps as the initial header search.
                            if (line.Length >= 7 && line.Substring(1, 6) == "Fields")
                            {
                                validIdx.Clear();
                                validName.Clear();
                                num = GetValidField(line, Parameters.iisLogFieldDic, ref validIdx, ref validName, CTR);
                                dateIdx = validName.FindIndex(x => x == "date");
                                if (dateIdx >= 0)
                                {
                                    validName.RemoveAt(dateIdx);
                                    dateIdx = validIdx[dateIdx];
                                    validIdx.Remove(dateIdx);
                                }

                                timeIdx = validName.FindIndex(x => x == "time");
                                if (timeIdx >= 0)
                                {
                                    validName.RemoveAt(timeIdx);
                                    timeIdx = validIdx[timeIdx];
                                    validIdx.Remove(timeIdx);
                                }
                                CTR.ReduceCpuTime();
                            }
                            continue;
                        }

                        // Sampling is applied before parsing, so skipped lines cost no split work.
                        // After the rate is set, each line survives with probability prob.
                        if (r.NextDouble() > prob)
                            continue;

                        // The same time budget RecordIisLogInfo checks, tested per line. Running
                        // out ends this file and, through the caller's own check, the rest of the
                        // run.
                        if (actualCurrTime + Parameters.AgentIisLogInterval <= DateTime.UtcNow)
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Reached a processing time limit.");
                            return;
                        }

                        string[] tokens = Regex.Split(line, "[ ]+");
                        CTR.ReduceCpuTime();

                        // Lines whose column count differs from the header's count are dropped.
                        // This also guards the token indexing that follows.
                        if (num == tokens.Length)
                        {
                            DateTime dt = DateTime.UtcNow;
                            string dateStr = "";
                            // When the header lacks a date or time column, the current UTC date or
                            // time is substituted as text in the current culture's format.
                            if (dateIdx >= 0)
                                dateStr = tokens[dateIdx];
                            else
                                dateStr = dt.ToShortDateString();

                            string timeStr = "";
                            if (timeIdx >= 0)
                                timeStr = tokens[timeIdx];
                            else
                                timeStr = dt.ToLongTimeString();

                            // If the combined text fails to parse, dt falls back to now, so the
                            // row always passes the time filter below.
                            if (!DateTime.TryParse(dateStr + " " + timeStr, out dt))
                                dt = DateTime.UtcNow;

                            CTR.ReduceCpuTime();
                            // Lines older than one interval before currTime are skipped. With a
                            // one-hour interval and currTime 10:00, a line stamped 08:45 is
                            // skipped, and one stamped 09:15 is kept.
                            if (dt + Parameters.AgentIisLogInterval <= currTime2)
                                continue;

                            // The rate is set once, at the first line inside the time window. That
                            // line itself is always recorded.
                            if (firstFlag)
                            {
                                firstFlag = false;
                                int remCnt = 0;
                                // Counts the lines from this one to the end that are non-empty and
                                // do not start with '#'. These untrimmed lines are the remaining
                                // candidates.
                                for (int j = i; j < Lines.Count; j++)
                                {
                                    CTR.ReduceCpuTime();
                                    if (Lines[j].Length >= 1 && Lines[j][0] != '#')
                                        remCnt++;
                                }

                                // At most 1000 candidates keeps prob at 1, and every line is
                                // recorded.
                                if (remCnt <= 1000)
                                {
                                    prob = 1.0;
                                }
                                else
                                {
                                    // Above 1000, prob = 1000 / remaining, so about 1000 lines are
                                    // expected. For example, 4000 remaining gives 0.25, and
                                    // roughly one in four later lines survives.
                                    prob = 1000.0 / remCnt;
                                }
                            }

                            Dictionary<string, string> dic = new Dictionary<string, string>();
                            // The log_format and log_time keys are fixed. The remaining keys are
                            // the mapped W3C field names, so rows vary with the header.
                            dic.Add("log_format", IisLogFormat.w3c.ToString());
                            dic.Add("log_time", Util.GetTimestampStr(dt, false));

                            // Each mapped column is copied under its mapped name. The bound check
                            // skips indexes beyond the token array.
                            for (int j = 0; j < validIdx.Count; j++)
                            {
                                CTR.ReduceCpuTime();
                                int idx = validIdx[j];
                                // Indexes come from the header and the token count already
                                // matched, so this check normally passes.
                                if (idx < tokens.Length)
                                    dic.Add(validName[j], tokens[idx]);
                            }

                            FileDbHelper.Record("", dic, tagName, currTime, null, CTR);
                            dic.Clear();
                        }
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Parses IIS-format lines, splitting on commas and spaces. A line needs at least 16
        /// tokens. Date and time are read as local time and converted to UTC. It applies the same
        /// time window, 1000-line sampling and time budget as the W3C parser.
        /// </summary>
        private void ParseAndRecordIisLogIn(ref List<string> Lines, string tagName, DateTime currTime, DateTime actualCurrTime, CpuTimeReduction CTR)
        {
            try
            {
                bool firstFlag = true;
                Random r = new Random(Guid.NewGuid().GetHashCode());
                double prob = 1.0;

                #region Parse data
                // Unlike the W3C parser, this one has no header handling and starts at Lines[0].
                for (int i = 0; i < Lines.Count; i++)
                {
                    CTR.ReduceCpuTime();
                    string line = Lines[i].Trim();
                    if (!String.IsNullOrEmpty(line))
                    {
                        if (r.NextDouble() > prob)
                            continue;

                        if (actualCurrTime + Parameters.AgentIisLogInterval <= DateTime.UtcNow)
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Reached a processing time limit.");
                            return;
                        }

                        // Commas and spaces are both separators, so the comma and the space after
                        // it count as one break. Field positions therefore match the
                        // comma-separated IIS layout only when no field contains a space.
                        string[] tokens = Regex.Split(line, "[, ]+");
                        CTR.ReduceCpuTime();

                        // Lines with fewer than 16 tokens are ignored, which guards the fixed
                        // indexes up to 13 used below.
                        if (tokens.Length >= 16)
                        {
                            DateTime dt = DateTime.UtcNow;
                            // Tokens 2 and 3 are date and time in server local time. They are
                            // converted to UTC before the window check, and a parse failure falls
                            // back to now.
                            if (DateTime.TryParse(tokens[2] + " " + tokens[3], out dt))    // local time
                                dt = dt.ToUniversalTime();
                            else
                                dt = DateTime.UtcNow;

                            // Same window as the W3C parser. currTime is in UTC, matching the
                            // converted dt.
                            if (dt + Parameters.AgentIisLogInterval <= currTime)
                                continue;

                            if (firstFlag)
                            {
                                firstFlag = false;
                                // The remaining count here includes every line from this one to
                                // the end, blank lines too, so the rate can be slightly lower than
                                // in the W3C parser. For example, 2000 lines remaining gives prob
                                // 0.5.
                                int remCnt = Lines.Count - i;
                                if (remCnt <= 1000)
                                {
                                    prob = 1.0;
                                }
                                else
                                {
                                    prob = 1000.0 / remCnt;
                                }
                            }

                            // Fixed positional mapping of the IIS format into the W3C-style key
                            // names used by the other parsers, so all three formats share column
                            // names downstream.
                            Dictionary<string, string> dic = new Dictionary<string, string>();
                            dic.Add("log_format", IisLogFormat.iis.ToString());
                            dic.Add("log_time", Util.GetTimestampStr(dt, false));
                            // Positions by index: 0 client IP, 1 user, 4 site, 6 server IP, 7 time
                            // taken, 8 bytes received, 9 bytes sent, 10 status, 11 Win32 status,
                            // 12 method, 13 URI stem.
                            dic.Add("s_ip", tokens[6]);
                            dic.Add("cs_uri_stem", tokens[13]);
                            dic.Add("c_ip", tokens[0]);
                            dic.Add("sc_status", tokens[10]);
                            dic.Add("time_taken", tokens[7]);
                            dic.Add("sc_bytes", tokens[9]);
                            dic.Add("cs_bytes", tokens[8]);
                            dic.Add("cs_username", tokens[1]);
                            dic.Add("s_sitename", tokens[4]);
                            dic.Add("cs_method", tokens[12]);
                            dic.Add("sc_win32_status", tokens[11]);

                            CTR.ReduceCpuTime();
                            FileDbHelper.Record("", dic, tagName, currTime, null, CTR);
                        }
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Parses NCSA common-format lines split on spaces. A line needs at least 10 tokens. The
        /// bracketed timestamp is parsed as local time and converted to UTC. It uses the same
        /// window, sampling and budget rules as the IIS parser.
        /// </summary>
        private void ParseAndRecordIisLogNc(ref List<string> Lines, string tagName, DateTime currTime, DateTime actualCurrTime, CpuTimeReduction CTR)
        {
            try
            {
                bool firstFlag = true;
                Random r = new Random(Guid.NewGuid().GetHashCode());
                double prob = 1.0;

                #region Parse data
                for (int i = 0; i < Lines.Count; i++)
                {
                    CTR.ReduceCpuTime();
                    string line = Lines[i].Trim();
                    if (!String.IsNullOrEmpty(line))
                    {
                        if (r.NextDouble() > prob)
                            continue;

                        if (actualCurrTime + Parameters.AgentIisLogInterval <= DateTime.UtcNow)
                        {
                            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Reached a processing time limit.");
                            return;
                        }

                        // Single spaces separate tokens, so the bracketed timestamp and its
                        // timezone offset land in tokens 3 and 4, and the quoted request spans
                        // tokens 5 to 7.
                        string[] tokens = Regex.Split(line, "[ ]+");
                        CTR.ReduceCpuTime();

                        // At least 10 tokens are required, because tokens 0, 2, 3, 5, 6, 8 and 9
                        // are read below.
                        if (tokens.Length >= 10)
                        {
                            DateTime dt = DateTime.UtcNow;
                            // dt starts as now. It keeps that value if token 3 is empty or has no
                            // ':', so such lines always pass the time filter.
                            if (tokens[3].Length >= 1)
                            {
                                // Drops the leading '[' of the timestamp token. The timezone
                                // offset in token 4 is not read.
                                string dtStr = tokens[3].Substring(1);
                                int idx = dtStr.IndexOf(':');
                                if (idx >= 0)
                                {
                                    // The first ':' joins date and time, so it is replaced with a
                                    // space. "day/Mon/year:hh:mm:ss" becomes "day/Mon/year
                                    // hh:mm:ss", which DateTime.TryParse can read.
                                    dtStr = dtStr.Substring(0, idx) + " " + dtStr.Substring(idx + 1);
                                    if (DateTime.TryParse(dtStr, out dt))   // local time
                                        dt = dt.ToUniversalTime();
                                    else
                                        dt = DateTime.UtcNow;
                                }
                            }

                            // Rows outside the one-interval window before currTime are skipped, as
                            // in the other parsers.
                            if (dt + Parameters.AgentIisLogInterval <= currTime)
                                continue;

                            if (firstFlag)
                            {
                                firstFlag = false;
                                // Counts every line from here to the end, blank ones included, as
                                // in the IIS parser.
                                int remCnt = Lines.Count - i;
                                if (remCnt <= 1000)
                                {
                                    prob = 1.0;
                                }
                                else
                                {
                                    prob = 1000.0 / remCnt;
                                }
                            }

                            Dictionary<string, string> dic = new Dictionary<string, string>();
                            dic.Add("log_format", IisLogFormat.ncsa.ToString());
                            dic.Add("log_time", Util.GetTimestampStr(dt, false));
                            // Any query string is cut at the first '?', so "/page.aspx?id=1" is
                            // stored as "/page.aspx".
                            string[] tempStr = Regex.Split(tokens[6], "[?]");
                            dic.Add("cs_uri_stem", tempStr[0]);
                            dic.Add("c_ip", tokens[0]);
                            dic.Add("sc_status", tokens[8]);
                            dic.Add("sc_bytes", tokens[9]);
                            dic.Add("cs_username", tokens[2]);

                            // Token 5 is the request's opening quote plus method, as in "\"GET".
                            // The quote is stripped when present.
                            if (tokens[5].Length > 0 && tokens[5][0] == '"')
                                dic.Add("cs_method", tokens[5].Substring(1));
                            else
                                dic.Add("cs_method", tokens[5]);

                            CTR.ReduceCpuTime();
                            FileDbHelper.Record("", dic, tagName, currTime, null, CTR);
                        }
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }

        /// <summary>
        /// Logs every performance-counter category name when one of six watched categories has its
        /// error flag set in Parameters.PcCategoryErrorDic. It then clears that single flag. The
        /// dump is written once per call at most.
        /// </summary>
        private void LogPcCategoryNames(CpuTimeReduction CTR)
        {
            try
            {
                // Only these six category names are checked. Flags for other categories in
                // PcCategoryErrorDic do not trigger the dump.
                List<string> targetList = new List<string>();
                targetList.Add("Processor");
                targetList.Add("Memory");
                targetList.Add("LogicalDisk");
                targetList.Add("PhysicalDisk");
                targetList.Add("Network Interface");
                targetList.Add("Process");

                foreach (string pcCategoryName in targetList)
                {
                    CTR.ReduceCpuTime();
                    bool status;
                    // A category missing from the dictionary counts the same as a clear flag.
                    if (Parameters.PcCategoryErrorDic.TryGetValue(pcCategoryName, out status))
                    {
                        if (status)
                        {
                            // The dump covers all category names, not just the failing one, so one
                            // flagged category is enough to log the full list.
                            Util.LogAllPcCategoryNames(CTR);
                            Parameters.PcCategoryErrorDic[pcCategoryName] = false;
                            // The loop stops after the first flagged category. Any other flagged
                            // categories stay true, so the dump repeats on later calls until every
                            // flag has been cleared.
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(e));
                if (e.GetType() == typeof(ThreadInterruptedException))
                    throw new ThreadInterruptedException();
            }
        }
    }
}
