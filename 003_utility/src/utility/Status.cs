/*
 * A two-way result: Ok or Error.
 */
namespace Utility
{
    public enum Status
    {
        Ok,
        Error,
    }
}
