using System;
using System.ComponentModel;
using System.Reflection;
using System.ServiceProcess;
using Utility;

namespace DorvoZa
{
    /***********************
    DorvoZaService
    1. The watchdog's main thread.
    2. Starts and stops the other threads; MonitorW first and last.
    ***********************/
    public class DorvoZaService : ServiceBase
    {
        private static MonitorW monitorW;
        private InitialTask initialTask;
        private DataTransfer dataTransfer;
        private CompileLog compileLog;
        private StatusReporter statusReporter;

        private IContainer components = null;

        public DorvoZaService()
        {
            InitializeComponent();

            this.CanPauseAndContinue = false;
            this.CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Starting the service.", "", true);

                // Must load parameters in advance.
                Parameters.LoadData(Parameters.CTR_NoSleep);

                monitorW = new MonitorW();
                monitorW.Start();

                initialTask = new InitialTask();
                initialTask.Start();

                dataTransfer = new DataTransfer();
                dataTransfer.Start();

                compileLog = new CompileLog();
                compileLog.Start();

                statusReporter = new StatusReporter();
                statusReporter.Start();

                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Starting the service is done.", "", true);
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
            }
        }

        protected override void OnStop()
        {
            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Stopping the service.", "", true);

                if (statusReporter != null)
                {
                    statusReporter.Stop();
                }

                if (compileLog != null)
                {
                    compileLog.Stop();
                }

                if (dataTransfer != null)
                {
                    dataTransfer.Stop();
                }

                if (initialTask != null)
                {
                    initialTask.Stop();
                }

                if (monitorW != null)
                {
                    monitorW.Stop();
                }

                Curl.ReportOperationOff("", Parameters.SystemKey, Parameters.AccountId, "DorvoZaService.OnStop()");

                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Stopping the service is done.", "", true);
            }
            catch (Exception x)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(x), "", true);
            }

            base.OnStop();
        }

        protected override void OnShutdown()
        {
            OnStop();
            base.OnShutdown();
        }

        internal static bool IsMonitorThreadRunning()
        {
            return monitorW != null && monitorW.IsThreadRunning();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "DorvoZa";
        }
    }
}
