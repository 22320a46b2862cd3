/*
 * Runs a two-phase migration job whose progress, single-run guard and ImageVault-to-CMS mappings
 * all live in one shared MigrationResult. Migrate first fetches the ImageVault vaults. Only when
 * no CMS start node is given and a vault id is set, it copies each media item, optionally
 * filtered, through the item migrator, which fills the shared Mappings. It then scans CMS content
 * from the start node. For each language branch, ProcessContent runs every property updater on a
 * writable clone and saves the changed content under a temporary migration identity unless DryRun
 * is set. It also follows block dependencies recursively.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;
using ImageVault.Client;
using ImageVault.Common.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Brirazo.ImageVaultMigration.Controllers;
using Brirazo.ImageVaultMigration.PropertyUpdate;
using ValidationException = System.ComponentModel.DataAnnotations.ValidationException;
using Brirazo.Common;

namespace Brirazo.ImageVaultMigration.Service
{
	public class ImageVaultMigrationService
	{
		private readonly ImageVaultMediaItemMigrator _imageVaultMediaItemMigrator;
		private readonly IImageVaultSdkWrapper _imageVaultSdkWrapper;
		/// <summary>
		/// Shared job state read and written throughout: the lock and IsRunning guard, phase and
		/// counters, the Mappings filled in phase one and read by the updaters, and the list of
		/// content/language pairs already scanned.
		/// </summary>
		private readonly MigrationResult _migrationResult;
		private readonly IContentRepository _contentRepository;
		private readonly DependenciesResolver _dependenciesResolver;
		private readonly MigrationServiceCms _migrationServiceCms;
		private readonly CmsItemsScanner _cmsItemsScanner;
		private readonly IEnumerable<IPropertyUpdater> _propertyUpdaters;
		private readonly IOptions<MigrationOptions> _migrationOptions;
		private readonly MigrationPrincipalContextFactory _migrationPrincipalContextFactory;
		private readonly ILogger<ImageVaultMigrationService> _logger;

		public ImageVaultMigrationService(
			ImageVaultMediaItemMigrator imageVaultMediaItemMigrator,
			IImageVaultSdkWrapper imageVaultSdkWrapper,
			MigrationResult migrationResult,
			IContentRepository contentRepository,
			DependenciesResolver dependenciesResolver,
			MigrationServiceCms migrationServiceCms,
			CmsItemsScanner cmsItemsScanner,
			IEnumerable<IPropertyUpdater> propertyUpdaters,
			IOptions<MigrationOptions> migrationOptions,
			MigrationPrincipalContextFactory migrationPrincipalContextFactory,
			ILogger<ImageVaultMigrationService> logger)
		{
			_imageVaultMediaItemMigrator = imageVaultMediaItemMigrator;
			_imageVaultSdkWrapper = imageVaultSdkWrapper;
			_migrationResult = migrationResult;
			_contentRepository = contentRepository;
			_dependenciesResolver = dependenciesResolver;
			_migrationServiceCms = migrationServiceCms;
			_cmsItemsScanner = cmsItemsScanner;
			_propertyUpdaters = propertyUpdaters;
			_migrationOptions = migrationOptions;
			_migrationPrincipalContextFactory = migrationPrincipalContextFactory;
			_logger = logger;
		}

		/// <summary>
		/// The migration process has 2 phases:
		/// 1. Migrate media items from Image Vault to files and file blocks in Episerver
		/// 2. Migrate properties for pages and components containing Image Vault media
		/// </summary>
		internal void Migrate(MigrationSettings settings)
		{
			// lock to prevent starting multiple simultaneous instances
			lock (_migrationResult.Lock)
			{
				// Only the check-and-set of IsRunning is inside the lock. A second caller arriving
				// while a job runs logs and returns at once, without resetting or touching the
				// running job's state.
				if (_migrationResult.IsRunning)
				{
					_logger.LogError($"{_migrationResult.JobId} There is already an import running");
					return;
				}

				_migrationResult.IsRunning = true;
			}

			try
			{
				// Cleared before the scan loop, which checks Aborted per item; a flag left set
				// from an earlier job would make this run skip every content item.
				_migrationResult.Aborted = false;

				var stopwatch = Stopwatch.StartNew();
				_logger.LogInformation($"{_migrationResult.JobId} - Starting a new migration job with settings = {JsonSerializer.Serialize(settings)}");
				_migrationResult.Reset();
				_migrationResult.TargetType = settings.TargetType.ToString();
				IList<Vault> vaults;
				try
				{
					// A WebException here ends the job as Completed with an error message; the
					// finally block below still clears IsRunning, as it does for every early
					// return inside this try.
					vaults = _imageVaultSdkWrapper.GetVaults();
				}
				catch (WebException ex)
				{
					_logger.LogError(ex, $"{_migrationResult.JobId} - Failed to connect to ImageVault. The service may be down or unreachable.");
					_migrationResult.ErrorMessage = "Failed to connect to ImageVault. Please check if the service is running and accessible.";
					_migrationResult.MigrationPhase = MigrationPhase.Completed;
					return;
				}

				_migrationResult.MigrationPhase = MigrationPhase.Assessment;
				_migrationServiceCms.PopulateTargetFolderItems(settings.FolderId);

				// Asset migration runs only without a start node. A run scoped to a CMS node skips
				// phase one and only rewrites properties, using Mappings as they stand at that
				// point.
				if (settings.MigrateFromCMSNode == null)
				{
					// With neither a start node nor a vault id there is nothing to do, so the job
					// completes without scanning any content.
					if (settings.VaultId == null)
					{
						_migrationResult.MigrationPhase = MigrationPhase.Completed;
						stopwatch.Stop();
						_logger.LogInformation($"{_migrationResult.JobId} - Finished migration job (nothing to do) in {stopwatch.Elapsed.TotalSeconds:F2}s");
						return;
					}

					_logger.LogInformation($"{_migrationResult.JobId} - Migrating all assets from vault {settings.VaultId}");
					List<ImageVaultMedia> imageVaultMediaItems;
					try
					{
						imageVaultMediaItems = _imageVaultSdkWrapper.GetMediaItems(settings.VaultId.Value).ToList();
					}
					catch (WebException ex)
					{
						_logger.LogError(ex, $"{_migrationResult.JobId} - Failed to retrieve media items from ImageVault vault {settings.VaultId}. The connection timed out.");
						_migrationResult.ErrorMessage = $"Failed to retrieve media items from vault {settings.VaultId}. The connection to ImageVault timed out. Please check your connection and try again.";
						_migrationResult.MigrationPhase = MigrationPhase.Completed;
						return;
					}
					_logger.LogInformation($"{_migrationResult.JobId} - Found {imageVaultMediaItems.Count} items in vault {settings.VaultId}");
					if (imageVaultMediaItems.Count == 0)
					{
						_migrationResult.MigrationPhase = MigrationPhase.Completed;
						stopwatch.Stop();
						_logger.LogInformation($"{_migrationResult.JobId} - Finished migration job (empty vault) in {stopwatch.Elapsed.TotalSeconds:F2}s");
						return;
					}

					_migrationResult.MigrationPhase = MigrationPhase.FileMigration;
					// filter selected images
					if (settings.SelectedItemIds != null && settings.SelectedItemIds.Any())
					{
						// A null or empty selection keeps every item. Ids not found in the vault
						// are simply ignored: a selection of {3, 7, 9999}, where 9999 does not
						// exist in the vault, leaves 2 items.
						imageVaultMediaItems = imageVaultMediaItems.Where(x => settings.SelectedItemIds.Contains(x.Id)).ToList();
					}
					_migrationResult.TotalItemsInCurrentMigrationPhase = imageVaultMediaItems.Count;
					foreach (var item in imageVaultMediaItems)
					{
						// Items are migrated one at a time into the shared Mappings, which the
						// property phase below uses to look up what each ImageVault item became;
						// DryRun is passed through rather than skipping this loop.
						_imageVaultMediaItemMigrator.MigrateItem(settings.TargetType, item.Id, settings.FolderId,
							_migrationResult.Mappings, settings.MatchAssetsByName, settings.DryRun, true, vaults);
					}
				}
				// migrate properties
				_migrationResult.MigrationPhase = MigrationPhase.UpdatingProperties;
				// Zeroed here, after the asset phase, so ItemsScanned counts only content
				// references against the new total.
				_migrationResult.ItemsScanned = 0;
				var contentReferencesToScan = _cmsItemsScanner.GetItemsToScan(settings.MigrateFromCMSNode, settings.Recursive);
				_migrationResult.TotalItemsInCurrentMigrationPhase = contentReferencesToScan.Count;
				foreach (var reference in contentReferencesToScan)
				{
					try
					{
						_logger.LogInformation($"{_migrationResult.JobId} - Processing content with contentLink = {reference}");
						// Counted before any skip, so ItemsScanned still reaches the total when
						// references are external, missing, deleted or skipped after an abort.
						_migrationResult.ItemsScanned++;
						if (reference.IsExternalProvider)
						{
							continue;
						}

						if (!_contentRepository.TryGet<IContent>(reference, out var content))
						{
							_logger.LogWarning($"{_migrationResult.JobId} - Failed to load content with contentLink = {reference}");
							continue;
						}

						// After Aborted is set, the loop keeps counting the remaining references
						// but does no further work.
						if (content.IsDeleted || _migrationResult.Aborted)
						{
							continue;
						}

						if (content is not PageData && content is not BlockData)
						{
							continue;
						}

						if (content.ContentLink == ContentReference.RootPage || content.ContentLink == ContentReference.WasteBasket)
						{
							continue;
						}

						// Every language branch is processed, not just the one TryGet returned,
						// because each branch holds its own property values.
						var allLanguageBranches = _contentRepository.GetLanguageBranches<IContent>(content.ContentLink).ToList();
						if (_migrationOptions.Value.VerboseMode)
							Thread.Sleep(50);

						//Find language branches to log
						var allLanguageBranchValues = allLanguageBranches.Select(x => x.LanguageBranch()).ToList();
						if (allLanguageBranchValues.Any())
						{
							_logger.LogInformation($"{_migrationResult.JobId} - Found the following language branches content with contentLink = {reference}, branches = {string.Join(", ", allLanguageBranchValues)}");
						}

						foreach (var languageBranch in allLanguageBranches)
						{
							ProcessContent(languageBranch, settings, _migrationResult.Mappings, vaults);
							if (_migrationOptions.Value.VerboseMode)
								Thread.Sleep(500);
						}
						if (_migrationOptions.Value.VerboseMode)
							Thread.Sleep(300);
					}
					catch (Exception ex)
					{
						// A failure on one reference is logged, and the loop moves on to the next
						// one; only errors outside this loop reach the outer catch.
						_logger.LogWarning(ex, $"{_migrationResult.JobId} - Failed to process content with contentLink = {reference}");
					}
				}

				_migrationResult.MigrationPhase = MigrationPhase.Completed;
				stopwatch.Stop();
				_logger.LogInformation($"{_migrationResult.JobId} - Finished migration job in {stopwatch.Elapsed.TotalSeconds:F2}s (processed {_migrationResult.ProcessedImageVaultItemsCount})");
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, $"{_migrationResult.JobId} - Unexpected error during migration");
				_migrationResult.ErrorMessage = $"Migration failed with an unexpected error: {ex.Message}";
				_migrationResult.MigrationPhase = MigrationPhase.Completed;
			}
			finally
			{
				_migrationResult.IsRunning = false;
			}
		}

		/// <summary>
		/// Updates one language branch of one content item. If IncludeDependencies is set, it then
		/// recurses into the blocks that item depends on. The scanned-pair check makes a block
		/// shared by two pages get processed once per language, and it also ends recursion on
		/// reference cycles.
		/// </summary>
		private void ProcessContent(
			IContent content,
			MigrationSettings settings,
			Dictionary<int, string> mappings,
			IList<Vault> vaults)
		{
			if (content is not ILocalizable localizableContent)
			{
				_logger.LogWarning($"{_migrationResult.JobId} - ProcessContent content is not localizable {content.ContentLink}");
				return;
			}

			_logger.LogInformation($"{_migrationResult.JobId} - ProcessContent content with contentLink = {content.ContentLink} language = {content.LanguageBranch()}");

			// Equals with true ignores the version part of the reference, so another version of
			// the same item in the same language counts as already scanned.
			if (_migrationResult.ScannedContentReferences.Any(x => x.Key.Equals(content.ContentLink, true) && x.Value.Equals(localizableContent.Language)))
			{
				_logger.LogInformation($"{_migrationResult.JobId} - ProcessContent content already scanned, contentLink {content.ContentLink} language = {content.LanguageBranch()}");
				return; // skip already scanned properties
			}

			// Recorded before the updaters run and before recursion, so a dependency that points
			// back to this content is cut off.
			_migrationResult.ScannedContentReferences.Add(new KeyValuePair<ContentReference, System.Globalization.CultureInfo>(content.ContentLink, localizableContent.Language));
			//Added MigrationPrincipalContext to fix permission issues for an Editor to import images with approval workflow.
			using (_migrationPrincipalContextFactory.Create())
			{
				// Repository content is read-only, so updaters work on this clone; the original
				// content is still used below for logging and dependency lookup.
				var processedContent = ((IReadOnly)content).CreateWritableClone() as IContent;

				// if setting says to copy value, but not change updated/changed date
				if (processedContent is IChangeTrackable changeTrackableContent)
				{
					changeTrackableContent.SetChangedOnPublish = _migrationOptions.Value.SetChangedOnPublish;
				}

				var isDirty = false;
				var usages = new List<ImageVaultAssetUsage>();
				foreach (var propertyUpdater in _propertyUpdaters)
				{
					var updaterResult = propertyUpdater.UpdateProperties(processedContent as ContentData, processedContent, mappings, settings, vaults);
					usages.AddRange(updaterResult.Usages);
					// usages accumulates across updaters, so this checks everything found so far,
					// and isDirty is never cleared. One migrated property, or any updater forcing
					// an update, is enough to trigger a save.
					if (updaterResult.ForceUpdate || usages.Any(x => x.PropertyMigrationStatus == PropertyMigrationStatus.Success))
					{
						// If any action has been performed, and not just a scan, mark as dirty so the content is saved
						isDirty = true;
					}
					if (_migrationOptions.Value.VerboseMode)
						Thread.Sleep(300);
				}

				// A dry run still runs every updater and collects usages, but it never saves.
				if (isDirty && !settings.DryRun)
				{
					try
					{
						var saveAction = SaveAction.Save;
						if (_migrationOptions.Value.SkipValidation)
						{
							saveAction |= SaveAction.SkipValidation;
						}

						// Published content is saved and published again. Any other status is
						// saved over the current version instead of creating a new draft.
						if ((processedContent as IVersionable).Status == VersionStatus.Published)
						{
							saveAction |= SaveAction.Publish;
						}
						else
						{
							saveAction |= SaveAction.ForceCurrentVersion;
						}

						// AccessLevel.NoAccess makes the repository skip its access check, and the
						// save runs under the migration principal of the enclosing using block.
						_contentRepository.Save(processedContent, saveAction, AccessLevel.NoAccess);

						_logger.LogInformation($"{_migrationResult.JobId} - ProcessContent Successfully saved content with contentLink = {content.ContentLink} language = {content.LanguageBranch()}");
						if (_migrationOptions.Value.VerboseMode)
							Thread.Sleep(300);
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, $"{_migrationResult.JobId} - Error saving {processedContent.ContentLink}");
						// Every usage of this content is marked with the error, because the whole
						// item failed to save, not one property.
						var isValidationError = ex is ValidationException;
						foreach (var usage in usages)
						{
							usage.ErrorMessage = ex.ToString();
							usage.PropertyMigrationStatus = isValidationError
								? PropertyMigrationStatus.ValidationError
								: PropertyMigrationStatus.GeneralError;
						}
					}
				}
			}

			// Runs after the using block has restored the original principal; each recursive call
			// creates its own migration principal for its own save.
			if (settings.IncludeDependencies)
			{
				//Use language agnostic version of GetDependencies.
				var dependencies = _dependenciesResolver.GetLanguageAgnosticBlockDependencies(content).ToList();
				foreach (var dependency in dependencies)
				{
					// Loaded in this content's language, so that branch of the dependency is migrated too.
					if (!_contentRepository.TryGet<IContent>(dependency, localizableContent.Language, out var dependencyContent))
					{
						_logger.LogWarning($"{_migrationResult.JobId} Did not find dependency with contentLink = {dependency}");
						continue;
					}

					ProcessContent(dependencyContent, settings, mappings, vaults);
				}
			}
		}
	}
}
