/*
 * Migrates ImageVault media references held directly in a content item's properties. For each one
 * it finds the mapped target asset, migrating it on demand when the run starts from a CMS node. It
 * then records a usage on the asset's migration result and writes the resolved CMS link into a
 * companion property chosen by PropertyMatcher. The original MediaReference property is left as it
 * is, and nothing here saves the content. Dry runs and already filled companion properties stop
 * right after the usage is recorded.
 */
using EPiServer.Editor;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using ImageVault.Client;
using ImageVault.EPiServer;
using Microsoft.Extensions.Logging;
using Brirazo.ImageVaultMigration.Controllers;
using Brirazo.ImageVaultMigration.Service;
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ImageVault.Common.Data.Effects;
using ImageVault.Common.Data;

namespace Brirazo.ImageVaultMigration.PropertyUpdate
{
    /// <summary>
    /// Used with resources (media items) used directly in a property,
    /// making it direct-referred to the ImageVault item, not from CMS files/raster files as the ImageVault propertymedia was created from.
    /// </summary>
    public class MediaReferencePropertyUpdater : IPropertyUpdater
    {
        /// <summary>
        /// Shared per job; its MigratedItems list holds each asset's result, and usages are
        /// attached to it.
        /// </summary>
        private readonly MigrationResult migrationResult;
        private readonly CmsPropertyUpdater cmsPropertyUpdater;
        private readonly ImageVaultPropertyScanner imageVaultPropertyScanner;
        private readonly ImageVaultMediaItemMigrator imageVaultMediaItemMigrator;
        private readonly PropertyMatcher propertyMatcher;
        private readonly ILogger<MediaReferencePropertyUpdater> logger;

        public MediaReferencePropertyUpdater(
            MigrationResult migrationResult,
            CmsPropertyUpdater cmsPropertyUpdater,
            ImageVaultPropertyScanner imageVaultPropertyScanner,
            ImageVaultMediaItemMigrator imageVaultMediaItemMigrator,
            PropertyMatcher propertyMatcher,
            ILogger<MediaReferencePropertyUpdater> logger
            )
        {
            this.migrationResult = migrationResult;
            this.cmsPropertyUpdater = cmsPropertyUpdater;
            this.imageVaultPropertyScanner = imageVaultPropertyScanner;
            this.imageVaultMediaItemMigrator = imageVaultMediaItemMigrator;
            this.propertyMatcher = propertyMatcher;
            this.logger = logger;
        }

        public PropertyUpdaterResult UpdateProperties(
            ContentData contentData,
            IContent parentContent,
            Dictionary<int, string> mappings,
            MigrationSettings settings,
            IList<Vault> vaults)
        {
            var contentTypeWithProperties = imageVaultPropertyScanner.GetMediaReferenceProperties(contentData.ContentTypeID);
            var contentType = contentTypeWithProperties.ContentType;
            var properties = contentTypeWithProperties.Properties;

            if (properties.Any() == false)
            {
                return PropertyUpdaterResult.Empty();
            }

            var contentReference = parentContent.ContentLink;
            logger.LogInformation($"{migrationResult.JobId} - Processing content item {contentReference}");
            var usages = new List<ImageVaultAssetUsage>();

            foreach (var propertyDefinition in properties)
            {
                var originalValue = contentData.GetPropertyValue<MediaReference>(propertyDefinition.Name);

                // No media?
                if (originalValue is null)
                {
                    continue;
                }

                // An id of zero or less means the property holds a reference object without an
                // actual image.
                if (originalValue.Id <= 0)
                {
                    logger.LogInformation($"{migrationResult.JobId} - Property {propertyDefinition.Name} on {contentReference} has an empty media reference (id={originalValue.Id}), skipping");
                    continue;
                }

                // skip nonmaster property
                if (!ReferenceEquals(contentData, parentContent) || propertyDefinition.LanguageSpecific || parentContent.IsMasterLanguageBranch())
                {
                    // Reached when contentData is a nested block rather than the parent itself,
                    // when the property is language specific, or when the parent is the master
                    // branch. Only a shared property read on a non-master language of the parent
                    // itself is passed over. A null companion name from PropertyMatcher means
                    // there is nowhere to write, so the property is skipped before any mapping or
                    // migration work.
                    var updatePropertyName = propertyMatcher.GetUpdatedPropertyName(contentType, propertyDefinition);
                    var isMediaAttributeProperty = updatePropertyName is not null;

                    if (!isMediaAttributeProperty)
                    {
                        logger.LogInformation($"{migrationResult.JobId} - Property {propertyDefinition.Name} on {contentReference} skipped (attribute mode w/o attribute)");
                        continue;
                    }

                    // mappings links ImageVault ids to target item id strings collected by earlier
                    // migration in this job.
                    if (mappings.TryGetValue(originalValue.Id, out var mappedTargetItemId) == false)
                    {
                        // On-demand: if called from CMS with MigrateFromCMSNode configured, but referenced media isn't in the file mapping yet
                        if (settings.MigrateFromCMSNode != null)
                        {
                            logger.LogInformation($"{migrationResult.JobId} - On-demand migrating media id={originalValue.Id} for content {contentReference} property {propertyDefinition.Name}");

                            // hasMappedProperty receives isMediaAttributeProperty, which is always
                            // true here because properties without a companion name were skipped
                            // above.
                            imageVaultMediaItemMigrator.MigrateItem(
                                targetType: settings.TargetType,
                                mediaItemId: originalValue.Id,
                                folderId: settings.FolderId,
                                mappings: mappings,
                                matchAssetsByName: settings.MatchAssetsByName,
                                dryRun: settings.DryRun,
                                hasMappedProperty: isMediaAttributeProperty,
                                vaults: vaults);
                        }
                        else
                        {
                            // Without MigrateFromCMSNode, unmapped references are never migrated
                            // here; only existing mappings are used.
                            logger.LogInformation($"{migrationResult.JobId} - No mapping for media id={originalValue.Id} (vault mode), skipping property {propertyDefinition.Name} on {contentReference}");
                            continue;
                        }
                    }

                    // We have just migrated the media item if required, let's try to find the mapping again
                    // We try again after on-demand migrating with CMS.
                    if (mappings.TryGetValue(originalValue.Id, out mappedTargetItemId) == false)
                    {
                        // Reached only if the on-demand migration added no entry to this same
                        // mappings dictionary, for example after a failed migration.
                        logger.LogWarning($"{migrationResult.JobId} - Mapping still missing after migration attempt for media id={originalValue.Id} on {contentReference}");
                        continue;
                    }

                    // If we have just migrated the media item, it should be in the migration result;
                    var migratedItem = migrationResult.MigratedItems.FirstOrDefault(x => x.OriginalFileId == originalValue.Id);

                    // Matched by OriginalFileId; if several results share the id, the first one is
                    // used.
                    if (migratedItem == null)
                    {
                        logger.LogWarning($"{migrationResult.JobId} - Migration result not found for mapped (media id={originalValue.Id}) on {contentReference}");
                        continue;
                    }

                    // Materialised once so the same list feeds the usage description and the
                    // variant lookup below.
                    var effects = originalValue.Effects.ToList();

                    // The usage is created and attached before the skip, dry-run and update
                    // branches, so every found reference is counted whatever happens next.
                    var usage = new ImageVaultAssetUsage
                    {
                        ContentLink = contentReference.ToString(),
                        ContentName = parentContent.Name,
                        ContentUrl = PageEditing.GetEditUrl(contentReference),
                        Effects = effects.Select(x => x.ToString()),
                        Language = parentContent.LanguageBranch(),
                        PropertyName = propertyDefinition.Name,
                        PropertyType = PropertyUsageType.MediaReference
                    };

                    migratedItem.AddUsage(usage);
                    usages.Add(usage);

                    // We can skip properties we don't care about. By doing this we get the count also between runs.
                    if (settings.SkipAlreadyMappedProperties)
                    {
                        // Property.Get returns null for a missing property, and the pattern {
                        // IsNull: false } treats that as empty. Only a present, non-empty
                        // companion value causes the skip.
                        if (contentData.Property.Get(updatePropertyName) is { IsNull: false })
                        {
                            usage.PropertyMigrationStatus = PropertyMigrationStatus.Skipped;
                            logger.LogInformation($"{migrationResult.JobId} - Property {updatePropertyName} on {contentReference} already has a value, skipping (SkipAlreadyMappedProperties=true)");
                            continue;
                        }
                    }

                    // DryRun
                    if (settings.DryRun)
                    {
                        usage.PropertyMigrationStatus = PropertyMigrationStatus.DryRun;
                        logger.LogInformation($"{migrationResult.JobId} - DryRun: would update property {updatePropertyName} on {contentReference} -> {mappedTargetItemId}");
                        continue;
                    }

                    try
                    {
                        // Only the ContentReference of this result is used, not its status. A
                        // reused variant (Skipped) still has a link, so the property is written
                        // and marked Success. The failure results carry no link and end in the
                        // warning below.
                        var updatedReference = cmsPropertyUpdater.GetUpdatedMediaReference(
                            targetType: settings.TargetType,
                            originalValue: originalValue,
                            existingItem: migratedItem,
                            folderId: settings.FolderId,
                            effects: effects,
                            vaults: vaults
                        );

                        if (updatedReference?.ContentReference is null)
                        {
                            logger.LogWarning($"{migrationResult.JobId} - Failed to resolve migrated asset content link for media id={originalValue.Id} on {contentReference}");
                            continue;
                        }

                        // This sets the in-memory value only; contentData is not saved here.
                        contentData.Property[updatePropertyName].Value = updatedReference.ContentReference;
                        usage.PropertyMigrationStatus = PropertyMigrationStatus.Success;
                        logger.LogInformation($"{migrationResult.JobId} - Updated property {updatePropertyName} on {contentReference} to {updatedReference.ContentReference}");
                    }
                    catch (ValidationException ex)
                    {
                        // Validation failures are recorded on this usage only, leaving the asset's
                        // result unchanged.
                        logger.LogError(ex, $"{migrationResult.JobId} - Error updating property {propertyDefinition.Name} on {contentReference}");
                        usage.ErrorMessage = ex.ToString();
                        usage.PropertyMigrationStatus = PropertyMigrationStatus.ValidationException;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure marks the whole asset's result as Exception, which
                        // affects every usage of that asset, while this usage keeps its default
                        // status.
                        logger.LogError(ex, $"{migrationResult.JobId} - Error updating property {propertyDefinition.Name} on {contentReference}");
                        migratedItem.ErrorMessage = ex.ToString();
                        migratedItem.AssetMigrationResultType = ImageVaultMigrationResultType.Exception;
                    }
                }
            }

            return new PropertyUpdaterResult(usages);
        }
    }
}
