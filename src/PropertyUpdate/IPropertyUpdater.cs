/*
 * Rewrites the ImageVault usages in one kind of property of a content item (or of a block inside it,
 * with the owning content as parent) and reports the usages it found.
 */
using EPiServer.Core;
using ImageVault.Common.Data;
using Brirazo.ImageVaultMigration.Service;

namespace Brirazo.ImageVaultMigration.PropertyUpdate
{
    public interface IPropertyUpdater
    {
        PropertyUpdaterResult UpdateProperties(ContentData contentData, IContent parentContent, Dictionary<int, string> mappings, MigrationSettings settings, IList<Vault> vaults);
    }
}
