/*
 * Six product types: assessment, backup, and four management variants.
 */
namespace Utility
{
    public enum ProductType
    {
        ASSESS,
        AWS_MANAGE,
        AZURE_MANAGE,
        GCP_MANAGE,
        BACKUP,
        JALDAZA_MANAGE
    }
}
