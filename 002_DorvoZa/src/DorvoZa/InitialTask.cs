using System;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Security.Permissions;

using Utility;


namespace DorvoZa
{
    internal class InitialTask : ThreadBase
    {
        CpuTimeReduction CTR = new CpuTimeReduction();

        // constructor
        public InitialTask():base(MethodBase.GetCurrentMethod().DeclaringType.Name) {}

        protected override void Run()
        {
            try
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is started.");

                System.TimeSpan timeToWaitForRegiAgent = Parameters.InitialDelay;
                DateTime now = DateTime.UtcNow;
                DateTime lastCheckTime = now;
                DateTime startTimeToWaitForRegiAgent = now;

                while (true)
                {
                    try
                    {
                        if (stopFlag)
                        {
                            break;
                        }
                        now = DateTime.UtcNow;                    
                        if (lastCheckTime + Parameters.WatchdogImmediateLogSendingInterval <= now)
                        {
                            DataTransfer.SendLogImmediately(Parameters.UploadURL, Parameters.SystemKey, Parameters.AccountId, CTR, 1, new TimeSpan(0, 1, 0));

                            lastCheckTime = now;
                        }    
                            
                        if (startTimeToWaitForRegiAgent + timeToWaitForRegiAgent <= now)
                        {
                            break;
                        }
                        Thread.Sleep(Parameters.DefaultSleepTime);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                    }
                }

                if (!stopFlag)
                {

                    ConnectionChecker.AddDnsNameToHostsIfNeeded(Parameters.ServerDomainName, Parameters.ServerIp, false);

                    // send RDY (not RUN) signal immiately
                    //
                    // Account ID will be received in response message and Agent will use the Account ID.
                    // That is why we need to wait for Agent to be registered.
                    //
                    Curl.ReportOperationOn("", Parameters.SystemKey, Parameters.AccountId, 10);

                    // register Agent
                    //
                    RegisterAgent(20, Parameters.CTR);
                    ////Check memory
                    Util.CheckMemory("After InitialTask.RegisterAgent()");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
            }
            Logger.WriteLine(MethodBase.GetCurrentMethod(), "Thread is stopped.");
        }


        // register agent by sending http message.
        // if System Key is changed, it will save it to file and change it in memory.
        internal void RegisterAgent(int maxAttempts, CpuTimeReduction CTR)
        {
            try
            {
                RegisterInfo registerInfo = new RegisterInfo();

                // get public IP address
                //
                Util.GetSmallestPublicPrivateIP(Util.GetIpDic(CTR), ref registerInfo.publicIp, ref registerInfo.privateIp, ref registerInfo.publicMac, CTR);

                // get host name
                //
                registerInfo.hostName = Util.GetHostName();

                CTR.ReduceCpuTime();

                // We cannot use UUID from WMI ComputerSystemProduct in Win32 because it returns the same value for all VMware VMs.
                // We cannot find any field for UUID for VMware VM in Windows OS. In stead, we can use other fields like instance ID, public IP, private IP, host name, serial #, etc.
                //

                // Here we do not generate UUID but use previous UUID, which is generated as "GUID+public MAC+private MAC".
                Parameters.GenerateNewUuid = "0";

                // get UUID
                registerInfo.uuid = Util.GetUuid(CTR);
                registerInfo.platform = OsType.Windows.ToString().ToUpper();

                registerInfo.dataType = Parameters.IsAgentlessDC ? (int)DataType.agentlessDC : (int)DataType.agent;
                Logger.WriteLine(null, "Here is host info.");
                Logger.WriteLine(null, "Version      = " + Parameters.Version);
                Logger.WriteLine(null, "Product type = " + Parameters.ProdType);
                Logger.WriteLine(null, "Current runtime .NET version = " + Environment.Version);
                Logger.WriteLine(null, "Customer key = " + (string.IsNullOrEmpty(Parameters.CustomerKey) ? "" : "********"));
                Logger.WriteLine(null, "Platform     = " + registerInfo.platform);
                Logger.WriteLine(null, "UUID         = " + registerInfo.uuid);
                Logger.WriteLine(null, "Host name    = " + registerInfo.hostName);
                Logger.WriteLine(null, "Public IP    = " + registerInfo.publicIp);
                Logger.WriteLine(null, "Private IP   = " + registerInfo.privateIp);
                Logger.WriteLine(null, "MAC address  = " + registerInfo.publicMac);
                Logger.WriteLine(null, "Data type    = " + registerInfo.dataType.ToString());

                // get Instance Id
                CloudInfo cloudInfo = new CloudInfo();

                cloudInfo.GetCloudInfo(Parameters.ProdType, CTR);

                registerInfo.customerType = cloudInfo.vendor;
                registerInfo.instanceId = cloudInfo.cloudInstanceId;
                registerInfo.accountId = cloudInfo.accountId;
                Logger.WriteLine(null, "Here is Cloud info.");
                Logger.WriteLine(null, "Service provider = " + registerInfo.customerType);
                Logger.WriteLine(null, "Instance ID      = " + registerInfo.instanceId);
                Logger.WriteLine(null, "Account ID       = " + registerInfo.accountId);

                XmlTemplate.MakeRegisterXml(true, registerInfo);

                CTR.ReduceCpuTime();

                // register Agent
                bool isNewRegistration = false;
                string newSystemKey = Curl.RegisterAgent("", Parameters.RegisterURL, maxAttempts, "Garnerix Agent", ref isNewRegistration, CTR);

                // change system key
                if (newSystemKey != "" && Parameters.SystemKey != newSystemKey)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "System key is changed.");
                    
                    XmlTemplate.MakeSystemKeyXML(LocalStorage.GetPreviousSystemKeyFile(), Parameters.SystemKey);

                    XmlTemplate.MakeSystemKeyXML(LocalStorage.GetSystemKeyFile(), newSystemKey);                    
                    Parameters.SystemKey = newSystemKey;
                }

                // change Account ID
                if (registerInfo.accountId != "" && Parameters.AccountId != registerInfo.accountId )
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Account ID is changed. Old = " + Parameters.AccountId + ". New = " + registerInfo.accountId +".");

                    JsonTemplate.MakeAccountIdJson(LocalStorage.GetAccountIdFile(), registerInfo.accountId);                            

                    Parameters.AccountId = registerInfo.accountId;
                }

                if (Parameters.PublicIP != registerInfo.publicIp)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Public IP is changed. Old = " + Parameters.PublicIP + ". New = " + registerInfo.publicIp + ".");
                    Parameters.PublicIP = registerInfo.publicIp;
                }

                // send log immediately
                DataTransfer.SendLogImmediately(Parameters.UploadURL, Parameters.SystemKey, Parameters.AccountId, CTR, 2, Parameters.CurlWaitingTime_OFF);
                CTR.ReduceCpuTime();
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
        }

    }
}
