/*
 * Looks into content area properties for inline blocks and runs every registered property updater
 * on each one, so media references inside those blocks are migrated along with the owning content.
 * Usages returned by the nested updaters are gathered into one result. Content area items that
 * point to shared content rather than holding an inline block are not touched.
 */
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using ImageVault.Common.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Brirazo.ImageVaultMigration.Controllers;
using Brirazo.ImageVaultMigration.Service;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brirazo.ImageVaultMigration.PropertyUpdate
{
    public class ContentAreaPropertyUpdater : IPropertyUpdater
    {
        private readonly MigrationResult migrationResult;
        private readonly ImageVaultPropertyScanner imageVaultPropertyScanner;
        private readonly IServiceProvider serviceProvider;
        private readonly ILogger<ContentAreaPropertyUpdater> logger;

        public ContentAreaPropertyUpdater(MigrationResult migrationResult,
            ImageVaultPropertyScanner imageVaultPropertyScanner,
            IServiceProvider serviceProvider,
            ILogger<ContentAreaPropertyUpdater> logger)
        {
            this.migrationResult = migrationResult;
            this.imageVaultPropertyScanner = imageVaultPropertyScanner;
            this.serviceProvider = serviceProvider;
            this.logger = logger;
        }

        public PropertyUpdaterResult UpdateProperties(
            ContentData contentData,
            IContent parentContent,
            Dictionary<int, string> mappings,
            MigrationSettings settings,
            IList<Vault> vaults)
        {
            // Only properties whose definition type is exactly PropertyContentArea are returned.
            var contentTypeWithProperties = imageVaultPropertyScanner.GetContentAreaProperties(contentData.ContentTypeID);
            var properties = contentTypeWithProperties.Properties;

            if (properties.Any() == false)
            {
                return PropertyUpdaterResult.Empty();
            }

            logger.LogInformation($"{migrationResult.JobId} - Processing content item {parentContent.ContentLink}");
            var usages = new List<ImageVaultAssetUsage>();

            // Updaters are resolved at call time from the service provider. The list can include
            // this class itself, which lets content areas nested inside inline blocks be walked as
            // well. Resolving here avoids a constructor dependency on a collection that contains
            // this type.
            var updaters = serviceProvider.GetServices<IPropertyUpdater>().ToList();

            foreach (PropertyDefinition propertyDefinition in properties)
            {
                var contentArea = contentData.GetPropertyValue<ContentArea>(propertyDefinition.Name);

                // Also, only inline blocks are changed by ImageVault upon migrations.

                if (contentArea?.Items is null || contentArea.Items.Any() == false || contentArea.Items.All(x => x.InlineBlock is null))
                {
                    logger.LogInformation($"{migrationResult.JobId} - ContentArea property {propertyDefinition.Name} on {parentContent.ContentLink} is null or empty, or all its items are not inline, skipping");
                    continue;
                }

                // skip nonmaster property
                if (propertyDefinition.LanguageSpecific == false && !parentContent.IsMasterLanguageBranch())
                {
                    // A property shared across languages belongs to the master branch, so it is
                    // processed only when parentContent is that branch. This keeps one shared
                    // value from being handled once per language.
                    continue;
                }

                // Only items with an InlineBlock are handed on.
                foreach (ContentAreaItem item in contentArea.Items.Where(x => x.InlineBlock is not null))
                {
                    foreach (var updater in updaters)
                    {
                        // Each nested updater gets the block as contentData but the page as
                        // parentContent, so usages and logs point at the owning content item.
                        // Changes land on the inline block object held by the content area.
                        PropertyUpdaterResult propertyUpdaterResult = updater.UpdateProperties(item.InlineBlock, parentContent, mappings, settings, vaults);
                        usages.AddRange(propertyUpdaterResult.Usages);
                    }
                }
            }

            // Only the collected usages are returned; ForceUpdate keeps its default of false.
            return new PropertyUpdaterResult(usages);
        }
    }
}
