/*
 * A single process event kind, pinned to the integer value 20.
 */
namespace Utility
{
    public enum ProcessEventType
    {
        allProcesses = 20
    }
}
