/*
 * Result of one property update: an optional message, its migration status and an optional content
 * reference.
 */
using EPiServer.Core;
using Brirazo.ImageVaultMigration.Service;

namespace Brirazo.ImageVaultMigration.PropertyUpdate
{
	public class UpdatePropertyResult
	{
		public string? Message { get; set; }
		public PropertyMigrationStatus PropertyMigrationStatus { get; set; }
		public ContentReference? ContentReference { get; set; }
	}
}
