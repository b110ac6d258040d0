/*
 * Holds read, write and flush counts for a virtual storage device as floats, each starting at
 * zero.
 */
namespace Utility
{
    public class VirtualStorageDeviceCounters
    {
        public float read_count = 0;
        public float write_count = 0;
        public float flush_count = 0;
    }
}
