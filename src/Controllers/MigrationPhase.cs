/*
 * The phase a migration job is in: assessing the vault, migrating files, updating content properties,
 * or completed.
 */
namespace Brirazo.ImageVaultMigration.Controllers
{
    public enum MigrationPhase
    {
        Assessment,
        FileMigration,
        UpdatingProperties,
        Completed
    }
}
