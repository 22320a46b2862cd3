/*
 * Options of the ImageVault migration, bound from configuration; the migration principal context takes
 * them, and none is read yet.
 */
namespace Brirazo.Common
{
    public class ImageVaultMigrationOptions
    {
    }
}
