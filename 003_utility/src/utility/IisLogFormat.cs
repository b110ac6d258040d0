/*
 * The three IIS log formats a log can be written in: W3C, IIS and NCSA.
 */
namespace Utility
{
    public enum IisLogFormat
    {
        w3c,
        iis,
        ncsa
    }
}
