/*
 * The example host: a minimal ASP.NET Core site doing what the CMS site would. It starts the stand-in
 * ImageVault server on the URL of "ImageVault:Url" with the sample data, registers the CMS stand-in and
 * the add-on, maps the controllers, seeds a target media folder and an article page that uses the sample
 * media, and prints the folder's id.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using ImageVault.EPiServer;
using ImageVault.Server;
using Brirazo.ImageVaultMigration;
using ExampleSite;

var app = await Site.StartAsync(args);
await app.WaitForShutdownAsync();

namespace ExampleSite
{
    public static class Site
    {
        public const string TargetFolderName = "Migrated images";

        public static async Task<WebApplication> StartAsync(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var sampleData = Path.Combine(AppContext.BaseDirectory, builder.Configuration["ImageVaultSampleData"]);
            var imageVault = await ImageVaultServer.StartAsync(builder.Configuration["ImageVault:Url"], sampleData);
            builder.Configuration["ImageVault:Url"] = imageVault.Url;

            builder.Services.AddCmsStandIn(typeof(Site).Assembly);
            builder.Services.AddImageVaultMigration(builder.Configuration);
            var app = builder.Build();
            app.MapControllers();
            app.Lifetime.ApplicationStopped.Register(() => imageVault.DisposeAsync().AsTask().Wait());

            var folderLink = Seed(app.Services.GetRequiredService<IContentRepository>(), imageVault.Url);
            await app.StartAsync();
            SiteDefinition.Current.SiteUrl = new Uri(app.Urls.First());
            Console.WriteLine($"Target media folder id: {folderLink}");
            return app;
        }

        private static ContentReference Seed(IContentRepository repository, string imageVaultUrl)
        {
            var folder = repository.GetDefault<ContentFolder>(ContentReference.RootPage);
            folder.Name = TargetFolderName;
            repository.Save(folder, AccessLevel.NoAccess);

            var page = repository.GetDefault<ArticlePage>(ContentReference.RootPage);
            page.Name = "Welcome";
            page.MainImage = new MediaReference { Id = 101 };
            page.MainBody = new XhtmlString($"<p>The lighthouse:</p><img src=\"{imageVaultUrl}/imagevault/publishedmedia/102/lighthouse.png\" data-mediaid=\"102\" alt=\"\">");
            page.Teasers = new ContentArea { Items = { new ContentAreaItem { InlineBlock = new TeaserBlock { Heading = "Fields", Image = new MediaReference { Id = 103 } } } } };
            repository.Save(page, SaveAction.Publish, AccessLevel.NoAccess);
            return folder.ContentLink;
        }
    }
}
