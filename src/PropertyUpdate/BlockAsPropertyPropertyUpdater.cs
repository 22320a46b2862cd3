/*
 * Handles block-typed properties on a content item, both single blocks and lists of blocks. For
 * each such property it runs every registered IPropertyUpdater on the inner block, with the outer
 * content passed as the parent, and merges the usages they report. Because the updaters are
 * resolved from the service provider, any registered block updater also sees inner blocks, so
 * nesting is handled one level per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;

using ImageVault.Common.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Brirazo.ImageVaultMigration.Controllers;
using Brirazo.ImageVaultMigration.Service;

namespace Brirazo.ImageVaultMigration.PropertyUpdate
{
	public class BlockAsPropertyPropertyUpdater : IPropertyUpdater
	{
		private readonly MigrationResult _migrationResult;
		private readonly ImageVaultPropertyScanner _imageVaultPropertyScanner;
		private readonly IServiceProvider _serviceProvider;
		private readonly ILogger<BlockAsPropertyPropertyUpdater> _logger;

		public BlockAsPropertyPropertyUpdater(
			MigrationResult migrationResult,
			ImageVaultPropertyScanner imageVaultPropertyScanner,
			IServiceProvider serviceProvider,
			ILogger<BlockAsPropertyPropertyUpdater> logger)
		{
			_migrationResult = migrationResult;
			_imageVaultPropertyScanner = imageVaultPropertyScanner;
			_serviceProvider = serviceProvider;
			_logger = logger;
		}

		public PropertyUpdaterResult UpdateProperties(
			ContentData? contentData,
			IContent parentContent,
			Dictionary<int, string> mappings,
			MigrationSettings settings,
			IList<Vault> vaults)
		{
			// Looked up by content type id; a type with no block properties returns an empty
			// result before any logging.
			var contentTypeWithProperties = _imageVaultPropertyScanner.GetBlockAsProperties(contentData.ContentTypeID);
			if (!contentTypeWithProperties.Properties.Any())
			{
				return PropertyUpdaterResult.Empty();
			}

			_logger.LogInformation($"{_migrationResult.JobId} - Processing content item {parentContent.ContentLink}");
			var usages = new List<ImageVaultAssetUsage>();
			// Resolved from the provider on each call, not through the constructor, so the list
			// can include this updater without a circular constructor dependency.
			var propertyMigrators = _serviceProvider.GetServices<IPropertyUpdater>().ToList();
			foreach (var imageVaultProperty in contentTypeWithProperties.Properties)
			{
				if (!imageVaultProperty.LanguageSpecific && !parentContent.IsMasterLanguageBranch())
				{
					// if not language specific, only migrate master language branch
					continue;
				}

				if (imageVaultProperty.Kind == PropertyDefinitionKind.List)
				{
					var blocks = contentData.GetPropertyValue<IEnumerable<BlockData>>(imageVaultProperty.Name);
					if (blocks == null)
					{
						_logger.LogInformation($"{_migrationResult.JobId} - List block property {imageVaultProperty.Name} on {parentContent.ContentLink} is null");
						continue;
					}

					foreach (var block in blocks)
					{
						foreach (var propertyMigrator in propertyMigrators)
						{
							// Inner updaters receive the parent content, not the block, so their
							// usages and logs refer to the item that will actually be saved.
							var updaterResult = propertyMigrator.UpdateProperties(block, parentContent, mappings, settings, vaults);
							usages.AddRange(updaterResult.Usages);
						}
					}
				}
				else
				{
					var block = contentData.GetPropertyValue<BlockData>(imageVaultProperty.Name);
					if (block == null)
					{
						_logger.LogInformation($"{_migrationResult.JobId} - Block property {imageVaultProperty.Name} on {parentContent.ContentLink} is null");
						continue;
					}

					foreach (var propertyMigrator in propertyMigrators)
					{
						var updaterResult = propertyMigrator.UpdateProperties(block, parentContent, mappings, settings, vaults);
						usages.AddRange(updaterResult.Usages);
					}
				}
			}

			// ForceUpdate is always false here; the caller decides whether to save from the
			// statuses of the collected usages.
			return new PropertyUpdaterResult(usages, false);
		}
	}
}
