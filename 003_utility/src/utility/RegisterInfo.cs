namespace Utility
{
    public class RegisterInfo
    {
        public string publicIp = "";
        public string privateIp = "";
        public string publicMac = "";
        public string hostName = "";
        public string uuid = "";
        public string platform = "";
        public string customerType = "";
        public string instanceId = "";
        public string accountId = "";
        public string agentlessDcSystemkey = "";
        public int dataType = 1;
    }
}
