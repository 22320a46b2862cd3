/*
 * Describes one place where an asset is used: the content item, its language and URL, the
 * referencing property, the effects applied, and how migrating that property went.
 */
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;

namespace Brirazo.ImageVaultMigration.Service
{
    public class ImageVaultAssetUsage
    {
        public string ContentLink { get; set; }
        public string ContentName { get; set; }
        public string ContentUrl { get; set; }
        public string Language { get; set; }
        public IEnumerable<string> Effects { get; set; }
        public string PropertyName { get; set; }
        public PropertyUsageType PropertyType { get; set; }
        public PropertyMigrationStatus PropertyMigrationStatus { get; set; }
        public string ErrorMessage { get; set; }
    }
}
