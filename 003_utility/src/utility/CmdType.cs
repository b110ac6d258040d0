/*
 * Separates commands that run continuously from commands that run one time.
 */
namespace Utility
{
    public enum CmdType
    {
        continuousCmd,
        oneTimeCmd,
    }
}
