/*
 * WMI query kinds; WmiRunner uses the integer value as a key when it marks a query as hanging.
 */
namespace Utility
{
    public enum QueryType
    {
        hypervStorageReadWriteCount,
        Win32_Service
    }
}
