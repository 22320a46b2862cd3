/*
 * Registers the add-on into the host's container: the shared job state, the ImageVault wrapper, the
 * migration services, the four property updaters and the controller, with the options bound from
 * configuration sections "Migration", "ImageVaultMigration" and "ImageVault".
 */
using ImageVault.Client.Configuration;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Brirazo.Common;
using Brirazo.ImageVaultMigration.Controllers;
using Brirazo.ImageVaultMigration.PropertyUpdate;
using Brirazo.ImageVaultMigration.Service;

namespace Brirazo.ImageVaultMigration
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Every service is registered as a singleton, so one instance of each lives for the whole
        /// host and is shared by all requests and by the background task that Start launches. The
        /// options are bound from their configuration sections, and a section that is absent leaves
        /// each option at its default.
        /// </summary>
        public static IServiceCollection AddImageVaultMigration(this IServiceCollection services, IConfiguration configuration)
        {
            services.Configure<MigrationOptions>(configuration.GetSection("Migration"));
            services.Configure<ImageVaultMigrationOptions>(configuration.GetSection("ImageVaultMigration"));
            services.Configure<ImageVaultClientOptions>(configuration.GetSection("ImageVault"));

            // The controller and ImageVaultMigrationService receive this one instance. That is how
            // a status request reads the counters and lists that the running job writes, and how
            // Abort reaches that job.
            services.AddSingleton<MigrationResult>();
            services.AddSingleton<IImageVaultSdkWrapper, ImageVaultSdkWrapper>();
            services.AddSingleton<MigrationServiceCms>();
            services.AddSingleton<ImageVaultMediaItemMigrator>();
            services.AddSingleton<CmsItemsScanner>();
            services.AddSingleton<DependenciesResolver>();
            services.AddSingleton<MigrationPrincipalContextFactory>();
            services.AddSingleton<ImageVaultPropertyScanner>();
            services.AddSingleton<PropertyMatcher>();
            services.AddSingleton<CmsPropertyUpdater>();
            services.AddSingleton<ImageVaultMigrationService>();
            // All four updaters are registered under the same interface. Resolving
            // IEnumerable<IPropertyUpdater> yields all four, in this order, while resolving a
            // single IPropertyUpdater yields only the last one, ContentAreaPropertyUpdater.
            services.AddSingleton<IPropertyUpdater, MediaReferencePropertyUpdater>();
            services.AddSingleton<IPropertyUpdater, XHtmlPropertyUpdater>();
            services.AddSingleton<IPropertyUpdater, BlockAsPropertyPropertyUpdater>();
            services.AddSingleton<IPropertyUpdater, ContentAreaPropertyUpdater>();

            // The host may have found the add-on's controller already; it is added once.
            var addOnAssembly = typeof(ImageVaultMigrationService).Assembly;
            services.AddControllers().ConfigureApplicationPartManager(manager =>
            {
                // The assembly is compared against the parts that are already present, so the
                // add-on's controllers are not registered a second time by this call.
                if (!manager.ApplicationParts.OfType<AssemblyPart>().Any(x => x.Assembly == addOnAssembly))
                {
                    manager.ApplicationParts.Add(new AssemblyPart(addOnAssembly));
                }
            });
            return services;
        }
    }
}
