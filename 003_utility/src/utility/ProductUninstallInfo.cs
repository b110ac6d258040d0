namespace Utility
{
    public class ProductUninstallInfo
    {
        public string uninstallString = "";
        public string quietUninstallString = "";
    }
}
