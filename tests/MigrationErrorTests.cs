/*
 * The error paths the migration jobs rest on: media ImageVault lacks, ImageVault being down, XHTML images
 * without a media id, a migration attribute naming a missing property, and content that fails validation.
 */
using Brirazo.ImageVaultMigration.Controllers;
using Brirazo.ImageVaultMigration.Service;
using EPiServer.Core;
using ImageVault.EPiServer;
using Xunit;

namespace Brirazo.ImageVaultMigration.Tests
{
    /// <summary>
    /// Failure cases of the migration jobs. Each test starts a TestSite whose vault 1 holds media
    /// 101, runs a migration synchronously and inspects the returned MigrationResult or the saved
    /// content. The job is expected to record a failure in a row or a status, or to end with an
    /// error message, rather than throw out of Migrate.
    /// </summary>
    public class MigrationErrorTests
    {
        private static readonly ContentReference Root = ContentReference.RootPage;

        [Fact]
        public async Task MediaThatImageVaultLacks_GivesOneMissingRowHoweverOftenItIsUsed()
        {
            await using var site = await TestSite.StartAsync(new[] { 101 });
            // Both properties point at id 999, which the catalog does not hold.
            var page = site.Create<TestPage>(Root, p => { p.Image = new MediaReference { Id = 999 }; p.SecondImage = new MediaReference { Id = 999 }; });

            var result = site.Migrate(new MigrationSettings { MigrateFromCMSNode = page, DryRun = false });

            var row = Assert.Single(result.MigratedItems);
            Assert.Equal(ImageVaultMigrationResultType.ImageVaultMediaFileMissing, row.AssetMigrationResultType);
            // Rows are kept one per media id while the processed count rises with each usage: one
            // missing item used twice gives 1 row and a count of 2.
            Assert.Equal(2, result.ProcessedImageVaultItemsCount);
        }

        [Fact]
        public async Task StoppedImageVaultServer_EndsTheJobCompletedWithAnError()
        {
            await using var site = await TestSite.StartAsync(new[] { 101 });
            // The server is stopped before the run, so every ImageVault request fails. No try
            // block surrounds MigrateVault, so the job must end on its own with Completed, an
            // error message and IsRunning false.
            await site.Server.StopAsync();

            var result = site.MigrateVault();

            Assert.Equal(MigrationPhase.Completed, result.MigrationPhase);
            Assert.NotNull(result.ErrorMessage);
            Assert.False(result.IsRunning);
        }

        [Fact]
        public async Task XhtmlImageWithoutMediaId_IsRecordedAsNotMigrated()
        {
            await using var site = await TestSite.StartAsync(new[] { 101 });
            // With a null id the img tag has no data-mediaid, and its src ends in image.png
            // because the null interpolates as empty text.
            site.Create<TestPage>(Root, p => p.Body = new XhtmlString(TestSite.ImageVaultImg(null)));

            var result = site.MigrateVault();

            var row = Assert.Single(result.MigratedItems, x => x.AssetMigrationResultType == ImageVaultMigrationResultType.XhtmlImageNotMigrated);
            Assert.Equal("image.png", row.FileName);
            Assert.Equal(PropertyMigrationStatus.NotMigrated, Assert.Single(row.AssetUsages).PropertyMigrationStatus);
        }

        [Fact]
        public async Task AttributeNamingAMissingProperty_SkipsThatContentAndTheJobGoesOn()
        {
            await using var site = await TestSite.StartAsync(new[] { 101 });
            var broken = site.Create<BrokenPage>(Root, p => p.Image = new MediaReference { Id = 101 });
            var page = site.Create<TestPage>(Root, p => p.Image = new MediaReference { Id = 101 });

            var result = site.MigrateVault();

            Assert.Null(result.ErrorMessage);
            // ChangedBy differing from the migration user shows the page whose attribute names a
            // missing property was never saved. The other page is still rewritten and the job
            // reports no error.
            Assert.NotEqual(TestSite.MigrationUser, site.Get<BrokenPage>(broken).ChangedBy);
            Assert.Equal(result.Mappings[101], site.Get<TestPage>(page).ImageLink?.ToString());
        }

        [Theory]
        [InlineData(false, PropertyMigrationStatus.ValidationError)]
        [InlineData(true, PropertyMigrationStatus.Success)]
        public async Task EmptyRequiredProperty_FailsTheSaveUnlessValidationIsSkipped(bool skipValidation, PropertyMigrationStatus expected)
        {
            // TestSite.Create saves with SkipValidation, so the page exists with an empty required
            // Heading. Only the migration's own save is checked against validation, and the
            // Migration:SkipValidation setting decides whether it passes.
            await using var site = await TestSite.StartAsync(new[] { 101 }, ("Migration:SkipValidation", skipValidation.ToString()));
            var page = site.Create<RequiredHeadingPage>(Root, p => p.Image = new MediaReference { Id = 101 });

            site.MigrateVault();

            Assert.Equal(expected, Assert.Single(site.Item(101).AssetUsages).PropertyMigrationStatus);
            Assert.Equal(skipValidation, site.Get<RequiredHeadingPage>(page).ImageLink != null);
        }
    }
}
