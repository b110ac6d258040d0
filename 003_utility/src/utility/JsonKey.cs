/*
 * Names used as JSON keys: component entries, several kinds of status entry, and two further
 * entries.
 */
namespace Utility
{
    public enum JsonKey
    {
        asrConfigServer,
        asrAgent,
        dma,
        riverMeadowAgent,

        collectionStatus,

        installStatus,
        uninstallStatus,
        serviceStatus,
        commandStatus,
        assessmentStatus,

        msSql,
        ebroot
    }
}
