/*
 * Six data source kinds, numbered one to six so each integer stays fixed.
 */
namespace Utility
{
    public enum DataType
    {
        agent = 1,
        agentlessDC = 2,
        hostManagedByAgentlessDC = 3,
        netScanner = 4,
        netAppHostManagedByAgentlessDC = 5,
        proxy = 6,
    }
}
