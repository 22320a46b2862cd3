/*
 * How migrating one usage of an asset went. A usage starts as NotMigrated; Success means the property was
 * rewritten, and ValidationError or GeneralError mean the content could not be saved afterwards.
 */
namespace Brirazo.ImageVaultMigration.Service
{
    public enum PropertyMigrationStatus
    {
        NotMigrated,
        Success,
        Skipped,
        DryRun,
        Exception,
        ValidationException,
        ValidationError,
        GeneralError
    }
}
