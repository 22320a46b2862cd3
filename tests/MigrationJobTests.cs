/*
 * The migration jobs, each through ImageVaultMigrationService as the add-on's registration builds it on
 * the CMS stand-in, against the stand-in ImageVault server.
 */
using System.Globalization;
using Brirazo.ImageVaultMigration.Controllers;
using Brirazo.ImageVaultMigration.Service;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;
using ImageVault.Client.Configuration;
using ImageVault.Common.Data;
using ImageVault.Common.Data.Effects;
using ImageVault.EPiServer;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace Brirazo.ImageVaultMigration.Tests
{
    /// <summary>
    /// Runs the migration jobs end to end on a TestSite and checks created media files, mappings,
    /// counts, rewritten properties and saved versions. The one exception drives
    /// ImageVaultMediaItemMigrator directly with an instant fake ImageVault to test concurrent
    /// recording. Media ids double as file sizes, because TestSite writes image{id}.png with id
    /// bytes, so byte totals can be checked by sum.
    /// </summary>
    public class MigrationJobTests
    {
        private static readonly ContentReference Root = ContentReference.RootPage;

        /// <summary>
        /// A crop width of 0 means no effects. Any other width gives a single Crop effect, so two
        /// references with the same width carry equal effects and two with different widths do not.
        /// </summary>
        private static MediaReference Media(int id, int cropWidth = 0) => new MediaReference
        {
            Id = id,
            Effects = cropWidth == 0 ? new List<Effect>() : new List<Effect> { new Effect { Name = "Crop", Parameters = { ["Width"] = cropWidth.ToString() } } }
        };

        [Fact]
        public async Task VaultRun_CreatesTheMediaAndRewritesAndRepublishesThePage()
        {
            await using var site = await TestSite.StartAsync(new[] { 101, 102 });
            // Id 101 reaches the page through a MediaReference property and id 102 through an img
            // tag in XHTML, so both kinds of rewrite are exercised in one run.
            var page = site.Create<TestPage>(Root, p => { p.Image = Media(101); p.Body = new XhtmlString($"<p>{TestSite.ImageVaultImg(102)}</p>"); });

            var result = site.MigrateVault();

            var files = site.Repository.GetChildren<TestImage>(site.Folder).ToList();
            Assert.Equal(new[] { "image101.png", "image102.png" }, files.Select(x => x.Name));
            Assert.Equal(new[] { 101, 102 }, files.Select(x => x.BinaryData.Length));
            // The alt text comes from the catalog's metadata entry AltText, which TestSite sets to
            // "Alt {id}".
            Assert.Equal("Alt 101", files[0].AltText);
            Assert.Equal(files.Select(x => x.ContentLink.ToString()), new[] { result.Mappings[101], result.Mappings[102] });
            Assert.Equal(2, result.ProcessedImageVaultItemsCount);
            // 203 is 101 + 102, the two file sizes.
            Assert.Equal(203, result.TotalBytesProcessed);
            var saved = site.Get<TestPage>(page);
            Assert.Equal(files[0].ContentLink, saved.ImageLink);
            // The rewritten tag keeps only src, now pointing at the new file; the data-mediaid
            // attribute is gone.
            Assert.Equal($"<p><img src=\"{site.Item(102).NewFileLink}\"></p>", saved.Body.ToString());
            Assert.Equal(VersionStatus.Published, saved.Status);
            // The page is republished, and it is saved under the configured migration user.
            Assert.Equal(TestSite.MigrationUser, saved.ChangedBy);
        }

        [Fact]
        public async Task SkipAlreadyMappedProperties_KeepsAnXhtmlTargetThatHoldsAMigratedValue()
        {
            await using var site = await TestSite.StartAsync(new[] { 101 });
            // Intro maps to NewIntro, which already holds edited text. The usage is therefore
            // Skipped and the edited target is left as it was.
            var page = site.Create<TestPage>(Root, p => { p.Intro = new XhtmlString(TestSite.ImageVaultImg(101)); p.NewIntro = new XhtmlString("<p>Edited</p>"); });

            site.MigrateVault();

            Assert.Equal(PropertyMigrationStatus.Skipped, Assert.Single(site.Item(101).AssetUsages).PropertyMigrationStatus);
            Assert.Equal("<p>Edited</p>", site.Get<TestPage>(page).NewIntro.ToString());
        }

        /// <summary>An ImageVault that answers at once, so that items migrated together overlap.</summary>
        private sealed class InstantImageVault : IImageVaultSdkWrapper
        {
            public IList<Vault> GetVaults() => new List<Vault>();
            public IEnumerable<ImageVaultMedia> GetMediaItems(int vaultId) => new List<ImageVaultMedia>();
            /// <summary>
            /// Each id gets the name image{id}.png, and the other members return empty lists or an
            /// empty byte array. Every call therefore returns at once without any network traffic.
            /// </summary>
            public ImageVault.Common.Data.Media GetMedia(int id) => new ImageVault.Common.Data.Media { Id = id, Name = $"image{id}.png" };
            public ImageVaultMedia GetMediaItem(int id, IList<Vault> vaults, IList<Effect> effects) => new ImageVaultMedia { Id = id };
            public byte[] GetVersion(MediaReference media, Uri siteUrl) => Array.Empty<byte>();
        }

        [Fact]
        public void ItemsMigratedAtTheSameTime_AreEachRecordedAndCounted()
        {
            var result = new MigrationResult();
            // The migrator is built by hand around a fresh MigrationResult, with no site or server
            // involved.
            var migrator = new ImageVaultMediaItemMigrator(Options.Create(new ImageVaultClientOptions()), new InstantImageVault(), result, null, NullLogger<ImageVaultMediaItemMigrator>.Instance);

            // 500,000 parallel calls, each recording one item. The count and the row list must
            // both reach 500,000, which shows that no concurrent update was lost.
            Parallel.For(0, 500000, id => migrator.MigrateItem(TargetType.Cms, id, null, null, false, false, false, null));

            Assert.Equal(500000, result.ProcessedImageVaultItemsCount);
            Assert.Equal(500000, result.MigratedItems.Count);
        }

        [Fact]
        public async Task SelectedItemIds_MigrateOnlyTheSelectedItems()
        {
            await using var site = await TestSite.StartAsync(new[] { 101, 102, 103 });

            // Id 9999 is not in the vault, so only 102 is mapped and only one file is created; the
            // unknown id is silently dropped.
            var result = site.Migrate(new MigrationSettings { VaultId = 1, DryRun = false, SelectedItemIds = new[] { 102, 9999 } });

            Assert.Equal(new[] { 102 }, result.Mappings.Keys);
            Assert.Single(site.Repository.GetChildren<TestImage>(site.Folder));
        }

        [Fact]
        public async Task DryRun_ReportsUsagesButCreatesAndSavesNothing()
        {
            await using var site = await TestSite.StartAsync(new[] { 101, 102 });
            var page = site.Create<TestPage>(Root, p => { p.Image = Media(101); p.Body = new XhtmlString(TestSite.ImageVaultImg(102)); });

            var result = site.MigrateVault(dryRun: true);

            // In a dry run every row and its single usage are marked DryRun. No file is created,
            // and the page keeps its old link and its last editor.
            Assert.All(result.MigratedItems, x => Assert.Equal(ImageVaultMigrationResultType.DryRun, x.AssetMigrationResultType));
            Assert.All(result.MigratedItems, x => Assert.Equal(PropertyMigrationStatus.DryRun, Assert.Single(x.AssetUsages).PropertyMigrationStatus));
            Assert.Empty(site.Repository.GetChildren<TestImage>(site.Folder));
            var saved = site.Get<TestPage>(page);
            Assert.Null(saved.ImageLink);
            Assert.NotEqual(TestSite.MigrationUser, saved.ChangedBy);
        }

        [Fact]
        public async Task MatchAssetsByName_ReusesTheFileAlreadyInTheFolder()
        {
            await using var site = await TestSite.StartAsync(new[] { 101 });
            // The target folder already holds a file named image101.png, so the migration maps the
            // item to that file instead of uploading a new one.
            var existing = site.Create<TestImage>(site.Folder, x => x.Name = "image101.png");

            var result = site.MigrateVault();

            Assert.Equal(ImageVaultMigrationResultType.ReusedExisting, site.Item(101).AssetMigrationResultType);
            Assert.Equal(existing.ToString(), result.Mappings[101]);
            Assert.Single(site.Repository.GetChildren<TestImage>(site.Folder));
        }

        [Fact]
        public async Task Effects_GetACopyInAFolderNamedAfterTheItem_ReusedForTheSameEffects()
        {
            await using var site = await TestSite.StartAsync(new[] { 101 });
            // Two references carry crop width 10 and one carries width 20. This gives two distinct
            // effect sets on the same item, with one set used twice.
            var page = site.Create<TestPage>(Root, p => { p.Image = Media(101, 10); p.SecondImage = Media(101, 10); p.Hero = new ImageBlock { Image = Media(101, 20) }; });

            site.MigrateVault();

            // Effect copies go into a single subfolder of the target folder named after the item.
            // The original image101.png is not among the files checked here.
            var effectsFolder = Assert.Single(site.Repository.GetChildren<ContentFolder>(site.Folder));
            Assert.Equal("image101.png", effectsFolder.Name);
            var copies = site.Repository.GetChildren<TestImage>(effectsFolder.ContentLink).ToList();
            Assert.Equal(2, copies.Count);
            // Each copy is named after the original with an underscore and a lowercase hex suffix
            // before the extension.
            Assert.All(copies, x => Assert.Matches(@"^image101_[0-9a-f]+\.png$", x.Name));
            var saved = site.Get<TestPage>(page);
            Assert.Equal(copies[0].ContentLink, saved.ImageLink);
            Assert.Equal(copies[0].ContentLink, saved.SecondImageLink);
            // The two width-10 references share the first copy, and the width-20 block gets the
            // second.
            Assert.Equal(copies[1].ContentLink, saved.Hero.ImageLink);
        }

        [Fact]
        public async Task Blocks_PropertyListAndInlineBlock_AreRewrittenAndTheParentSaved()
        {
            await using var site = await TestSite.StartAsync(new[] { 101, 102, 103 });
            var page = site.Create<TestPage>(Root, p =>
            {
                p.Hero = new ImageBlock { Image = Media(101) };
                p.Gallery = new List<ImageBlock> { new ImageBlock { Image = Media(102) } };
                // The three ids sit in a block property, a list of blocks and an inline block in a
                // content area. Each must be rewritten in place and the page saved as a whole.
                p.Blocks = new ContentArea { Items = { new ContentAreaItem { InlineBlock = new ImageBlock { Image = Media(103) } } } };
            });

            var result = site.MigrateVault();

            var saved = site.Get<TestPage>(page);
            Assert.Equal(result.Mappings[101], saved.Hero.ImageLink?.ToString());
            Assert.Equal(result.Mappings[102], saved.Gallery[0].ImageLink?.ToString());
            Assert.Equal(result.Mappings[103], ((ImageBlock)saved.Blocks.Items[0].InlineBlock).ImageLink?.ToString());
            Assert.Equal(TestSite.MigrationUser, saved.ChangedBy);
        }

        [Fact]
        public async Task CmsNodeRun_MigratesOnDemand_FollowsSharedBlocks_AndStopsAtChildrenWhenNotRecursive()
        {
            await using var site = await TestSite.StartAsync(new[] { 101, 102, 103 });
            var blocks = site.Create<ContentFolder>(Root, x => x.Name = "Blocks");
            var shared = site.Create<ImageBlock>(blocks, x => x.Image = Media(103));
            var section = site.Create<TestPage>(Root, p => p.Image = Media(101));
            var child = site.Create<TestPage>(section, p =>
            {
                p.Body = new XhtmlString(TestSite.ImageVaultImg(102));
                p.Blocks = new ContentArea { Items = { new ContentAreaItem { ContentLink = shared } } };
            });
            // The grandchild uses id 101, which the section's own migration also maps.
            var grandchild = site.Create<TestPage>(child, p => p.Image = Media(101));

            // With Recursive false, the run covers the section and its direct children but not the
            // grandchild. Shared blocks referenced from that content are still followed.
            var result = site.Migrate(new MigrationSettings { MigrateFromCMSNode = section, Recursive = false, DryRun = false });

            // All three ids are mapped even though the run started from a page, not a vault: 101
            // from the section, 102 from the child's body, and 103 from the shared block.
            Assert.Equal(new[] { 101, 102, 103 }, result.Mappings.Keys.Order());
            Assert.Equal(result.Mappings[101], site.Get<TestPage>(section).ImageLink?.ToString());
            Assert.DoesNotContain(TestSite.ImageVaultImg(102), site.Get<TestPage>(child).Body.ToString());
            Assert.Equal(result.Mappings[103], site.Get<ImageBlock>(shared).ImageLink?.ToString());
            // The grandchild stays untouched even though its id was migrated, because it lies
            // below the children the run covers.
            Assert.Null(site.Get<TestPage>(grandchild).ImageLink);
        }

        [Fact]
        public async Task LanguageBranches_AreEachProcessed_SharedPropertiesOnlyOnTheMaster()
        {
            await using var site = await TestSite.StartAsync(new[] { 101, 102 });
            var page = site.Create<TestPage>(Root, p => { p.Image = Media(101); p.Body = new XhtmlString(TestSite.ImageVaultImg(102)); });
            var swedish = CultureInfo.GetCultureInfo("sv");
            // The Swedish branch copies the page. Only Body is culture-specific, so Image belongs
            // to the master language alone.
            site.Repository.Save(site.Repository.CreateLanguageBranch<TestPage>(page, swedish), SaveAction.Publish, AccessLevel.NoAccess);

            site.MigrateVault();

            Assert.Equal(new[] { "en" }, site.Item(101).AssetUsages.Select(x => x.Language));
            // The shared Image property is recorded once, for en, while the culture-specific Body
            // is recorded for both en and sv.
            Assert.Equal(new[] { "en", "sv" }, site.Item(102).AssetUsages.Select(x => x.Language));
            Assert.DoesNotContain(TestSite.ImageVaultImg(102), site.Repository.Get<TestPage>(page, swedish).Body.ToString());
        }

        [Fact]
        public async Task SharedBlockFollowedFromALanguageBranch_IsMigratedInThatLanguage()
        {
            await using var site = await TestSite.StartAsync(new[] { 102 });
            var swedish = CultureInfo.GetCultureInfo("sv");
            var shared = site.Create<ImageBlock>(site.Create<ContentFolder>(Root, x => x.Name = "Blocks"), x => { });
            var swedishBlock = site.Repository.CreateLanguageBranch<ImageBlock>(shared, swedish);
            // Only the Swedish branch of the shared block has a caption image; its master branch
            // has none.
            swedishBlock.Caption = new XhtmlString(TestSite.ImageVaultImg(102));
            site.Repository.Save(swedishBlock, SaveAction.Publish, AccessLevel.NoAccess);
            var page = site.Create<TestPage>(Root, p => p.Blocks = new ContentArea { Items = { new ContentAreaItem { ContentLink = shared } } });
            site.Repository.Save(site.Repository.CreateLanguageBranch<TestPage>(page, swedish), SaveAction.Publish, AccessLevel.NoAccess);

            site.Migrate(new MigrationSettings { MigrateFromCMSNode = page, DryRun = false });

            // The Swedish caption is rewritten, so a block reached from the Swedish page branch is
            // processed in Swedish rather than only in its master language.
            Assert.DoesNotContain(TestSite.ImageVaultImg(102), site.Repository.Get<ImageBlock>(shared, swedish).Caption.ToString());
        }
    }
}
