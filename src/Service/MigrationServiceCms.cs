/*
 * Moves ImageVault media into the CMS's own media. PopulateTargetFolderItems reads what the target folder
 * already holds; MigrateItem reuses a same-named asset from it when asked to match by name, and otherwise
 * downloads the original file, creates the media with SaveAsset and saves it. SaveAsset makes a new,
 * unsaved media item of the type the CMS picks for the file's extension, holding the bytes, with each
 * metadata value copied onto the property of the same name.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.Web;
using EPiServer.Web.Routing;
using ImageVault.Common.Data;
using ImageVault.EPiServer;
using Brirazo.ImageVaultMigration.Controllers;

namespace Brirazo.ImageVaultMigration.Service
{
    public class MigrationServiceCms
    {
        private readonly IContentRepository contentRepository;
        private readonly IContentTypeRepository contentTypeRepository;
        private readonly ContentMediaResolver contentMediaResolver;
        private readonly IImageVaultSdkWrapper imageVaultSdkWrapper;
        private readonly IUrlResolver urlResolver;
        private readonly Dictionary<string, MediaData> targetFolderItems = new Dictionary<string, MediaData>();

        public MigrationServiceCms(
            IContentRepository contentRepository,
            IContentTypeRepository contentTypeRepository,
            ContentMediaResolver contentMediaResolver,
            IImageVaultSdkWrapper imageVaultSdkWrapper,
            IUrlResolver urlResolver)
        {
            this.contentRepository = contentRepository;
            this.contentTypeRepository = contentTypeRepository;
            this.contentMediaResolver = contentMediaResolver;
            this.imageVaultSdkWrapper = imageVaultSdkWrapper;
            this.urlResolver = urlResolver;
        }

        /// <summary>Migrated media is published at once, so content can link to it.</summary>
        public SaveAction DefaultSaveAction => SaveAction.Publish;

        public void PopulateTargetFolderItems(string folderId)
        {
            targetFolderItems.Clear();
            if (!ContentReference.TryParse(folderId, out var folder))
            {
                return;
            }
            foreach (var item in contentRepository.GetChildren<MediaData>(folder))
            {
                targetFolderItems.TryAdd(item.Name, item);
            }
        }

        public long MigrateItem(TargetType targetType, ImageVaultMigrationResult migrated, Media media, string folderId, bool matchAssetsByName)
        {
            long bytesMoved = 0;
            if (matchAssetsByName && targetFolderItems.TryGetValue(media.Name, out var asset))
            {
                migrated.AssetMigrationResultType = ImageVaultMigrationResultType.ReusedExisting;
            }
            else
            {
                var bytes = imageVaultSdkWrapper.GetVersion(new MediaReference { Id = media.Id }, SiteDefinition.Current.SiteUrl);
                asset = SaveAsset(ContentReference.Parse(folderId), media.Name, bytes, migrated.Metadata);
                contentRepository.Save(asset, DefaultSaveAction, AccessLevel.NoAccess);
                targetFolderItems[media.Name] = asset;
                migrated.AssetMigrationResultType = ImageVaultMigrationResultType.Uploaded;
                bytesMoved = bytes.LongLength;
            }

            migrated.NewFileId = asset.ContentLink.ToString();
            migrated.NewFileLink = urlResolver.GetUrl(asset.ContentLink, null, new UrlResolverArguments());
            migrated.Type = asset.GetType().Name;
            return bytesMoved;
        }

        public MediaData SaveAsset(ContentReference folder, string name, byte[] bytes, IEnumerable<KeyValuePair<string, object>> metadata)
        {
            var mediaType = contentMediaResolver.GetFirstMatching(Path.GetExtension(name))
                ?? throw new NotSupportedException($"No media type handles the extension of {name}");
            var asset = contentRepository.GetDefault<MediaData>(folder, contentTypeRepository.Load(mediaType).ID);
            asset.Name = name;
            asset.BinaryData = bytes;
            foreach (var value in metadata ?? Enumerable.Empty<KeyValuePair<string, object>>())
            {
                var property = asset.Property.Get(value.Key);
                if (property != null)
                {
                    property.Value = value.Value;
                }
            }
            return asset;
        }
    }
}
