/*
 * A site for one test: the stand-in ImageVault server on a free loopback port, serving media the test
 * names, and the CMS stand-in with the add-on registered on it, a target folder and the test's models.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Brirazo.ImageVaultMigration;
using Brirazo.ImageVaultMigration.Controllers;
using Brirazo.ImageVaultMigration.Service;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.DataAnnotations;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using ImageVault.EPiServer;
using ImageVault.Server;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Brirazo.ImageVaultMigration.Tests
{
    public class TestPage : PageData
    {
        [ImageVaultMigrationTo(nameof(ImageLink))]
        public virtual MediaReference Image { get; set; }
        public virtual ContentReference ImageLink { get; set; }
        [ImageVaultMigrationTo(nameof(SecondImageLink))]
        public virtual MediaReference SecondImage { get; set; }
        public virtual ContentReference SecondImageLink { get; set; }
        [CultureSpecific]
        public virtual XhtmlString Body { get; set; }
        [ImageVaultMigrationTo(nameof(NewIntro))]
        public virtual XhtmlString Intro { get; set; }
        public virtual XhtmlString NewIntro { get; set; }
        public virtual ImageBlock Hero { get; set; }
        public virtual IList<ImageBlock> Gallery { get; set; }
        public virtual ContentArea Blocks { get; set; }
    }

    public class ImageBlock : BlockData
    {
        [ImageVaultMigrationTo(nameof(ImageLink))]
        public virtual MediaReference Image { get; set; }
        public virtual ContentReference ImageLink { get; set; }
        [CultureSpecific]
        public virtual XhtmlString Caption { get; set; }
    }

    public class BrokenPage : PageData
    {
        /// <summary>
        /// The target name matches no property on this type; the error tests use it to check that
        /// such content is skipped.
        /// </summary>
        [ImageVaultMigrationTo("Missing")]
        public virtual MediaReference Image { get; set; }
    }

    /// <summary>
    /// The page inherits TestPage's Image to ImageLink pair. Heading is never set, so any validated
    /// save of this page fails.
    /// </summary>
    public class RequiredHeadingPage : TestPage
    {
        [Required]
        public virtual string Heading { get; set; }
    }

    /// <summary>
    /// The png and jpg extensions tie uploaded .png files such as image101.png to this media type.
    /// </summary>
    [MediaDescriptor(ExtensionString = "png,jpg")]
    public class TestImage : MediaData
    {
        public virtual string AltText { get; set; }
    }

    public sealed class TestSite : IAsyncDisposable
    {
        /// <summary>
        /// Tests compare ChangedBy with this name to tell whether the migration saved a piece of
        /// content.
        /// </summary>
        public const string MigrationUser = "migration-user";
        private readonly ServiceProvider services;
        private readonly string dataFolder;

        private TestSite(ImageVaultServer server, ServiceProvider services, string dataFolder)
        {
            Server = server;
            this.services = services;
            this.dataFolder = dataFolder;
            // Created for every site, so each test starts with an empty published Target folder
            // under the root.
            Folder = Create<ContentFolder>(ContentReference.RootPage, f => f.Name = "Target");
        }

        public ImageVaultServer Server { get; }
        public ContentReference Folder { get; }
        /// <summary>
        /// Resolved from the container on each access; it is not held in a field.
        /// </summary>
        public IContentRepository Repository => services.GetRequiredService<IContentRepository>();
        public MigrationResult Result => services.GetRequiredService<MigrationResult>();

        /// <summary>Starts a site whose vault 1 holds the media ids given, named image{id}.png.</summary>
        public static async Task<TestSite> StartAsync(int[] mediaIds, params (string Key, string Value)[] settings)
        {
            // A fresh uniquely named folder per site, removed again in DisposeAsync.
            var data = Directory.CreateTempSubdirectory("imagevault").FullName;
            // Every item sits in vault 1 with name and file set to image{id}.png and alt text "Alt
            // {id}". For example, id 101 becomes image101.png with AltText "Alt 101".
            var media = mediaIds.Select(id => new { id, vaultId = 1, name = $"image{id}.png", file = $"image{id}.png", metadata = new { AltText = $"Alt {id}" } });
            File.WriteAllText(Path.Combine(data, "catalog.json"), JsonSerializer.Serialize(new { vaults = new[] { new { id = 1, name = "Images" } }, media }));
            foreach (var id in mediaIds)
            {
                // The file holds id bytes, so image101.png is 101 bytes long; the byte-count
                // assertions rely on this.
                File.WriteAllBytes(Path.Combine(data, $"image{id}.png"), new byte[id]);
            }
            // Port 0 picks a free port, and server.Url holds the bound address read back after
            // start.
            var server = await ImageVaultServer.StartAsync("http://127.0.0.1:0", data);
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ImageVault:Url"] = server.Url,
                ["Migration:MigrationUserName"] = MigrationUser
            }.Concat(settings.Select(s => KeyValuePair.Create(s.Key, s.Value)))).Build();
            var services = new ServiceCollection().AddLogging().AddCmsStandIn(typeof(TestSite).Assembly).AddImageVaultMigration(configuration);
            return new TestSite(server, services.BuildServiceProvider(), data);
        }

        public ContentReference Create<T>(ContentReference parent, Action<T> init, bool publish = true) where T : IContent
        {
            var content = Repository.GetDefault<T>(parent);
            // When init sets no name, the type name is used, so the content never has a null name.
            content.Name ??= typeof(T).Name;
            init(content);
            // Creation always skips validation, so test content may break rules that the
            // migration's own saves are checked against. Publish is the default; publish false
            // only saves.
            var action = SaveAction.SkipValidation | (publish ? SaveAction.Publish : SaveAction.Save);
            return Repository.Save(content, action, AccessLevel.NoAccess);
        }

        public T Get<T>(ContentReference link) => Repository.Get<T>(link);

        public MigrationResult Migrate(MigrationSettings settings)
        {
            // Runs without a FolderId target the site's Target folder.
            settings.FolderId ??= Folder.ToString();
            services.GetRequiredService<ImageVaultMigrationService>().Migrate(settings);
            return Result;
        }

        public MigrationResult MigrateVault(bool dryRun = false) => Migrate(new MigrationSettings { VaultId = 1, DryRun = dryRun });

        /// <summary>
        /// Uses Single, so it throws unless the result holds exactly one row for the id.
        /// </summary>
        public ImageVaultMigrationResult Item(int id) => Result.MigratedItems.Single(x => x.OriginalFileId == id);

        /// <summary>
        /// Only the filename and data-mediaid carry the id; the host and the abc path segment are
        /// fixed. For example, 102 gives src ending image102.png with data-mediaid="102", and null
        /// gives image.png with no attribute.
        /// </summary>
        public static string ImageVaultImg(int? mediaId) =>
            $"<img src=\"http://iv.test/imagevault/publishedmedia/abc/image{mediaId}.png\"{(mediaId is null ? "" : $" data-mediaid=\"{mediaId}\"")}>";

        public async ValueTask DisposeAsync()
        {
            // The services are disposed first, then the server, and the data folder is deleted
            // last.
            await services.DisposeAsync();
            await Server.DisposeAsync();
            Directory.Delete(dataFolder, true);
        }
    }
}
