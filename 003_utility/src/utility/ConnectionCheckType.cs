/*
 * Why a connection is checked: new host, changed credentials, or a retry.
 */
namespace Utility
{
    public enum ConnectionCheckType
    {
        NewHostConnection,
        CredentialChange,
        RetryCredentials
    }
}
