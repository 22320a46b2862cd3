/*
 * How migrating one asset went: uploaded as new CMS media, reused from a same-named asset in the target
 * folder, only mapped in a dry run, skipped, missing from ImageVault, an XHTML image without a media id,
 * or failed with an exception.
 */
namespace Brirazo.ImageVaultMigration.Service
{
    public enum ImageVaultMigrationResultType
    {
        Uploaded,
        ReusedExisting,
        DryRun,
        SkippedBecauseOfLackOfAttribute,
        ImageVaultMediaFileMissing,
        XhtmlImageNotMigrated,
        Exception
    }
}
