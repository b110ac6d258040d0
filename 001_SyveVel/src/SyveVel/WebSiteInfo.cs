/*
 * Two plain data holders: a flat record of string fields describing one web site, and a per-site
 * setting that keeps ports, IP addresses and host names as lists.
 */
using System.Collections.Generic;

namespace SyveVel
{
    internal class WebSiteInfo
    {
        public string siteName = "";
        public string port = "";
        /// <summary>
        /// Unlike the other fields, this one starts with a non-empty default.
        /// </summary>
        public string ip = "0.0.0.0";
        public string hostName = "";
        public string applicationPath = "";
        public string physicalPath = "";
        public string applicationPool = "";
        public string mainDll = "";
        public string description = "";
        public string productName = "";
        public string companyName = "";
        public string bindingInfo = "";

    }

    internal class WebServerSetting
    {
        public string siteName = "";
        /// <summary>
        /// These lists start empty rather than null.
        /// </summary>
        public List<string> port = new List<string>();
        public List<string> ip = new List<string>();
        public List<string> hostName = new List<string>();
    }
}
