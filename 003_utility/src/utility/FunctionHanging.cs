namespace Utility
{
    /// <summary>The WMI functions that can hang; the numbers are QueryType's (Parameters.FuncHangingOrNotDic).</summary>
    public enum FunctionHanging
    {
        GetCountsForVirtualStorageDevice = QueryType.hypervStorageReadWriteCount,
        GetServicesData = QueryType.Win32_Service
    }
}
