/*
 * Rewrites ImageVault img tags inside XhtmlString properties so they point at media already moved
 * into the CMS, and records each image occurrence as an asset usage. UpdateProperties walks the
 * XHtml properties of a content type and sends list properties and single properties to separate
 * handlers. Both handlers resolve the target property through PropertyMatcher and pass each HTML
 * fragment to ProcessXhtmlContent, which parses it, looks up or triggers migration of each media
 * id through the shared mappings dictionary, and rewrites src attributes. The shared
 * MigrationResult gathers usages and unmigratable images across calls. Content data is written
 * only outside dry runs, either through SaveUpdatedProperty or by a plain copy to a redirected
 * target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Editor;
using EPiServer.Web;
using EPiServer.Web.Routing;
using HtmlAgilityPack;
using ImageVault.Common.Data;
using Microsoft.Extensions.Logging;
using Brirazo.ImageVaultMigration.Controllers;
using Brirazo.ImageVaultMigration.Service;

namespace Brirazo.ImageVaultMigration.PropertyUpdate
{
    public class XHtmlPropertyUpdater : IPropertyUpdater
    {
        /// <summary>
        /// Shared across every call. Its MigratedItems list is searched for mapped targets and also
        /// appended to for images without a media id, and its JobId prefixes every log line.
        /// </summary>
        MigrationResult _migrationResult;
        ImageVaultPropertyScanner _imageVaultPropertyScanner;
        CmsPropertyUpdater _cmsPropertyUpdater;
        IUrlResolver _urlResolver;
        ImageVaultMediaItemMigrator _mediaItemMigrator;
        PropertyMatcher _propertyMatcher;
        ILogger<XHtmlPropertyUpdater> _logger;

        /// <summary>Attribute name carrying the ImageVault media id on img tags in XHtml.</summary>
        public const string DataMediaIDAttribute = XhtmlImageVaultScanner.DataMediaIdAttribute;

        public XHtmlPropertyUpdater(
            MigrationResult migrationResult,
            ImageVaultPropertyScanner imageVaultPropertyScanner,
            CmsPropertyUpdater cmsPropertyUpdater,
            IUrlResolver urlResolver,
            ImageVaultMediaItemMigrator imageVaultMediaItemMigrator,
            PropertyMatcher propertyMatcher,
            ILogger<XHtmlPropertyUpdater> logger)
        {
            _migrationResult = migrationResult;
            _imageVaultPropertyScanner = imageVaultPropertyScanner;
            _cmsPropertyUpdater = cmsPropertyUpdater;
            _urlResolver = urlResolver;
            _mediaItemMigrator = imageVaultMediaItemMigrator;
            _propertyMatcher = propertyMatcher;
            _logger = logger;
        }

        public PropertyUpdaterResult UpdateProperties(ContentData contentData, IContent parentContent,
            Dictionary<int, string> mappings, MigrationSettings settings, IList<Vault> vaults)
        {
            var contentTypeWithXhtmlProperties = _imageVaultPropertyScanner.GetXHtmlProperties(contentData.ContentTypeID);

            // When the type has no XHtml properties, nothing is read or written and an empty
            // result is returned.
            if (!contentTypeWithXhtmlProperties.Properties.Any())
            {
                return PropertyUpdaterResult.Empty();
            }

            var usages = new List<ImageVaultAssetUsage>();

            foreach (var propertyDefinition in contentTypeWithXhtmlProperties.Properties)
            {
                // List-kind properties hold IList<XhtmlString> and are handled item by item. Every
                // other kind is read as a single XhtmlString.
                if (propertyDefinition.Kind == PropertyDefinitionKind.List)
                {
                    usages.AddRange(ProcessXhtmlListProperty(contentData, parentContent, propertyDefinition, contentTypeWithXhtmlProperties.ContentType, mappings, settings, vaults));
                    continue;
                }

                usages.AddRange(ProcessSingleXhtmlProperty(contentData, parentContent, propertyDefinition, contentTypeWithXhtmlProperties, mappings, settings, vaults));
            }

            return new PropertyUpdaterResult(usages, settings.CopyXhtmlPropertiesWithoutImagesToMigrate);
        }

        /// <summary>
        /// Processes a single XHtmlString property: scans the raw HTML for ImageVault references,
        /// migrates each one encountered and rewrites the tags to point to the migrated media.
        /// </summary>
        private IEnumerable<ImageVaultAssetUsage> ProcessSingleXhtmlProperty(
            ContentData contentData,
            IContent parentContent,
            PropertyDefinition propertyDefinition,
            ContentTypeWithImageVaultProperties contentTypeWithXhtmlProperties,
            Dictionary<int, string> mappings,
            MigrationSettings settings,
            IList<Vault> vaults)
        {
            var xhtmlString = contentData.GetPropertyValue<XhtmlString>(propertyDefinition.Name);

            if (xhtmlString == null)
            {
                _logger.LogInformation($"{_migrationResult.JobId} - XHtml: Property {propertyDefinition.Name} on {parentContent.ContentLink} is null, skipping");
                return Array.Empty<ImageVaultAssetUsage>();
            }

            if (xhtmlString.IsEmpty)
            {
                _logger.LogInformation($"{_migrationResult.JobId} - XHtml: Property {propertyDefinition.Name} on {parentContent.ContentLink} is empty, skipping");
                return Array.Empty<ImageVaultAssetUsage>();
            }

            // Avoid processing the root page in other languages than the master language if the property is not language specific
            if (contentData == (ContentData)parentContent && !propertyDefinition.LanguageSpecific && !parentContent.IsMasterLanguageBranch())
            {
                return Array.Empty<ImageVaultAssetUsage>();
            }

            // A null name means there is no redirect attribute. Properties on the model are then
            // rewritten in place, while properties not on the model are left untouched.
            var updatedPropertyName = _propertyMatcher.GetUpdatedPropertyName(contentTypeWithXhtmlProperties.ContentType, propertyDefinition);

            if (updatedPropertyName == null)
            {
                if (!propertyDefinition.ExistsOnModel)
                {
                    _logger.LogInformation($"{_migrationResult.JobId} - Property {propertyDefinition.Name} on {parentContent.ContentLink} skipped (not on model)");
                    return Array.Empty<ImageVaultAssetUsage>();
                }

                // Send property to replace by itself
                updatedPropertyName = propertyDefinition.Name;
            }

            var result = ProcessXhtmlContent(xhtmlString, contentData, parentContent, propertyDefinition,
                                             updatedPropertyName, mappings, settings, vaults, "property");

            // A count of zero covers two cases: no ImageVault tags, or tags found but none
            // migrated because they were unmapped, skipped or failed. Outside a dry run the
            // original value is still copied when a redirect target exists, so the target is not
            // left empty, unless images were skipped because the target already holds a migrated
            // value. Usages already added to migration results stay there, but none are
            // returned from here.
            if (result.MigratedImagesCount == 0)
            {
                if (!settings.DryRun && updatedPropertyName != propertyDefinition.Name
                    && !result.Usages.Any(x => x.PropertyMigrationStatus == PropertyMigrationStatus.Skipped))
                {
                    _logger.LogInformation($"{_migrationResult.JobId} - XHtml: No ImageVault images in property {propertyDefinition.Name} on {parentContent.ContentLink}, copying value as-is to {updatedPropertyName}");
                    contentData.Property[updatedPropertyName].Value = xhtmlString;
                }
                else
                {
                    _logger.LogInformation($"{_migrationResult.JobId} - XHtml: No ImageVault images updated in property {propertyDefinition.Name} on {parentContent.ContentLink}, skipping save");
                }

                return Array.Empty<ImageVaultAssetUsage>();
            }

            // In a dry run MigratedImagesCount can be positive while HasChanges stays false, so
            // this branch never writes during a dry run. The usages are still returned for
            // reporting.
            if (!settings.DryRun && result.HasChanges)
            {
                SaveUpdatedProperty(contentData, updatedPropertyName, result.UpdatedXhtml, result.Usages);
            }

            return result.Usages;
        }

        /// <summary>
        /// Processes a list/array of XhtmlString properties. The updated items are collected in a new list
        /// instead of modifying the original list, because the original list still has "is published"-status.
        /// Updating the original list in place leads to an exception when saving, and the inactive properties will be missing.
        /// </summary>
        private IEnumerable<ImageVaultAssetUsage> ProcessXhtmlListProperty(
            ContentData contentData,
            IContent parentContent,
            PropertyDefinition propertyDefinition,
            ContentType contentType,
            Dictionary<int, string> mappings,
            MigrationSettings settings,
            IList<Vault> vaults)
        {
            var xhtmlStrings = contentData.GetPropertyValue<IList<XhtmlString>>(propertyDefinition.Name);

            // A null list and a list with zero items are treated the same way, and neither is
            // saved.
            if (xhtmlStrings == null || !xhtmlStrings.Any())
            {
                _logger.LogInformation($"{_migrationResult.JobId} - XHtml: List property {propertyDefinition.Name} on {parentContent.ContentLink} is null or empty, skipping");
                return Array.Empty<ImageVaultAssetUsage>();
            }

            var updatedPropertyName = _propertyMatcher.GetUpdatedPropertyName(contentType, propertyDefinition);

            if (updatedPropertyName == null)
            {
                if (!propertyDefinition.ExistsOnModel)
                {
                    _logger.LogInformation($"{_migrationResult.JobId} - List property {propertyDefinition.Name} on {parentContent.ContentLink} skipped (not on model)");
                    return Array.Empty<ImageVaultAssetUsage>();
                }

                // Send property to replace by itself
                updatedPropertyName = propertyDefinition.Name;
            }

            // Example: the items [null, html with two ImageVault images that both update, plain
            // text] give updatedStrings [null, rewritten html, original], hasChanges true and
            // migratedImagesCount 2. The whole three-item list is then saved in the same order.
            var updatedStrings = new List<XhtmlString>();
            var hasChanges = false;
            var migratedImagesCount = 0;
            var usages = new List<ImageVaultAssetUsage>();

            for (var i = 0; i < xhtmlStrings.Count; i++)
            {
                var xhtmlString = xhtmlStrings[i];

                // Null or empty items are kept in place so that positions in the saved list match
                // the original.
                if (xhtmlString == null || xhtmlString.IsEmpty)
                {
                    _logger.LogInformation($"{_migrationResult.JobId} - XHtml: List item {i} in property {propertyDefinition.Name} on {parentContent.ContentLink} is null or empty, keeping original");
                    updatedStrings.Add(xhtmlString);
                    continue;
                }

                var result = ProcessXhtmlContent(xhtmlString, contentData, parentContent, propertyDefinition,
                                                 updatedPropertyName, mappings, settings, vaults, $"list item {i}");

                usages.AddRange(result.Usages);

                if (result.HasChanges)
                {
                    updatedStrings.Add(result.UpdatedXhtml);
                    hasChanges = true;
                    migratedImagesCount += result.MigratedImagesCount;
                    _logger.LogInformation($"{_migrationResult.JobId} - XHtml: Updated list item {i} with {result.MigratedImagesCount} migrated image(s) in property {propertyDefinition.Name} on {parentContent.ContentLink}");
                }
                else
                {
                    updatedStrings.Add(xhtmlString);
                    // Dry runs never set HasChanges, so their would-be counts are added here only
                    // to keep the no-images log below accurate.
                    if (settings.DryRun && result.MigratedImagesCount > 0)
                    {
                        migratedImagesCount += result.MigratedImagesCount;
                    }
                }
            }

            // The list is saved once, after all items have been processed.
            if (hasChanges && !settings.DryRun)
            {
                SaveUpdatedProperty(contentData, updatedPropertyName, updatedStrings, usages);
            }
            else if (migratedImagesCount == 0)
            {
                _logger.LogInformation($"{_migrationResult.JobId} - XHtml: No ImageVault images found in list property {propertyDefinition.Name} on {parentContent.ContentLink}, skipping save");
            }

            return usages;
        }

        private XhtmlProcessResult ProcessXhtmlContent(
            XhtmlString xhtmlString,
            ContentData contentData,
            IContent parentContent,
            PropertyDefinition originalPropertyDefinition,
            string updatedPropertyName,
            Dictionary<int, string> mappings,
            MigrationSettings settings,
            IList<Vault> vaults,
            string contextDescription)
        {
            // The fragment is parsed into an HtmlAgilityPack document. The scanner's references
            // hold nodes of this same document, so attribute edits on them appear when the
            // document is serialized at the end.
            var rawXhtml = xhtmlString.ToString();
            var doc = new HtmlDocument();
            doc.LoadHtml(rawXhtml);

            var references = XhtmlImageVaultScanner.FindImageVaultImages(doc);

            if (references.Count == 0)
            {
                _logger.LogInformation($"{_migrationResult.JobId} - XHtml: No ImageVault <img> tags found in {contextDescription} {originalPropertyDefinition.Name} on {parentContent.ContentLink}, keeping original");
                return new XhtmlProcessResult
                {
                    UpdatedXhtml = xhtmlString,
                    HasChanges = false,
                    MigratedImagesCount = 0,
                    Usages = new List<ImageVaultAssetUsage>()
                };
            }

            var migratedImagesCount = 0;
            var hasChanges = false;
            var usages = new List<ImageVaultAssetUsage>();

            foreach (var reference in references)
            {
                // A reference without a media id cannot be mapped. It is recorded as a NotMigrated
                // usage on a result shared per URL and then skipped.
                if (!reference.MediaId.HasValue)
                {
                    _logger.LogInformation($"{_migrationResult.JobId} - XHtml: ImageVault image src={reference.Src} has no usable {DataMediaIDAttribute} in {contextDescription} {originalPropertyDefinition.Name} on {parentContent.ContentLink}, cannot migrate");
                    usages.Add(RecordImageWithoutMediaId(reference.Src, parentContent, originalPropertyDefinition));
                    continue;
                }

                var mediaId = reference.MediaId.Value;

                // Unmapped ids are migrated on demand only when a source CMS node is configured.
                // The migrator receives the same mappings dictionary, so the lookup is repeated
                // below and the image is skipped if its id is still absent.
                if (!mappings.TryGetValue(mediaId, out var mappedTargetItemId))
                {
                    if (settings.MigrateFromCMSNode != null)
                    {
                        _logger.LogInformation($"{_migrationResult.JobId} - On-demand migrating media id={mediaId} for content {parentContent.ContentLink} property {originalPropertyDefinition.Name} {contextDescription}");
                        _mediaItemMigrator.MigrateItem(settings.TargetType, mediaId, settings.FolderId, mappings, settings.MatchAssetsByName, settings.DryRun, true, vaults);
                    }
                    else
                    {
                        _logger.LogInformation($"{_migrationResult.JobId} - XHtml: No mapping found for mediaId={mediaId} in {contextDescription} {originalPropertyDefinition.Name} on {parentContent.ContentLink}, skipping");
                        continue;
                    }
                }

                if (!mappings.TryGetValue(mediaId, out mappedTargetItemId))
                {
                    _logger.LogWarning($"{_migrationResult.JobId} - Mapping still missing after migration attempt for media id={mediaId} in {contextDescription} on {parentContent.ContentLink}");
                    continue;
                }

                // The matching migration result is found by its ImageVault id (a dry run maps every
                // item to one placeholder id) and receives the usage, so usages are tracked per asset.
                var migrationResult = _migrationResult.MigratedItems.FirstOrDefault(x => x.OriginalFileId == mediaId);
                if (migrationResult == null)
                {
                    _logger.LogInformation($"{_migrationResult.JobId} - XHtml: Migration result not found for mapped target {mappedTargetItemId} (mediaId={mediaId}) in {contextDescription} {originalPropertyDefinition.Name} on {parentContent.ContentLink}, skipping");
                    continue;
                }

                // The link without a version records the usage per content item rather than per
                // version, and it also serves as the basis for the edit URL.
                var parentContentLink = parentContent.ContentLink.ToReferenceWithoutVersion();
                var assetUsage = new ImageVaultAssetUsage
                {
                    ContentLink = parentContentLink.ToString(),
                    ContentName = parentContent.Name,
                    ContentUrl = PageEditing.GetEditUrl(parentContentLink),
                    Effects = Array.Empty<string>(),
                    Language = parentContent.LanguageBranch(),
                    PropertyName = originalPropertyDefinition.Name,
                    PropertyType = PropertyUsageType.XHtml
                };

                migrationResult.AddUsage(assetUsage);
                usages.Add(assetUsage);

                // With SkipAlreadyMappedProperties, an image is left alone when the target
                // property already holds a non-empty XhtmlString that does not contain
                // "/imagevault/publishedmedia/". Skipped images are not counted and do not set
                // hasChanges.
                if (settings.SkipAlreadyMappedProperties)
                {
                    var updatedPropertyData = contentData.Property.Get(updatedPropertyName);
                    if (updatedPropertyData != null && !updatedPropertyData.IsNull)
                    {
                        if (updatedPropertyData.Value is XhtmlString existingXhtmlString
                            && !existingXhtmlString.IsEmpty
                            && !existingXhtmlString.ToString().Contains("/imagevault/publishedmedia/"))
                        {
                            assetUsage.PropertyMigrationStatus = PropertyMigrationStatus.Skipped;
                            _logger.LogInformation($"{_migrationResult.JobId} - XHtml: Property {updatedPropertyName} on {parentContent.ContentLink} already has value and no ImageVault references, skipping image mediaId={mediaId} (SkipAlreadyMappedProperties=true)");
                            continue;
                        }
                    }
                }

                // In a dry run the image is counted, but the node is not touched and hasChanges
                // stays false.
                if (settings.DryRun)
                {
                    assetUsage.PropertyMigrationStatus = PropertyMigrationStatus.DryRun;
                    _logger.LogInformation($"{_migrationResult.JobId} - XHtml: DryRun - would update <img> mediaId={mediaId} in {contextDescription} {originalPropertyDefinition.Name} on {parentContent.ContentLink}");
                    migratedImagesCount++;
                    continue;
                }

                try
                {
                    // The target reference is resolved from the mapped id and turned into an
                    // edit-mode URL in the master language, which then replaces src.
                    var newContentReference = _cmsPropertyUpdater.GetUpdatedReference(settings.TargetType, mappedTargetItemId);
                    var newUrl = _urlResolver.GetUrl(newContentReference, LanguageSelector.MasterLanguage().LanguageBranch, new UrlResolverArguments { ContextMode = ContextMode.Edit });

                    reference.Node.SetAttributeValue("src", newUrl);

                    // The media id attribute is removed after src is rewritten, so the updated tag
                    // no longer carries the ImageVault id.
                    reference.Node.Attributes.Remove(DataMediaIDAttribute);

                    migratedImagesCount++;
                    hasChanges = true;
                    assetUsage.PropertyMigrationStatus = PropertyMigrationStatus.Success;
                    _logger.LogInformation($"{_migrationResult.JobId} - XHtml: Updated <img> mediaId={mediaId} -> {newUrl} in {contextDescription} {originalPropertyDefinition.Name} on {parentContent.ContentLink}");
                }
                catch (Exception ex)
                {
                    assetUsage.ErrorMessage = ex.ToString();
                    assetUsage.PropertyMigrationStatus = PropertyMigrationStatus.Exception;
                    _logger.LogError(ex, $"{_migrationResult.JobId} - Error updating property {originalPropertyDefinition.Name} and trying to migrate item with id {mappedTargetItemId}");
                }
            }

            XhtmlString updatedXhtmlString;
            // Only a pass outside a dry run with at least one successful rewrite produces a new
            // XhtmlString. Otherwise the original instance is returned unchanged.
            if (hasChanges && !settings.DryRun)
            {
                updatedXhtmlString = new XhtmlString(doc.DocumentNode.InnerHtml);
                updatedXhtmlString.IsModified = true;
            }
            else
            {
                updatedXhtmlString = xhtmlString;
            }

            return new XhtmlProcessResult
            {
                UpdatedXhtml = updatedXhtmlString,
                HasChanges = hasChanges,
                MigratedImagesCount = migratedImagesCount,
                Usages = usages
            };
        }

        /// <summary>
        /// Records an asset usage for an ImageVault image in the xhtml which could not be migrated because no media id could be found.
        /// The image is also recorded as a failed migration on the migration result.
        /// </summary>
        private ImageVaultAssetUsage RecordImageWithoutMediaId(string src, IContent parentContent, PropertyDefinition originalPropertyDefinition)
        {
            // One XhtmlImageNotMigrated result is kept per src URL. The same image on several
            // pages therefore shares one result and gains one usage per content link, language and
            // property.
            var existingResult = _migrationResult.MigratedItems.FirstOrDefault(x =>
                x.AssetMigrationResultType == ImageVaultMigrationResultType.XhtmlImageNotMigrated && x.Url == src);

            if (existingResult == null)
            {
                existingResult = new ImageVaultMigrationResult
                {
                    FileName = XhtmlImageVaultScanner.FileNameFromSrc(src),
                    Url = src,
                    AssetMigrationResultType = ImageVaultMigrationResultType.XhtmlImageNotMigrated,
                    ErrorMessage = $"ImageVault image has no usable {DataMediaIDAttribute} attribute; the media id cannot be derived from the published media url."
                };

                _migrationResult.MigratedItems.Add(existingResult);
            }

            var parentContentLink = parentContent.ContentLink.ToReferenceWithoutVersion();
            var contentLinkText = parentContentLink.ToString();
            var language = parentContent.LanguageBranch();

            var existingUsage = existingResult.AssetUsages.FirstOrDefault(x =>
                x.ContentLink == contentLinkText && x.Language == language && x.PropertyName == originalPropertyDefinition.Name);

            // A repeat of the same src in the same property and language returns the existing
            // usage instead of adding another one.
            if (existingUsage != null)
            {
                return existingUsage;
            }

            var usage = new ImageVaultAssetUsage
            {
                ContentLink = contentLinkText,
                ContentName = parentContent.Name,
                ContentUrl = PageEditing.GetEditUrl(parentContentLink),
                Effects = Array.Empty<string>(),
                Language = language,
                PropertyName = originalPropertyDefinition.Name,
                PropertyType = PropertyUsageType.XHtml,
                PropertyMigrationStatus = PropertyMigrationStatus.NotMigrated
            };

            existingResult.AddUsage(usage);
            // The timestamp is updated only when a new usage is added.
            _migrationResult.CurrentDateTime = DateTime.Now;

            return usage;
        }

        /// <summary>
        /// The value is written only when at least one usage is DryRun, Success or Skipped. If
        /// every usage failed or was not migrated, the property keeps its current value. On the
        /// list path this check spans the usages of all items.
        /// </summary>
        private void SaveUpdatedProperty<T>(ContentData contentData, string propertyDefinitionName, T updatedValue, List<ImageVaultAssetUsage> usages)
        {
            if (usages.Any(x => x.PropertyMigrationStatus == PropertyMigrationStatus.DryRun
                                || x.PropertyMigrationStatus == PropertyMigrationStatus.Success
                                || x.PropertyMigrationStatus == PropertyMigrationStatus.Skipped))
            {
                contentData.Property[propertyDefinitionName].Value = updatedValue;
            }
        }

        /// <summary>
        /// Outcome of processing one fragment. UpdatedXhtml is the original instance unless
        /// HasChanges is true outside a dry run, and MigratedImagesCount includes dry-run images
        /// that were only counted.
        /// </summary>
        private class XhtmlProcessResult
        {
            public XhtmlString UpdatedXhtml { get; init; }
            public bool HasChanges { get; init; }
            public int MigratedImagesCount { get; init; }
            public List<ImageVaultAssetUsage> Usages { get; init; }
        }
    }
}
