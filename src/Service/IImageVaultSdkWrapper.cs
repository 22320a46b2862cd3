/*
 * What the migration needs from ImageVault: the vaults, a vault's media items, one media item (null when
 * ImageVault has no such item), the item with its metadata, and a file's bytes. A refused or timed-out
 * connection surfaces as System.Net.WebException.
 */
using ImageVault.Common.Data;
using ImageVault.Common.Data.Effects;
using ImageVault.EPiServer;

namespace Brirazo.ImageVaultMigration.Service
{
    public interface IImageVaultSdkWrapper
    {
        IList<Vault> GetVaults();
        IEnumerable<ImageVaultMedia> GetMediaItems(int vaultId);
        Media GetMedia(int id);
        ImageVaultMedia GetMediaItem(int id, IList<Vault> vaults, IList<Effect> effects);
        byte[] GetVersion(MediaReference media, Uri siteUrl);
    }
}
