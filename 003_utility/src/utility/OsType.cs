/*
 * The three kinds of host operating system the program tells apart.
 */
namespace Utility
{
    public enum OsType
    {
        Windows,
        Linux,
        NetApp,
    }
}
