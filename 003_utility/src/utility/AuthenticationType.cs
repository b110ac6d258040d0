/*
 * Two ways of signing in: Windows credentials or SQL Server credentials.
 */
namespace Utility
{
    public enum AuthenticationType
    {
        Windows,
        SqlServer
    }
}
