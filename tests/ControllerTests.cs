/*
 * The add-on's start through its controller, over HTTP on the example host and its registration.
 */
using System.Net;
using System.Text.Json;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;
using ExampleSite;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Brirazo.ImageVaultMigration.Tests
{
    /// <summary>
    /// Tests that drive the example site over HTTP. Each test starts the site on a free loopback
    /// port and looks up its target folder. It then posts form fields to imagevaultmigration/start
    /// or imagevaultmigration/abort and polls imagevaultmigration/status until the returned JSON
    /// meets a condition. The status fields read here are MigrationPhase, IsRunning, MigratedItems,
    /// Aborted and JobId. Start answers 202 Accepted before the job finishes, so results are only
    /// checked after polling reaches Completed.
    /// </summary>
    public class ControllerTests
    {
        /// <summary>
        /// Port 0 lets the OS pick the port, and app.Urls.First() gives the address actually bound
        /// once the site has started. The folder lookup uses Single, so it throws unless exactly
        /// one root folder has the target name. Its ContentLink string is what the FolderId form
        /// field expects.
        /// </summary>
        private static async Task<(WebApplication App, HttpClient Client, string FolderId)> StartExampleAsync(bool verboseMode)
        {
            var app = await Site.StartAsync(new[] { "--urls=http://127.0.0.1:0", "--ImageVault:Url=http://127.0.0.1:0", $"--Migration:VerboseMode={verboseMode}" });
            var folder = app.Services.GetRequiredService<IContentRepository>().GetChildren<ContentFolder>(ContentReference.RootPage).Single(x => x.Name == Site.TargetFolderName);
            return (app, new HttpClient { BaseAddress = new Uri(app.Urls.First()) }, folder.ContentLink.ToString());
        }

        /// <summary>
        /// Each tuple becomes one form field. For example, ("DryRun", "false") posts DryRun=false
        /// to imagevaultmigration/start.
        /// </summary>
        private static Task<HttpResponseMessage> Post(HttpClient client, string action, params (string Name, string Value)[] form) =>
            client.PostAsync("imagevaultmigration/" + action, new FormUrlEncodedContent(form.Select(x => KeyValuePair.Create(x.Name, x.Value))));

        /// <summary>
        /// Polls up to 400 times, 50 ms apart, which is about 20 seconds plus request time. It
        /// returns the first status that satisfies the condition, so a phase that lasts only
        /// between two polls can be missed.
        /// </summary>
        private static async Task<JsonElement> WaitForStatus(HttpClient client, Func<JsonElement, bool> condition)
        {
            for (var attempt = 0; attempt < 400; attempt++)
            {
                var status = JsonDocument.Parse(await client.GetStringAsync("imagevaultmigration/status")).RootElement;
                if (condition(status))
                {
                    return status;
                }
                await Task.Delay(50);
            }
            throw new TimeoutException("The job did not reach the expected status");
        }

        /// <summary>
        /// Both parts must hold. A status whose phase already reads Completed while IsRunning is
        /// still true keeps the poll going, so results are read only after the run has ended.
        /// </summary>
        private static bool Completed(JsonElement status) => status.GetProperty("MigrationPhase").GetString() == "Completed" && !status.GetProperty("IsRunning").GetBoolean();

        /// <summary>
        /// Checks the phase alone. It is used to catch a job partway through, before an abort or a
        /// second start is sent.
        /// </summary>
        private static bool UpdatingProperties(JsonElement status) => status.GetProperty("MigrationPhase").GetString() == "UpdatingProperties";

        [Fact]
        public async Task Start_RunsTheJobInTheBackground_AndStatusReportsItCompleted()
        {
            var (app, client, folderId) = await StartExampleAsync(verboseMode: false);
            // Disposing the app at the end of the test stops the host and frees its port.
            await using var _ = app;
            var page = app.Services.GetRequiredService<IContentRepository>().GetChildren<ArticlePage>(ContentReference.RootPage).Single();

            var response = await Post(client, "start", ("MigrateFromCMSNode", page.ContentLink.ToString()), ("FolderId", folderId), ("DryRun", "false"));

            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            var status = await WaitForStatus(client, Completed);
            // Three rows, one per media item the example page uses, and each must have been
            // uploaded rather than reused or skipped.
            Assert.Equal(new[] { "Uploaded", "Uploaded", "Uploaded" }, status.GetProperty("MigratedItems").EnumerateArray().Select(x => x.GetProperty("AssetMigrationResultType").GetString()));
        }

        [Fact]
        public async Task Abort_StopsTheRunningJob_LeavingContentUnscanned()
        {
            var (app, client, folderId) = await StartExampleAsync(verboseMode: true);
            await using var _ = app;
            var repository = app.Services.GetRequiredService<IContentRepository>();
            var page = repository.GetChildren<ArticlePage>(ContentReference.RootPage).Single();
            var copies = new List<ContentReference>();
            // Three extra published copies of the article give the job more content to rewrite.
            // Clearing ContentLink on the clone makes Save create new content instead of a new
            // version of the original page.
            for (var i = 0; i < 3; i++)
            {
                var copy = (ArticlePage)page.CreateWritableClone();
                copy.ContentLink = ContentReference.EmptyReference;
                copies.Add(repository.Save(copy, SaveAction.Publish, AccessLevel.NoAccess));
            }
            await Post(client, "start", ("VaultId", "1"), ("FolderId", folderId), ("DryRun", "false"));
            await WaitForStatus(client, UpdatingProperties);

            // The abort is sent only once the job has been seen rewriting properties, so it lands
            // mid-run.
            await Post(client, "abort");

            var status = await WaitForStatus(client, Completed);
            Assert.True(status.GetProperty("Aborted").GetBoolean());
            // Contains, not All: at least one copy must still lack its new image link, which shows
            // that the abort cut property rewriting short.
            Assert.Contains(copies, x => repository.Get<ArticlePage>(x).MainImageLink == null);
        }

        [Fact]
        public async Task SecondStart_WhileAJobRuns_LeavesTheRunningJobAlone()
        {
            var (app, client, folderId) = await StartExampleAsync(verboseMode: true);
            await using var _ = app;
            await Post(client, "start", ("VaultId", "1"), ("FolderId", folderId), ("DryRun", "false"));
            var running = await WaitForStatus(client, UpdatingProperties);

            // This second start omits DryRun, so if it replaced the running job its settings would
            // show up in the results.
            await Post(client, "start", ("VaultId", "1"), ("FolderId", folderId));

            var status = await WaitForStatus(client, Completed);
            // An unchanged JobId shows the second start did not replace the running job, and every
            // row still being Uploaded shows the first job's settings held.
            Assert.Equal(running.GetProperty("JobId").GetString(), status.GetProperty("JobId").GetString());
            Assert.All(status.GetProperty("MigratedItems").EnumerateArray(), x => Assert.Equal("Uploaded", x.GetProperty("AssetMigrationResultType").GetString()));
        }
    }
}
