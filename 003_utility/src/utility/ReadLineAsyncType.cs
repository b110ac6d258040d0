namespace Utility
{
    public enum ReadLineAsyncType
    {
        normal,
        asrConfigurationServer
    }
}
