/*
 * Windows service entry that owns every worker thread of the agent. OnStart loads Parameters and
 * the selective DC settings, calls the process helper for "SyveVel", then starts MonitorA first
 * and the collector threads after it. OnStop stops each thread that was created and stops the
 * monitor last; OnShutdown reuses OnStop. Two static helpers let other threads ask whether the
 * monitor or the virtual storage device collector is running.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.ServiceProcess;
using Utility;

namespace SyveVel
{
    /***********************
    SyveVelService
    1. main thread의 성격을 갖는다.
    2. 각 thread를 관리한다. -> 에이전트를 stop할 경우, 각 thread stop.
    ***********************/
    public class SyveVelService : ServiceBase
    {
        /// <summary>
        /// There is one PcBase per counter category named in OnStart. Each is started there and
        /// stopped in OnStop.
        /// </summary>
        private PcBase pcProcessor;
        private PcBase pcMemory;
        private PcBase pcPhysicalDisk;
        private PcBase pcLogicalDisk;
        private PcBase pcNetworkInterface;
        private PcBase pcSystem;
        private PcBase pcSmbServerShares;

        /// <summary>
        /// This field is static like monitorA and pcVirtualStorageDevice, so it holds one instance
        /// per process.
        /// </summary>
        private static PcMsSqlBase pcMsSql;
        private MsSqlDbIo msSqlDbIo;

        private PcBase pcHypervisorVirtualProcessor;
        private PcBase pcDynamicMemoryVM;
        private static PcBase pcVirtualStorageDevice;
        private PcBase pcVirtualNetworkAdapter;

        /// <summary>
        /// It is static so that IsMonitorThreadRunning can read it from CompileData's thread
        /// without a service instance.
        /// </summary>
        private static MonitorA monitorA;
        private PcProcess pcProcess;
        private OtherInfo otherInfo;
        private MsSql msSql;
        private CompileData compileData;
        private ConnectionLogger connectionLogger;
        private ScanConnection scanConnection;
        private DataCollectionStatus dataCollectionStatus;
        private UpdateSelectiveDcA updateSelectiveDcA;

        /// <summary>
        /// The container is created in InitializeComponent and disposed in Dispose.
        /// </summary>
        private IContainer components = null;

        public SyveVelService()
        {
            InitializeComponent();

            // CanShutdown is true, so OnShutdown is called at system shutdown.
            this.CanPauseAndContinue = false;
            this.CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Starting the service.", "", true);

                // This must come first, because the threads read Parameters values such as
                // InitialDelay and the intervals.
                FirstTask();

                // The monitor is started before every other thread.
                monitorA = new MonitorA();
                monitorA.Start();

                // If any constructor or Start throws, the catch logs it and the threads after it
                // are not started. OnStart still returns normally.
                pcProcessor = new PcBase("Processor", TagName.PROCESSOR_DATA);
                pcProcessor.Start();

                pcMemory = new PcBase("Memory", TagName.MEMORY_DATA);
                pcMemory.Start();

                pcPhysicalDisk = new PcBase("PhysicalDisk", TagName.PHYSICALDISK_DATA);
                pcPhysicalDisk.Start();

                pcLogicalDisk = new PcBase("LogicalDisk", TagName.LOGICALDISK_DATA);
                pcLogicalDisk.Start();

                pcNetworkInterface = new PcBase("Network Interface", TagName.NETWORKINTERFACE_DATA);
                pcNetworkInterface.Start();

                pcSystem = new PcBase("System", TagName.SYSTEM_DATA);
                pcSystem.Start();

                pcSmbServerShares = new PcBase("SMB Server Shares", TagName.SMB_SERVER_SHARES_DATA);
                pcSmbServerShares.Start();

                pcMsSql = new PcMsSqlBase("MSSQL$instance:Databases", TagName.MS_SQL_DATABASES_DATA);
                pcMsSql.Start();

                msSqlDbIo = new MsSqlDbIo();
                msSqlDbIo.Start();

                pcHypervisorVirtualProcessor = new PcBase("Hyper-V Hypervisor Virtual Processor", TagName.HYPERV_HYPERVISOR_VIRTUAL_PROCESSOR_DATA);
                pcHypervisorVirtualProcessor.Start();

                pcDynamicMemoryVM = new PcBase("Hyper-V Dynamic Memory VM", TagName.HYPERV_DYNAMIC_MEMORY_VM_DATA);
                pcDynamicMemoryVM.Start();

                pcVirtualStorageDevice = new PcBase("Hyper-V Virtual Storage Device", TagName.HYPERV_VIRTUAL_STORAGE_DEVICE_DATA);
                pcVirtualStorageDevice.Start();

                pcVirtualNetworkAdapter = new PcBase("Hyper-V Virtual Network Adapter", TagName.HYPERV_VIRTUAL_NETWORK_ADAPTER_DATA);
                pcVirtualNetworkAdapter.Start();

                pcProcess = new PcProcess("Process", TagName.PROCESS_DATA);
                pcProcess.Start();

                otherInfo = new OtherInfo();
                otherInfo.Start();

                msSql = new MsSql();
                msSql.Start();

                compileData = new CompileData();
                compileData.Start();

                connectionLogger = new ConnectionLogger();
                connectionLogger.Start();

                scanConnection = new ScanConnection();
                scanConnection.Start();

                dataCollectionStatus = new DataCollectionStatus();
                dataCollectionStatus.Start();

                // For selective DC.
                updateSelectiveDcA = new UpdateSelectiveDcA();
                updateSelectiveDcA.Start();

                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Starting the service is done.", "", true);
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
            }
        }

        /// <summary>
        /// The null checks skip threads that OnStart never reached.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Stopping the service.", "", true);

                // An exception from any Stop jumps to the catch, so the threads after it, monitor
                // included, are not stopped by this call.
                if (pcProcessor != null)
                {
                    pcProcessor.Stop();
                }

                if (pcMemory != null)
                {
                    pcMemory.Stop();
                }

                if (pcPhysicalDisk != null)
                {
                    pcPhysicalDisk.Stop();
                }

                if (pcLogicalDisk != null)
                {
                    pcLogicalDisk.Stop();
                }

                if (pcNetworkInterface != null)
                {
                    pcNetworkInterface.Stop();
                }

                if (pcSystem != null)
                {
                    pcSystem.Stop();
                }

                if (pcSmbServerShares != null)
                {
                    pcSmbServerShares.Stop();
                }

                if (pcMsSql != null)
                {
                    pcMsSql.Stop();
                }

                if (msSqlDbIo != null)
                {
                    msSqlDbIo.Stop();
                }

                if (pcHypervisorVirtualProcessor != null)
                {
                    pcHypervisorVirtualProcessor.Stop();
                }

                if (pcDynamicMemoryVM != null)
                {
                    pcDynamicMemoryVM.Stop();
                }

                if (pcVirtualStorageDevice != null)
                {
                    pcVirtualStorageDevice.Stop();
                }

                if (pcVirtualNetworkAdapter != null)
                {
                    pcVirtualNetworkAdapter.Stop();
                }

                if (pcProcess != null)
                {
                    pcProcess.Stop();
                }

                if (otherInfo != null)
                {
                    otherInfo.Stop();
                }

                if (msSql != null)
                {
                    msSql.Stop();
                }

                if (compileData != null)
                {
                    compileData.Stop();
                }

                if (connectionLogger != null)
                {
                    connectionLogger.Stop();
                }

                if (scanConnection != null)
                {
                    scanConnection.Stop();
                }

                if (dataCollectionStatus != null)
                {
                    dataCollectionStatus.Stop();
                }

                // For selective DC.
                if (updateSelectiveDcA != null)
                {
                    updateSelectiveDcA.Stop();
                }

                // Stop monitor thread at last in case of all other threads processing successfully.
                if (monitorA != null)
                {
                    monitorA.Stop();
                }

                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Stopping the service is done.", "", true);
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
            }

            // The base stop runs whether or not the thread stops succeeded.
            base.OnStop();
        }

        protected override void OnShutdown()
        {
            // Shutdown follows the same stop order as a service stop.
            OnStop();
            base.OnShutdown();
        }

        /// <summary>
        /// Errors here are logged and OnStart goes on starting the threads with whatever Parameters
        /// then holds.
        /// </summary>
        private void FirstTask()
        {
            try
            {
                // Must load parameters in advance.
                Parameters.LoadData(Parameters.CTR_NoSleep);
                // Both loads use CTR_NoSleep rather than the shared CTR.
                SelectiveDc.Load(true, Parameters.CTR_NoSleep);

                // The helper is called with the name "SyveVel", the same name this service uses.
                ProcessHelper.KillExistingProcess("SyveVel");
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
            }
        }

        /// <summary>
        /// Returns false while monitorA is unset, for example before OnStart reaches it or when
        /// OnStart failed earlier.
        /// </summary>
        internal static bool IsMonitorThreadRunning()
        {
            if (monitorA == null)
            {
                return false;
            }
            else
            {
                return monitorA.IsThreadRunning();
            }
        }

        /// <summary>
        /// Same pattern for the virtual storage device collector: false while the field is unset.
        /// </summary>
        internal static bool IsPcVirtualStorageDeviceThreadRunning()
        {
            if (pcVirtualStorageDevice == null)
            {
                return false;
            }
            else
            {
                return pcVirtualStorageDevice.IsThreadRunning();
            }
        }

        /// <summary>
        /// The container is disposed only on an explicit dispose, then the base class is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName "SyveVel" is the name MonitorA queries and stops.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "SyveVel";
        }
    }
}
