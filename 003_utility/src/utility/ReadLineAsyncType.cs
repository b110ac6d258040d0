/*
 * Selects one of five variants of asynchronous line reading.
 */
namespace Utility
{
    public enum ReadLineAsyncType
    {
        normal,
        asrConfigurationServer,
        StandardError,
        OnlyOutput,
        Type1
    }
}
