/*
 * Migrates one ImageVault media item and records how it went on the shared MigrationResult. It
 * first looks up the item, then fetches the detailed item with its metadata, and treats a
 * WebException as a connection failure. Items without a mapped property are marked as skipped. For
 * mapped items, a dry run records a mapping and uploads nothing. A real run hands the upload to
 * MigrationServiceCms, adds the new id to the caller's mappings and adds the bytes moved to the
 * total. Every handled path stamps CurrentDateTime and increments the processed count.
 */
using EPiServer.Core;
using ImageVault.Client.Configuration;
using ImageVault.Common.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Brirazo.ImageVaultMigration.Controllers;
using System.Net;

namespace Brirazo.ImageVaultMigration.Service
{
    public class ImageVaultMediaItemMigrator
    {
        private readonly IOptions<ImageVaultClientOptions> imageVaultClientOptions;
        private readonly IImageVaultSdkWrapper imageVaultSdkWrapper;
        private readonly MigrationResult migrationResult;
        private readonly MigrationServiceCms migrationService;
        private readonly ILogger<ImageVaultMediaItemMigrator> logger;

        public ImageVaultMediaItemMigrator(
            IOptions<ImageVaultClientOptions> imageVaultClientOptions,
            IImageVaultSdkWrapper imageVaultSdkWrapper,
            MigrationResult migrationResult,
            MigrationServiceCms migrationService,
            ILogger<ImageVaultMediaItemMigrator> logger)
        {
            this.imageVaultClientOptions = imageVaultClientOptions;
            this.imageVaultSdkWrapper = imageVaultSdkWrapper;
            this.migrationResult = migrationResult;
            this.migrationService = migrationService;
            this.logger = logger;
        }
        /// <summary>
        /// mappings is filled in by this method and must not already hold mediaItemId, because
        /// Dictionary.Add throws on a duplicate key.
        /// </summary>
        internal void MigrateItem(
            TargetType targetType,
            int mediaItemId,
            string folderId,
            Dictionary<int, string> mappings,
            bool matchAssetsByName,
            bool dryRun,
            bool hasMappedProperty,
            IList<Vault> vaults)
        {
            // An aborted job returns before any lookup, leaving the counters and results
            // untouched.
            if (migrationResult.Aborted) { return; }

            logger.LogInformation($"{migrationResult.JobId} - Starting migration for media item id={mediaItemId}");
            Media media = imageVaultSdkWrapper.GetMedia(mediaItemId);
            if (media is null)
            {
                logger.LogWarning($"{migrationResult.JobId} - Media item id={mediaItemId} not found in ImageVault");
                // Add reports whether the id is new. Only the first miss for an id adds a result
                // row, but every miss is still counted as processed below.
                lock (migrationResult.Lock)
                {
                    if (migrationResult.MissingMediaItemIds.Add(mediaItemId))
                    {
                        ImageVaultMigrationResult missingItemResult = new()
                        {
                            FileName = $"Unknown (ID: {mediaItemId})",
                            OriginalFileId = mediaItemId,
                            OriginalFileLink = imageVaultClientOptions.Value.Url?.ToString() + "/organize/Items/" + mediaItemId.ToString(),
                            AssetMigrationResultType = ImageVaultMigrationResultType.ImageVaultMediaFileMissing,
                            ErrorMessage = $"Media item with ID {mediaItemId} not found in ImageVault"
                        };
                        migrationResult.MigratedItems.Add(missingItemResult);
                    }
                    migrationResult.CurrentDateTime = DateTime.Now;
                    migrationResult.ProcessedImageVaultItemsCount++;
                }
                return;
            }

            logger.LogInformation($"{migrationResult.JobId} - Retrieved media item id={media.Id}, name='{media.Name}'");
            ImageVaultMedia mediaItem;
            try
            {
                // Only a WebException from this call is handled here. Any other exception leaves
                // the method without recording or counting the item.
                mediaItem = imageVaultSdkWrapper.GetMediaItem(mediaItemId, vaults, null);
            }
            catch (WebException ex)
            {
                logger.LogError(ex, $"{migrationResult.JobId} - Failed to retrieve media item {mediaItemId} from ImageVault. Connection timeout.");

                // The name and id come from the media found earlier, so a connection failure row
                // still identifies the item.
                ImageVaultMigrationResult connectionErrorResult = new()
                {
                    FileName = media.Name,
                    OriginalFileId = media.Id,
                    OriginalFileLink = imageVaultClientOptions.Value.Url?.ToString() + "/organize/Items/" + media.Id.ToString(),
                    AssetMigrationResultType = ImageVaultMigrationResultType.Exception,
                    ErrorMessage = "Failed to retrieve media item from ImageVault. Connection timeout."
                };
                lock (migrationResult.Lock)
                {
                    migrationResult.MigratedItems.Add(connectionErrorResult);
                    migrationResult.CurrentDateTime = DateTime.Now;
                    migrationResult.ProcessedImageVaultItemsCount++;
                }
                return;
            }
            ImageVaultMigrationResult migrated = new()
            {
                FileName = media.Name,
                OriginalFileId = media.Id,
                OriginalFileLink = imageVaultClientOptions.Value.Url?.ToString() + "/organize/Items/" + media.Id.ToString()
            };
            // Metadata comes from the detailed item fetched above, not from the basic media
            // lookup.
            migrated.Metadata = mediaItem.Metadata;
            if (hasMappedProperty)
            {
                // A dry run uploads nothing. It records the root page's reference string as both
                // the new id and the mapped value.
                if (dryRun)
                {
                    migrated.AssetMigrationResultType = ImageVaultMigrationResultType.DryRun;
                    var dryrunPlaceholder = ContentReference.RootPage.ToString();
                    migrated.NewFileId = dryrunPlaceholder;
                    // This Add is outside any try, so an id that is already mapped throws out of
                    // the method before a result is recorded.
                    mappings.Add(mediaItemId, dryrunPlaceholder);
                }
                else
                {
                    try
                    {
                        logger.LogInformation($"{migrationResult.JobId} - Uploading media item id={media.Id} to {targetType}");
                        // The returned size feeds TotalBytesProcessed. NewFileId is read back from
                        // migrated afterwards for the log line and the mapping.
                        long fileSize = migrationService.MigrateItem(targetType, migrated, media, folderId, matchAssetsByName);
                        logger.LogInformation($"{migrationResult.JobId} - Completed migration for media item id={media.Id}, newId={migrated.NewFileId}");
                        // If the id is already mapped, the throw lands in the catch below and the
                        // item is recorded as an exception.
                        mappings.Add(mediaItemId, migrated.NewFileId);

                        // The byte total is summed under the shared result's Lock, so callers that
                        // share this result concurrently do not lose additions.
                        lock (migrationResult.Lock)
                        {
                            migrationResult.TotalBytesProcessed += fileSize;
                        }
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, $"{migrationResult.JobId} - Failed migrating media item id={media.Id}");
                        migrated.AssetMigrationResultType = ImageVaultMigrationResultType.Exception;
                        // Exception.ToString includes the type and stack trace, so the stored
                        // message holds the full failure detail.
                        migrated.ErrorMessage = $"Could not upload media to {targetType}. " + e;
                    }
                }
            }
            else
            {
                // Without a mapped property the item is still recorded, but nothing is uploaded
                // and nothing is added to mappings.
                migrated.AssetMigrationResultType = ImageVaultMigrationResultType.SkippedBecauseOfLackOfAttribute;
            }

            // Each path that reaches here adds exactly one result and one processed count,
            // whatever the outcome, under the shared result's Lock as the byte total is.
            lock (migrationResult.Lock)
            {
                migrationResult.MigratedItems.Add(migrated);
                migrationResult.CurrentDateTime = DateTime.Now;
                migrationResult.ProcessedImageVaultItemsCount++;
            }
        }
    }
}
