/*
 * Swaps the ambient principal for a generic identity named by MigrationUserName, with five fixed
 * administrator and editor roles, for the lifetime of the object.
 */
using EPiServer.Security;
using Microsoft.Extensions.Options;
using Brirazo.Common;
using System;
using System.Security.Principal;

namespace Brirazo.ImageVaultMigration.Service
{
	/// <summary>
	/// The MigrationPrincipalContext class is used to temporarily change the user context during ImageVault-migration operations.
	/// It ensures that all operations are performed under a specific user identity by replacing the current principal with a custom one,
	/// and restores the original principal upon disposal. This is crucial for maintaining correct security and permissions during migration tasks.
	/// </summary>
	internal class MigrationPrincipalContext : IDisposable
	{
		private readonly IPrincipalAccessor _principalAccessor;
		private readonly IPrincipal _originalPrincipal;
		public MigrationPrincipalContext(IOptions<ImageVaultMigrationOptions> imageVaultMigrationOptions, IOptions<MigrationOptions> migrationOptions, IPrincipalAccessor principalAccessor)
		{
			_principalAccessor = principalAccessor;
			// Captured before the swap, so that Dispose can restore exactly the principal that was
			// current at creation.
			_originalPrincipal = principalAccessor.Principal;
			principalAccessor.Principal = new GenericPrincipal(new GenericIdentity(migrationOptions.Value.MigrationUserName), new[] { "Administrators", "CmsAdmins", "CmsEditors", "WebAdmins", "WebEditors" });
		}

		public void Dispose()
		{
			// Nested contexts restore correctly only when disposed in reverse order of creation,
			// which using blocks guarantee.
			_principalAccessor.Principal = _originalPrincipal;
		}
	}
}
