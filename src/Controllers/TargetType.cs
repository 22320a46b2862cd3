/*
 * Where migrated assets go. The CMS's own media is the one target.
 */
namespace Brirazo.ImageVaultMigration.Controllers
{
    public enum TargetType
    {
        Cms
    }
}
