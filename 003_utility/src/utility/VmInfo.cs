/*
 * Holds a virtual machine's element name, BIOS GUID and OS name, each defaulting to an empty
 * string.
 */
namespace Utility
{
    public class VmInfo
    {
        public string elementName = "";
        public string biosGuid = "";
        public string osName = "";
    }
}
