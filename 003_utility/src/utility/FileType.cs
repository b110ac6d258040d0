/*
 * Classifies a file as Windows data, one of two Windows log kinds, Linux data, or unknown.
 */
namespace Utility
{
    public enum FileType
    {
        WindowsData,
        WindowsLog,
        WindowsCloudEndureLog,
        LinuxData,
        Unknown
    }
}
