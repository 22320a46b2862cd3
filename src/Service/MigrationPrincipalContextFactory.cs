/*
 * Keeps the injected options and principal accessor so that callers can get a new
 * MigrationPrincipalContext per use. Create swaps the principal immediately, so its result belongs
 * in a using block.
 */
using EPiServer.Security;
using Microsoft.Extensions.Options;
using Brirazo.Common;

namespace Brirazo.ImageVaultMigration.Service
{
	public class MigrationPrincipalContextFactory
	{
		private readonly IOptions<ImageVaultMigrationOptions> _imageVaultMigrationOptions;
		private readonly IOptions<MigrationOptions> _migrationOptions;
		private readonly IPrincipalAccessor _principalAccessor;

		public MigrationPrincipalContextFactory(IOptions<ImageVaultMigrationOptions> imageVaultMigrationOptions, IOptions<MigrationOptions> migrationOptions, IPrincipalAccessor principalAccessor)
		{
			_imageVaultMigrationOptions = imageVaultMigrationOptions;
			_migrationOptions = migrationOptions;
			_principalAccessor = principalAccessor;
		}

		internal MigrationPrincipalContext Create()
		{
			// Each call captures whatever principal is current at that moment as the one to
			// restore.
			return new MigrationPrincipalContext(_imageVaultMigrationOptions, _migrationOptions, _principalAccessor);
		}
	}
}
