namespace Utility
{
    public class IpDicElement
    {
        public string mac = "";
        public string mask = "";
    }
}
