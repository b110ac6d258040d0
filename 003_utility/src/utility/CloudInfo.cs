using System;
using System.Management;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Utility
{
    public class CloudInfo
    {
        public string vendor = "";
        public string cloudInstanceId = "";
        public string instanceType = "";
        public string publicIp = "";
        public string zone = "";
        public string otherInfo = "";
        public string accountId = "";
        public string errorMsg = "";

        public bool GetCloudInfo(ProductType productType, CpuTimeReduction CTR)
        {
            try
            {
                errorMsg = "";

                if (productType == ProductType.JALDAZA_MANAGE)
                {
                    if (Parameters.IsDebugMsi)
                    {
                        vendor = "ONPREM";
                        return true;
                    }

                    GetAnyCloudInfo(CTR);
                    if (vendor == "")
                    {
                        vendor = "ONPREM";
                    }
                }
                else if (productType == ProductType.AWS_MANAGE)
                {
                    GetAwsCloudInfo();
                    if (!Parameters.IsDebugMsi)
                    {
                        if (vendor == "")
                        {
                            errorMsg = "The machine is not a virtual machine in AWS. Please try to install the agent in an AWS virtual machine.";
                        }
                        else if (cloudInstanceId == "")
                        {
                            errorMsg = "The machine is a virtual machine in AWS. However, it failed to find an instance ID for the machine.";
                        }
                        else if (accountId == "")
                        {
                            errorMsg = "The machine is a virtual machine in AWS. However, it failed to find an account ID for the machine.";
                        }
                    }
                }
                else if (productType == ProductType.AZURE_MANAGE)
                {
                    GetAzureCloudInfo();
                    if (vendor == "")
                    {
                        errorMsg = "The machine is not a virtual machine in Azure. Please try to install the agent in an Azure virtual machine.";
                    }
                    else if (cloudInstanceId == "")
                    {
                        errorMsg = "The machine is a virtual machine in Azure. However, it failed to find a vm ID for the machine.";
                    }
                    else if (accountId == "")
                    {
                        errorMsg = "The machine is a virtual machine in Azure. However, it failed to find a subscription ID for the machine.";
                    }
                }
                else if (productType == ProductType.GCP_MANAGE)
                {
                    GetGcpCloudInfo(CTR);
                    if (vendor == "")
                    {
                        errorMsg = "The machine is not a virtual machine in GCP. Please try to install the agent in a GCP virtual machine.";
                    }
                    else if (cloudInstanceId == "")
                    {
                        errorMsg = "The machine is a virtual machine in GCP. However, it failed to find an instance ID for the machine.";
                    }
                    else if (accountId == "")
                    {
                        errorMsg = "The machine is a virtual machine in GCP. However, it failed to find a numeric project ID for the machine.";
                    }
                }

                if (errorMsg == "")
                {
                    return true;
                }

                Logger.WriteLine(MethodBase.GetCurrentMethod(), errorMsg);
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
            return false;
        }

        public void GetAnyCloudInfo(CpuTimeReduction CTR)
        {
            try
            {
                // Get CloudInfo from AWS.
                GetAwsCloudInfo();
                if (vendor != "")
                {
                    return;
                }
                CTR.ReduceCpuTime();

                // Get CloudInfo from GCP.
                GetGcpCloudInfo(CTR);
                if (vendor != "")
                {
                    return;
                }
                CTR.ReduceCpuTime();

                // Get CloudInfo from Azure.
                GetAzureCloudInfo();
                if (vendor != "")
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
        }

        public void GetAwsCloudInfo()
        {
            try
            {
                string headerUrl = "http://" + Parameters.CloudMetadataAddress + "/latest";
                string authToken = Curl.GetMetadata(headerUrl + "/meta-data/instance-id");
                string curlToken = "";
                // Since AWS will use V2 by default, we need to verify if the instance required V1.
                if (authToken == "")
                {
                    string token = Curl.GetMetadata("-X PUT \"" + headerUrl + "/api/token\" -H \"X-aws-ec2-metadata-token-ttl-seconds: 600\"");
                    if (token == "")
                    {
                        return;
                    }
                    curlToken = "-H \"X-aws-ec2-metadata-token: " + token + "\" ";
                    authToken = Curl.GetMetadata(curlToken + headerUrl + "/meta-data/instance-id");
                    if (authToken == "")
                    {
                        return;
                    }
                }

                if (authToken.Length > 500)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Too long cloud instance id = " + authToken);
                    return;
                }
                vendor = "AWS";
                cloudInstanceId = authToken;
                instanceType = Curl.GetMetadata(curlToken + headerUrl + "/meta-data/instance-type");
                publicIp = Curl.GetMetadata(curlToken + headerUrl + "/meta-data/public-ipv4");
                zone = Curl.GetMetadata(curlToken + headerUrl + "/meta-data/placement/availability-zone");
                otherInfo = Curl.GetMetadata(curlToken + headerUrl + "/dynamic/instance-identity/document");

                // Get accountId from other info.
                bool jsonIsVerified = false;
                JObject jObject = null;
                try
                {
                    jObject = JObject.Parse(otherInfo);
                    jsonIsVerified = true;
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Incorrect json format. Other info = " + otherInfo.Substring(0, Math.Min(otherInfo.Length, 4000)));
                    if (ex.GetType() == typeof(System.Threading.ThreadInterruptedException))
                    {
                        throw new System.Threading.ThreadInterruptedException();
                    }
                }

                if (jsonIsVerified && jObject != null)
                {
                    string accountId = (string)jObject["accountId"];
                    if (accountId == null)
                    {
                        Logger.WriteLine(MethodBase.GetCurrentMethod(), "otherInfo does not include accountId json key. Other info = " + otherInfo.Substring(0, Math.Min(otherInfo.Length, 4000)));
                    }
                    this.accountId = accountId ?? "";
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
        }

        public void GetGcpCloudInfo(CpuTimeReduction CTR)
        {
            try
            {
                string headerUrl = "http://" + Parameters.CloudMetadataAddress + "/computeMetadata/v1";
                string header = "-H \"Metadata-Flavor: Google\"";
                string recursive = "?alt=text " + header;
                string authToken = Curl.GetMetadata(headerUrl + "/instance/id" + recursive);
                if (authToken == "")
                {
                    return;
                }

                if (authToken.Length > 500)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Too long cloud instance id = " + authToken);
                    return;
                }
                vendor = "GCP";
                cloudInstanceId = authToken;
                string[] machineType = Regex.Split(Curl.GetMetadata(headerUrl + "/instance/machine-type" + recursive), "/");
                instanceType = machineType[machineType.Length - 1];
                CTR.ReduceCpuTime();
                publicIp = Curl.GetMetadata(headerUrl + "/instance/network-interfaces/0/access-configs/0/external-ip" + recursive);
                string[] zone = Regex.Split(Curl.GetMetadata(headerUrl + "/instance/zone" + recursive), "/");
                this.zone = zone[zone.Length - 1];
                otherInfo = Curl.GetMetadata(headerUrl + "/instance/?recursive=true " + header);
                accountId = Curl.GetMetadata(headerUrl + "/project/numeric-project-id" + recursive);
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
        }

        public void GetAzureCloudInfo()
        {
            try
            {
                string headerUrl = "http://" + Parameters.CloudMetadataAddress + "/metadata/instance";
                string recursive = "?api-version=2017-12-01&format=text -H Metadata:true";
                string recursiveOtherInfo = "?api-version=2017-12-01&format=json -H Metadata:true";
                string authToken = Curl.GetMetadata(headerUrl + "/compute/vmId" + recursive);
                if (authToken == "")
                {
                    return;
                }

                if (authToken.Length > 500)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Too long cloud instance id = " + authToken);
                    return;
                }
                vendor = "AZURE";
                cloudInstanceId = authToken;
                instanceType = Curl.GetMetadata(headerUrl + "/compute/vmSize" + recursive);
                publicIp = Curl.GetMetadata(headerUrl + "/network/interface/0/ipv4/ipAddress/0/publicIpAddress" + recursive);
                zone = Curl.GetMetadata(headerUrl + "/compute/location" + recursive);
                otherInfo = Curl.GetMetadata(headerUrl + recursiveOtherInfo);
                accountId = Curl.GetMetadata(headerUrl + "/compute/subscriptionId" + recursive);
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                if (ex.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
        }
    }
}
