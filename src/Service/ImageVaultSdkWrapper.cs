/*
 * Wraps the ImageVault client for the migration. Vaults and media come from the ImageVault server at the
 * configured URL; an item's metadata values are handed on by name, and a file's bytes are downloaded
 * from the item's published URL, resolved against the site URL when it is relative. Connection failures
 * reach the callers as System.Net.WebException, as the client raises them.
 */
using ImageVault.Client;
using ImageVault.Client.Configuration;
using ImageVault.Common.Data;
using ImageVault.Common.Data.Effects;
using ImageVault.EPiServer;
using Microsoft.Extensions.Options;

namespace Brirazo.ImageVaultMigration.Service
{
    public class ImageVaultSdkWrapper : IImageVaultSdkWrapper
    {
        private readonly ImageVaultClient client;

        public ImageVaultSdkWrapper(IOptions<ImageVaultClientOptions> imageVaultClientOptions)
        {
            client = new ImageVaultClient(imageVaultClientOptions.Value);
        }

        public IList<Vault> GetVaults() => client.GetVaults();

        public IEnumerable<ImageVaultMedia> GetMediaItems(int vaultId) => client.GetMediaItems(vaultId).Select(ToImageVaultMedia).ToList();

        public Media GetMedia(int id) => client.GetMedia(id);

        /// <summary>
        /// The item is looked up by id whatever vault holds it; effects are not rendered by the server, so
        /// the same item comes back with or without them.
        /// </summary>
        public ImageVaultMedia GetMediaItem(int id, IList<Vault> vaults, IList<Effect> effects)
        {
            var media = client.GetMedia(id);
            return media == null ? null : ToImageVaultMedia(media);
        }

        public byte[] GetVersion(MediaReference media, Uri siteUrl)
        {
            var url = client.GetMedia(media.Id)?.Url ?? throw new InvalidOperationException($"ImageVault has no media item with id {media.Id}");
            return client.Download(siteUrl == null ? new Uri(url) : new Uri(siteUrl, url));
        }

        private static ImageVaultMedia ToImageVaultMedia(Media media)
        {
            return new ImageVaultMedia
            {
                Id = media.Id,
                Metadata = (media.Metadata ?? new Dictionary<string, string>()).Select(x => new KeyValuePair<string, object>(x.Key, x.Value)).ToList()
            };
        }
    }
}
