/*
 * Three states a monitored item can report: running, stopped, or not installed.
 */
namespace Utility
{
    public enum AllStatus
    {
        RUN,
        STOP,
        NOT_INSTALLED
    }
}
