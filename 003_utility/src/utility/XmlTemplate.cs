/*
 * Builds, reads and rewrites small XML files from fixed string templates. Each method loads a
 * template or a file's text into an XmlDocument with XmlResolver set to null, so no external
 * resources are resolved, sets element text or value attributes through XPath, and writes the
 * result back. MakeSystemKeyXML and UpdatePropertyFile pass the document through GetPrettyFormat
 * to get indented text, while MakeRegisterXml saves the document directly. Every catch block
 * rethrows ThreadInterruptedException as a new instance and otherwise gives a fallback result.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Threading;
using System.IO;

namespace Utility
{
    public class XmlTemplate
    {
        /// <summary>
        /// Register request skeleton; every element is empty except switchSupport, fixed to true,
        /// and MakeRegisterXml fills in the rest.
        /// </summary>
        public static readonly string RegisterXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + "\r\n" +
"<garnerixRegisterRequest>" + "\r\n" +
"  <custKey></custKey>" + "\r\n" +
"  <custType></custType>" + "\r\n" +
"  <publicIp></publicIp>" + "\r\n" +
"  <privateIp></privateIp>" + "\r\n" +
"  <instanceId></instanceId>" + "\r\n" +
"  <uuid></uuid>" + "\r\n" +
"  <mac></mac>" + "\r\n" +
"  <platform></platform>" + "\r\n" +
"  <hostName></hostName>" + "\r\n" +
"  <dataType></dataType>" + "\r\n" +
"  <agentlessDcSystemkey></agentlessDcSystemkey>" + "\r\n" +
"  <accountId></accountId>" + "\r\n" +
"  <switchSupport>true</switchSupport>" + "\r\n" +
"</garnerixRegisterRequest>";

        /// <summary>
        /// System key file skeleton; the key lives in the value attribute of /key/systemKey, which
        /// MakeSystemKeyXML sets and GetSystemKey and IsFormatOkForSystemKeyXml read.
        /// </summary>
        public static readonly string SystemKeyXml =
"<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + "\r\n" +
"<key>" + "\r\n" +
"  <systemKey value=\"\"/>" + "\r\n" +
"</key>";

        /// <summary>
        /// Same shape as SystemKeyXml, holding a logon user name in the value attribute of
        /// /name/logOnUserName.
        /// </summary>
        public static readonly string LogOnUserNameXml =
"<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + "\r\n" +
"<name>" + "\r\n" +
"  <logOnUserName value=\"\"/>" + "\r\n" +
"</name>";

        /// <summary>
        /// Status request skeleton: status starts as RUN, with empty slots for CPU, memory and disk
        /// figures, an upgrade version, an agent check block, one-time command sequencing and
        /// third-party status.
        /// </summary>
        public static readonly string StatusXml =
"<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + "\r\n" +
"<syveVelRequest>" + "\r\n" +
"  <request>" + "\r\n" +
"    <statusCheck status=\"RUN\">" + "\r\n" +
"      <cpuPercentage></cpuPercentage>" + "\r\n" +
"      <memoryPercentage></memoryPercentage>" + "\r\n" +
"      <memoryUsage></memoryUsage>" + "\r\n" +
"      <diskUsageOut></diskUsageOut>" + "\r\n" +
"      <diskUsageBin></diskUsageBin>" + "\r\n" +
"      <diskUsageLogs></diskUsageLogs>" + "\r\n" +
"    </statusCheck>" + "\r\n" +
"    <upgradeCheck version=\"\">" + "\r\n" +
"    </upgradeCheck>" + "\r\n" +
"    <cloudEndureAgentCheck>" + "\r\n" +
"        <installationStatus></installationStatus>" + "\r\n" +
"        <status></status>" + "\r\n" +
"        <version></version>" + "\r\n" +
"    </cloudEndureAgentCheck>" + "\r\n" +
"    <oneTimeCommandListCheck>" + "\r\n" +
"        <receivedCommand></receivedCommand>" + "\r\n" +
"        <nextSeq></nextSeq>" + "\r\n" +
"    </oneTimeCommandListCheck>" + "\r\n" +
"    <thirdPartyStatus>" + "\r\n" +
"    </thirdPartyStatus>" + "\r\n" +
"  </request>" + "\r\n" +
"</syveVelRequest>";

        /// <summary>
        /// Host record skeleton: one host element whose data lives in attributes, all empty except
        /// isRun, which defaults to 1.
        /// </summary>
        public static readonly string HostInfoXml =
"<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + "\r\n" +
"<hostInfo>" + "\r\n" +
"    <host ip=\"\" osType=\"\" dnsName=\"\" hostName=\"\" accountName=\"\" password=\"\" status=\"\" errorMsg=\"\" systemKey=\"\" isRun=\"1\" statusInterval=\"\" reachableLocalIpFromHost=\"\" internalStopReason=\"\" processCheckLastTime=\"\" uuid=\"\" lastPolledTime=\"\"/>" + "\r\n" +
"</hostInfo>";


        /// <summary>
        /// Fills each element of the register template from regInfo, with the customer key taken
        /// from Parameters instead, and saves the document without pretty formatting. With
        /// isAgentData true it writes the default register file; otherwise the file is chosen by
        /// regInfo.uuid, giving each uuid its own file. There is no catch here, so errors from
        /// saving reach the caller.
        /// </summary>
        public static void MakeRegisterXml(bool isAgentData, RegisterInfo regInfo)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;

            xmlDoc.LoadXml(RegisterXml);

            var rootNode = xmlDoc.SelectSingleNode("/garnerixRegisterRequest");

            rootNode.SelectSingleNode("custKey").InnerText = Parameters.CustomerKey;
            rootNode.SelectSingleNode("custType").InnerText = regInfo.customerType;
            rootNode.SelectSingleNode("publicIp").InnerText = regInfo.publicIp;
            rootNode.SelectSingleNode("privateIp").InnerText = regInfo.privateIp;
            rootNode.SelectSingleNode("instanceId").InnerText = regInfo.instanceId;
            rootNode.SelectSingleNode("uuid").InnerText = regInfo.uuid;
            rootNode.SelectSingleNode("mac").InnerText = regInfo.publicMac;
            rootNode.SelectSingleNode("platform").InnerText = regInfo.platform;
            rootNode.SelectSingleNode("hostName").InnerText = regInfo.hostName;
            rootNode.SelectSingleNode("dataType").InnerText = regInfo.dataType.ToString();
            rootNode.SelectSingleNode("agentlessDcSystemkey").InnerText = regInfo.agentlessDcSystemkey;
            rootNode.SelectSingleNode("accountId").InnerText = regInfo.accountId;

            if (isAgentData)
            {
                xmlDoc.Save(LocalStorage.GetRegisterFile());
            }
            else
            {
                xmlDoc.Save(LocalStorage.GetRegisterFile(regInfo.uuid));
            }
        }

        /// <summary>
        /// Writes systemKey into a fresh copy of the template and stores the indented text at file
        /// through MultipleFileAccess.
        /// </summary>
        public static void MakeSystemKeyXML(string file, string systemKey)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;

            xmlDoc.LoadXml(SystemKeyXml);

            xmlDoc.SelectSingleNode("/key/systemKey").Attributes["value"].InnerText = systemKey;

            // If formatting fails, GetPrettyFormat returns an empty string, and that empty text is
            // what gets written.
            string prettyFormat = GetPrettyFormat(xmlDoc);

            MultipleFileAccess.WriteAllText(file, prettyFormat);
        }

        /// <summary>
        /// Returns true only when the file's text parses as XML and contains a /key/systemKey node;
        /// empty text, text that will not parse, or a missing node all give false.
        /// </summary>
        public static bool IsFormatOkForSystemKeyXml(string file)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;

            string data = MultipleFileAccess.ReadAllText(file);
            // Empty content is rejected before any parsing is attempted.
            if (data == "")
            {
                return false;
            }

            try
            {
                xmlDoc.LoadXml(data);

                var node = xmlDoc.SelectSingleNode("/key/systemKey");
                if (node == null)
                {
                    // The missing node case is the only failure this method logs.
                    Logger.WriteLine(MethodInfo.GetCurrentMethod(), "Incorrect or old xml format in a file. New file will be created.", "", true);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Parse errors fall through to return false without logging; only a thread
                // interruption escapes.
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the trimmed value attribute of /key/systemKey from file; for example, a file
        /// holding value=" abc " yields "abc". A missing file, a parse error or a missing node all
        /// lead to the fallback: the current Parameters.SystemKey when isReturnWithExistingOne is
        /// set, otherwise an empty string.
        /// </summary>
        public static string GetSystemKey(string file, bool isReturnWithExistingOne = false)
        {
            try
            {
                if (FileHelper.FileExists(file))
                {
                    var xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;

                    string data = MultipleFileAccess.ReadAllText(file);
                    xmlDoc.LoadXml(data);

                    return xmlDoc.SelectSingleNode("/key/systemKey").Attributes["value"].InnerText.Trim();
                }
            }
            catch (Exception ex)
            {
                // A missing node surfaces here as a null dereference, is logged, and then falls
                // through to the fallback.
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }

            if (isReturnWithExistingOne)
            {
                return Parameters.SystemKey;
            }
            return "";
        }

        /// <summary>
        /// Edits value attributes of the property file in place; an argument passed as an empty
        /// string keeps the stored value, so callers pass only what changes. Returns an empty
        /// string on success, a fixed message when the file is absent, or the exception type and
        /// message on failure.
        /// </summary>
        public static string UpdatePropertyFile(string productType, string serverIp, string serverDomainName, string useProxy, string maxNumOfHosts, string proxyAuthenticationMethod)
        {
            try
            {
                string file = LocalStorage.GetPropertyFile();
                if (FileHelper.FileExists(file))
                {
                    var xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;

                    string data = MultipleFileAccess.ReadAllText(file);
                    xmlDoc.LoadXml(data);

                    // Example: passing only useProxy as "true" and all others as "" rewrites just
                    // /properties/use_proxy.
                    if (productType != "")
                    {
                        // If the file lacks this node, SelectSingleNode returns null, and the
                        // resulting exception is reported by the catch with nothing written to the
                        // file.
                        xmlDoc.SelectSingleNode("/properties/product_type").Attributes["value"].InnerText = productType;
                    }
                    if (serverIp != "")
                    {
                        xmlDoc.SelectSingleNode("/properties/server_ip").Attributes["value"].InnerText = serverIp;
                    }
                    if (serverDomainName != "")
                    {
                        xmlDoc.SelectSingleNode("/properties/server_domain_name").Attributes["value"].InnerText = serverDomainName;
                    }
                    if (useProxy != "")
                    {
                        xmlDoc.SelectSingleNode("/properties/use_proxy").Attributes["value"].InnerText = useProxy;
                    }
                    if (maxNumOfHosts != "")
                    {
                        xmlDoc.SelectSingleNode("/properties/max_num_of_remote_hosts").Attributes["value"].InnerText = maxNumOfHosts;
                    }
                    if (proxyAuthenticationMethod != "")
                    {
                        xmlDoc.SelectSingleNode("/properties/proxy_authentication_method").Attributes["value"].InnerText = proxyAuthenticationMethod;
                    }

                    // The file is rewritten only after every requested edit has succeeded.
                    data = GetPrettyFormat(xmlDoc);
                    MultipleFileAccess.WriteAllText(file, data);

                    return "";
                }
                else
                {
                    return "Property file does not exist.";
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
                else
                {
                    // Example: a malformed file gives a result such as "XmlException = " followed
                    // by the parser's message.
                    return (ex.GetType().Name + " = " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Serializes doc with indentation into an in-memory stream and decodes the bytes as UTF-8
        /// text; returns an empty string if anything fails, so callers writing the result would
        /// then write empty text.
        /// </summary>
        public static string GetPrettyFormat(XmlDocument doc)
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                using (var mStream = new MemoryStream())
                {
                    using (XmlWriter newWriter = XmlWriter.Create(mStream, settings))
                    {
                        doc.Save(newWriter);

                        // ToArray copies every byte written to the stream so far into an array,
                        // which is decoded here before the writer and stream are disposed.
                        return System.Text.Encoding.UTF8.GetString(mStream.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(MethodInfo.GetCurrentMethod(), Util.GetExceptionMsg(ex), "", true);
                if (ex.GetType() == typeof(ThreadInterruptedException))
                {
                    throw new ThreadInterruptedException();
                }
            }
            return "";
        }
    }
}
