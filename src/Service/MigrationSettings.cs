/*
 * Per-run choices for a migration job; a new instance defaults to a recursive dry run that matches
 * assets by name and follows dependencies.
 */
using EPiServer.Core;
using Brirazo.ImageVaultMigration.Controllers;

namespace Brirazo.ImageVaultMigration.Service
{
	public class MigrationSettings
	{
		public int? VaultId { get; set; }
		public TargetType TargetType { get; set; }
		public string FolderId { get; set; }
		public ContentReference MigrateFromCMSNode { get; set; }
		public int[] SelectedItemIds { get; set; }
		public bool CopyXhtmlPropertiesWithoutImagesToMigrate { get; set; }
		public bool MatchAssetsByName { get; set; } = true;
		public bool SkipAlreadyMappedProperties { get; set; } = true;
		public bool Recursive { get; set; } = true;
		public bool IncludeDependencies { get; set; } = true;
		/// <summary>
		/// True by default, so saving anything needs an explicit false.
		/// </summary>
		public bool DryRun { get; set; } = true;
	}
}
