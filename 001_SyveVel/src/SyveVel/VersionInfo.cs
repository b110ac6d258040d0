namespace SyveVel
{
    // Version resource strings of a file (ConnectionLogger.GetVersionInfo).
    class VersionInfo
    {
        public string FileDescription = "";
        public string ProductName = "";
        public string CompanyName = "";
    }
}
