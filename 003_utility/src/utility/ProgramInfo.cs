namespace Utility
{
    public class ProgramInfo
    {
        public string DisplayName = "";
        public string DisplayVersion = "";
        public string VersionMajor = "";
        public string VersionMinor = "";
        public string InstallDate = "";
        public string EstimatedSize = "";
        public string InstallLocation = "";
        public string Publisher = "";
    }
}
