/*
 * Resolves which CMS media item a migrated ImageVault media reference should point to. It starts
 * from the item an earlier migration created (its NewFileId). When the reference carries effects,
 * it creates or reuses a variant file kept in a subfolder named after that item under the
 * configured folder. Every outcome, failures included, comes back as an UpdatePropertyResult
 * rather than an exception, so the caller decides what to log and record. A result without a
 * ContentReference means no link could be resolved.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Cms.Shell;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using ImageVault.Client;
using ImageVault.EPiServer;
using Brirazo.ImageVaultMigration.Controllers;
using Brirazo.ImageVaultMigration.Service;
using System;
using System.Linq;
using System.Collections.Generic;
using ImageVault.Common.Data;
using ImageVault.Common.Data.Effects;

namespace Brirazo.ImageVaultMigration.PropertyUpdate
{
    /// <summary>
    /// Interesting notable API docs related to ImageVault EPi:
    /// https://docs.imagevault.se/client/examples/update-metadata/episerver_update_metadata_v11
    /// https://docs.imagevault.se/client/3rd-party/albelli/implementation_guide_sample_epi_media
    /// https://docs.imagevault.se/client/thinmedia/thin_media_macro
    /// https://docs.imagevault.se/client/3rd-party/albelli-csharp/implementation_guide_full_sample_episerver10_long
    /// https://docs.imagevault.se/client/examples/change-picture-without-altering-property/episerver_change_picture_less_api_v11
    /// </summary>
    public class CmsPropertyUpdater
    {
        private readonly IContentRepository contentRepository;
        private readonly MigrationServiceCms migrationServiceCms;
        private readonly IImageVaultSdkWrapper imageVaultSdkWrapper;
        /// <summary>
        /// Supplies the JobId that prefixes every message built here.
        /// </summary>
        private readonly MigrationResult migrationResult;

        public CmsPropertyUpdater(
            IContentRepository contentRepository,
            MigrationServiceCms migrationServiceCms,
            IImageVaultSdkWrapper imageVaultSdkWrapper,
            MigrationResult migrationResult
            )
        {
            this.contentRepository = contentRepository;
            this.migrationServiceCms = migrationServiceCms;
            this.imageVaultSdkWrapper = imageVaultSdkWrapper;
            this.migrationResult = migrationResult;
        }

        /// <summary>
        /// Turns the mapping's target id string, such as "123", directly into a ContentReference
        /// with ContentReference.Parse.
        /// </summary>
        public virtual ContentReference GetUpdatedReference(TargetType targetType, string mappedTargetItemId)
        {
            return ContentReference.Parse(mappedTargetItemId);
        }

        /// <summary>
        /// Returns the link a media property should take. With no effects it is the already
        /// migrated item itself; with effects it is a per-effects copy, created on first use and
        /// reused afterwards. The two early failures return only a Message, so ContentReference is
        /// null and PropertyMigrationStatus keeps its default.
        /// </summary>
        public virtual UpdatePropertyResult GetUpdatedMediaReference(TargetType targetType, MediaReference originalValue, ImageVaultMigrationResult existingItem, string folderId, IList<Effect> effects, IList<Vault> vaults)
        {
            //Let's try to find the content link of the item
            if (!ContentReference.TryParse(existingItem.NewFileId, out var foundReference))
            {
                return new UpdatePropertyResult { Message = $"Failed to find reference with {existingItem.NewFileId}" };
            }

            // TryGet returns false rather than throwing when the mapped id no longer loads as
            // content, for example a deleted asset.
            if (!contentRepository.TryGet(foundReference, out IContent alreadyMigratedItem))
            {
                return new UpdatePropertyResult { Message = $"Failed to load IContent with {foundReference} reference" };
            }

            // This is the result when effects is empty; it is replaced only on the create path
            // below.
            var newContentLink = alreadyMigratedItem.ContentLink;

            if (effects.Any())
            {
                //Let's find a folder where we will move it to with all effects.
                var desiredFolderReference = new ContentReference(folderId);
                // Get, unlike the TryGet calls above, throws when folderId doesn't resolve to a
                // ContentFolder, and that exception reaches the caller.
                var desiredFolder = contentRepository.Get<ContentFolder>(desiredFolderReference);
                // Variants are grouped in a child folder named exactly like the migrated item.
                // Equals is an ordinal, case-sensitive match, so "Logo.png" and "logo.png" get
                // separate folders, and the first match wins if several exist.
                var folderForEffectsMedia = contentRepository.GetChildren<ContentFolder>(desiredFolder.ContentLink).FirstOrDefault(x => x.Name.Equals(alreadyMigratedItem.Name));

                if (folderForEffectsMedia == null)
                {
                    folderForEffectsMedia = contentRepository.GetDefault<ContentFolder>(desiredFolder.ContentLink);
                    folderForEffectsMedia.Name = alreadyMigratedItem.Name;
                    // AccessLevel.NoAccess means no access check is made on save. The folder must
                    // be saved, so it has a ContentLink, before media can be created under it.
                    contentRepository.Save(folderForEffectsMedia, AccessLevel.NoAccess);
                }

                // The variant's name combines the item name with a hash of the effect list. Two
                // properties using the same effects on the same image therefore resolve to the
                // same name, and so to the same file.
                var fileNameWithEffects = ImageVaultEffectHasher.GetFileNameWithEffectsHash(effects, alreadyMigratedItem.Name);
                var alreadyCreatedItem = contentRepository.GetChildren<MediaData>(folderForEffectsMedia.ContentLink).FirstOrDefault(x => x.Name.Equals(fileNameWithEffects));

                // Reusing scenario
                if (alreadyCreatedItem != null)
                {
                    // For example, a second property with the same crop on the same image finds
                    // the file made for the first one and gets its link with status Skipped.
                    return new UpdatePropertyResult
                    {
                        ContentReference = alreadyCreatedItem.ContentLink,
                        Message = $"{migrationResult.JobId} - We already have a file with the same name {alreadyCreatedItem.Name} in folder {folderForEffectsMedia.Name} ({folderForEffectsMedia.ContentLink})",
                        PropertyMigrationStatus = PropertyMigrationStatus.Skipped
                    };
                }

                ImageVaultMedia media;
                Uri siteUri;

                try
                {
                    // Fetches the item with the effects applied; its Metadata is copied onto the
                    // new asset below.
                    media = imageVaultSdkWrapper.GetMediaItem(originalValue.Id, vaults, effects);
                }
                catch (Exception ex)
                {
                    return new UpdatePropertyResult
                    {
                        Message = $"{migrationResult.JobId} - Failed to retrieve media item {originalValue.Id} from ImageVault during property update. " + ex,
                        PropertyMigrationStatus = PropertyMigrationStatus.Exception
                    };
                }

                // The site URL is captured before the try so the error message below can include
                // it.
                siteUri = EPiServer.Web.SiteDefinition.Current.SiteUrl;

                try
                {
                    // Downloads the file for originalValue relative to the site URL, creates it
                    // under the variant folder with the hashed name, then saves it with the
                    // service's default save action; its new link becomes the result.
                    var file = imageVaultSdkWrapper.GetVersion(originalValue, siteUri);
                    var newMedia = migrationServiceCms.SaveAsset(folderForEffectsMedia.ContentLink, fileNameWithEffects, file, media.Metadata);
                    contentRepository.Save(newMedia, migrationServiceCms.DefaultSaveAction, AccessLevel.NoAccess);
                    newContentLink = newMedia.ContentLink;
                    return new UpdatePropertyResult
                    {
                        ContentReference = newContentLink,
                        PropertyMigrationStatus = PropertyMigrationStatus.Success
                    };
                }
                catch (Exception ex)
                {
                    return new UpdatePropertyResult
                    {
                        Message = $"{migrationResult.JobId} - Failed to retrieve version {originalValue.Id} from siteUrl {siteUri} from ImageVault during property update. " + ex,
                        PropertyMigrationStatus = PropertyMigrationStatus.Exception
                    };
                }
            }

            // On the no-effects path the status and Message keep their defaults; only
            // ContentReference is filled.
            return new UpdatePropertyResult
            {
                ContentReference = newContentLink
            };
        }
    }
}
