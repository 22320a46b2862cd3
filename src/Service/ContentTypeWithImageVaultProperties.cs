/*
 * Pairs a content type with a selected set of its property definitions.
 */
using EPiServer.DataAbstraction;

namespace Brirazo.ImageVaultMigration.Service
{
    public class ContentTypeWithImageVaultProperties
    {
        public ContentType ContentType { get; set; }
        public IEnumerable<PropertyDefinition> Properties { get; set; }
    }
}
