/*
 * Detects whether the host is a cloud VM by querying the instance metadata service of AWS, GCP or
 * Azure through Curl.GetMetadata, and records vendor, instance ID, instance type, public IP, zone,
 * a raw metadata document and account ID in public string fields. GetCloudInfo is the entry point:
 * it picks the probes from the product type, then checks the filled fields and sets errorMsg for
 * the first missing one. Each Get*CloudInfo probe writes fields only after it reads a non-empty
 * instance ID, so a probe that finds nothing leaves earlier values untouched. That is why vendor
 * still being "" means no cloud was detected.
 */
using System;
using System.Management;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Utility
{
    public class CloudInfo
    {
        /// <summary>
        /// Set to "ONPREM", "AWS", "GCP" or "AZURE". It stays "" until a probe or GetCloudInfo
        /// assigns it, and callers test for "" to mean no cloud found.
        /// </summary>
        public string vendor = "";
        public string cloudInstanceId = "";
        public string instanceType = "";
        public string publicIp = "";
        public string zone = "";
        /// <summary>
        /// Raw instance metadata. For AWS it is the instance identity JSON document, and the
        /// account ID is parsed from it. For GCP and Azure it is stored without being parsed.
        /// </summary>
        public string otherInfo = "";
        /// <summary>
        /// AWS account ID, GCP numeric project ID or Azure subscription ID, depending on which
        /// probe succeeded.
        /// </summary>
        public string accountId = "";
        public string errorMsg = "";

        /// <summary>
        /// Returns true when the product type's checks pass and false when errorMsg was set or an
        /// exception was caught. Only errorMsg is reset here, so fields from an earlier call on the
        /// same object persist unless a probe overwrites them. Product types not matched below
        /// leave errorMsg "" and return true without probing.
        /// </summary>
        public bool GetCloudInfo(ProductType productType, CpuTimeReduction CTR)
        {
            try
            {
                errorMsg = "";

                if (productType == ProductType.JALDAZA_MANAGE)
                {
                    // In debug mode the host is treated as on-premises without touching any
                    // metadata endpoint.
                    if (Parameters.IsDebugMsi)
                    {
                        vendor = "ONPREM";
                        return true;
                    }

                    // If none of the three clouds answers, the host is treated as on-premises
                    // rather than as an error, so this branch never sets errorMsg.
                    GetAnyCloudInfo(CTR);
                    if (vendor == "")
                    {
                        vendor = "ONPREM";
                    }
                }
                else if (productType == ProductType.AWS_MANAGE)
                {
                    GetAwsCloudInfo();
                    // Unlike Azure and GCP, the AWS checks are skipped in debug mode, so a debug
                    // run returns true even with empty fields.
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

                // The checks above are ordered vendor, then instance ID, then account ID, so only
                // the first missing item is reported.
                if (errorMsg == "")
                {
                    return true;
                }

                Logger.WriteLine(MethodBase.GetCurrentMethod(), errorMsg);
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodBase.GetCurrentMethod(), Util.GetExceptionMsg(ex));
                // The exact-type check lets an interruption reach the caller as a new
                // ThreadInterruptedException. Every other exception is only logged and the method
                // returns false.
                if (ex.GetType() == typeof(System.Threading.ThreadInterruptedException))
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
            return false;
        }

        /// <summary>
        /// Probes AWS, then GCP, then Azure, and stops at the first probe that sets vendor. When
        /// all three find nothing, vendor stays "" and the caller decides what that means.
        /// </summary>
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
                // Called between probes, only after the previous probe found nothing.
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

        /// <summary>
        /// Tries the metadata request without a token first. If that returns nothing, it requests a
        /// session token and sends it as a header on every later request. Returning early leaves
        /// vendor "", which callers read as "not AWS".
        /// </summary>
        public void GetAwsCloudInfo()
        {
            try
            {
                string metadataUrl = "http://" + Parameters.CloudMetadataAddress + "/latest";
                string instanceId = Curl.GetMetadata(metadataUrl + "/meta-data/instance-id");
                string curlToken = "";
                // Since AWS will use V2 by default, we need to verify if the instance required V1.
                if (instanceId == "")
                {
                    // A PUT with a 600-second TTL header asks for the token. An empty reply ends
                    // the probe, so the host is not treated as AWS.
                    string token = Curl.GetMetadata("-X PUT \"" + metadataUrl + "/api/token\" -H \"X-aws-ec2-metadata-token-ttl-seconds: 600\"");
                    if (token == "")
                    {
                        return;
                    }
                    // When the unauthenticated request succeeded, curlToken stays "", so the
                    // concatenations below send plain requests.
                    curlToken = "-H \"X-aws-ec2-metadata-token: " + token + "\" ";
                    instanceId = Curl.GetMetadata(curlToken + metadataUrl + "/meta-data/instance-id");
                    if (instanceId == "")
                    {
                        return;
                    }
                }

                // The length check runs before vendor is set, so an instance ID longer than 500
                // characters makes the host look like it is not on AWS at all.
                if (instanceId.Length > 500)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Too long cloud instance id = " + instanceId);
                    return;
                }
                vendor = "AWS";
                cloudInstanceId = instanceId;
                instanceType = Curl.GetMetadata(curlToken + metadataUrl + "/meta-data/instance-type");
                publicIp = Curl.GetMetadata(curlToken + metadataUrl + "/meta-data/public-ipv4");
                zone = Curl.GetMetadata(curlToken + metadataUrl + "/meta-data/placement/availability-zone");
                otherInfo = Curl.GetMetadata(curlToken + metadataUrl + "/dynamic/instance-identity/document");

                // Get accountId from other info.
                bool jsonIsVerified = false;
                JObject jObject = null;
                // A parse failure is logged with at most 4000 characters of the document and is
                // not rethrown. The other fields stay set, and the accountId field keeps its
                // previous value.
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
                    // This local shadows the field, hence this.accountId below. A missing
                    // "accountId" key yields null, which is logged and stored as "".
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

        /// <summary>
        /// Uses the required Metadata-Flavor header on every request. As with AWS, an empty or
        /// overlong instance ID returns before any field is written.
        /// </summary>
        public void GetGcpCloudInfo(CpuTimeReduction CTR)
        {
            try
            {
                string metadataUrl = "http://" + Parameters.CloudMetadataAddress + "/computeMetadata/v1";
                string header = "-H \"Metadata-Flavor: Google\"";
                // The space before the header keeps it a separate argument when appended after the
                // query string.
                string recursive = "?alt=text " + header;
                string instanceId = Curl.GetMetadata(metadataUrl + "/instance/id" + recursive);
                if (instanceId == "")
                {
                    return;
                }

                if (instanceId.Length > 500)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Too long cloud instance id = " + instanceId);
                    return;
                }
                vendor = "GCP";
                cloudInstanceId = instanceId;
                // Machine type comes back as a path, so only the last "/" segment is kept. For
                // example, "projects/123/machineTypes/e2-medium" gives "e2-medium". An empty reply
                // splits to a single "" and gives "".
                string[] machineType = Regex.Split(Curl.GetMetadata(metadataUrl + "/instance/machine-type" + recursive), "/");
                instanceType = machineType[machineType.Length - 1];
                // Called after vendor and instance ID are set, between the type request and the
                // remaining requests.
                CTR.ReduceCpuTime();
                publicIp = Curl.GetMetadata(metadataUrl + "/instance/network-interfaces/0/access-configs/0/external-ip" + recursive);
                // Same last-segment rule as machine type, so a path ending in
                // "zones/us-central1-a" gives "us-central1-a".
                string[] zone = Regex.Split(Curl.GetMetadata(metadataUrl + "/instance/zone" + recursive), "/");
                this.zone = zone[zone.Length - 1];
                // The whole instance tree is requested with recursive=true and without alt=text,
                // and it is stored unparsed.
                otherInfo = Curl.GetMetadata(metadataUrl + "/instance/?recursive=true " + header);
                accountId = Curl.GetMetadata(metadataUrl + "/project/numeric-project-id" + recursive);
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

        /// <summary>
        /// Reads leaf values in text format and the full instance document in JSON format. The same
        /// empty or 500-character instance ID rule decides whether anything is written.
        /// </summary>
        public void GetAzureCloudInfo()
        {
            try
            {
                string metadataUrl = "http://" + Parameters.CloudMetadataAddress + "/metadata/instance";
                // Every leaf request here carries the Metadata:true header and the same API
                // version as the JSON request below.
                string recursive = "?api-version=2017-12-01&format=text -H Metadata:true";
                string recursiveOtherInfo = "?api-version=2017-12-01&format=json -H Metadata:true";
                string instanceId = Curl.GetMetadata(metadataUrl + "/compute/vmId" + recursive);
                if (instanceId == "")
                {
                    return;
                }

                if (instanceId.Length > 500)
                {
                    Logger.WriteLine(MethodBase.GetCurrentMethod(), "Too long cloud instance id = " + instanceId);
                    return;
                }
                // Vendor is set before the remaining requests. If one of them throws, the catch
                // leaves the earlier fields filled and the later ones unchanged.
                vendor = "AZURE";
                cloudInstanceId = instanceId;
                instanceType = Curl.GetMetadata(metadataUrl + "/compute/vmSize" + recursive);
                // Reads only the first interface's first IPv4 public address.
                publicIp = Curl.GetMetadata(metadataUrl + "/network/interface/0/ipv4/ipAddress/0/publicIpAddress" + recursive);
                // The zone field receives the VM's location value here, not an availability zone.
                zone = Curl.GetMetadata(metadataUrl + "/compute/location" + recursive);
                otherInfo = Curl.GetMetadata(metadataUrl + recursiveOtherInfo);
                // Stored as returned, so an empty reply makes GetCloudInfo report a missing
                // subscription ID.
                accountId = Curl.GetMetadata(metadataUrl + "/compute/subscriptionId" + recursive);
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
