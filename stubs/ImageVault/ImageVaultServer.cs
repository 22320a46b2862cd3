/*
 * Stand-in for ImageVault: an in-process ImageVault server (ASP.NET Core minimal API on Kestrel). It
 * serves the vaults and media listed in <dataFolder>/catalog.json, read on every request, and the
 * image files next to it. Effects are not rendered: a file always comes back as its original bytes.
 */
using System.Text.Json;
using ImageVault.Common.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ImageVault.Server
{
    public sealed class ImageVaultServer : IAsyncDisposable
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private static readonly FileExtensionContentTypeProvider ContentTypes = new();

        private readonly WebApplication app;
        private readonly string dataFolder;
        private bool stopped;

        private ImageVaultServer(WebApplication app, string dataFolder)
        {
            this.app = app;
            this.dataFolder = dataFolder;
        }

        public string Url { get; private set; }

        public static async Task<ImageVaultServer> StartAsync(string url, string dataFolder)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url);
            var server = new ImageVaultServer(builder.Build(), Path.GetFullPath(dataFolder));
            server.MapEndpoints();
            await server.app.StartAsync();
            var addresses = server.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>();
            server.Url = addresses.Addresses.First().TrimEnd('/');
            return server;
        }

        public async Task StopAsync()
        {
            if (!stopped)
            {
                stopped = true;
                await app.StopAsync();
            }
        }

        public async ValueTask DisposeAsync()
        {
            await StopAsync();
            await app.DisposeAsync();
        }

        private void MapEndpoints()
        {
            app.MapGet("/apiv2/vaults", () => Results.Json(ReadCatalog().Vaults, JsonOptions));

            app.MapGet("/apiv2/vaults/{vaultId:int}/media", (int vaultId) =>
                Results.Json(ReadCatalog().Media.Where(m => m.VaultId == vaultId).Select(ToMedia).ToList(), JsonOptions));

            app.MapGet("/apiv2/media/{id:int}", (int id) =>
            {
                var entry = ReadCatalog().Media.FirstOrDefault(m => m.Id == id);
                return entry == null ? Results.NotFound() : Results.Json(ToMedia(entry), JsonOptions);
            });

            app.MapGet("/imagevault/publishedmedia/{id:int}/{file}", (int id, string file) =>
            {
                var entry = ReadCatalog().Media.FirstOrDefault(m => m.Id == id && string.Equals(m.File, file, StringComparison.OrdinalIgnoreCase));
                var path = entry == null ? null : Path.Combine(dataFolder, entry.File);
                if (path == null || !File.Exists(path))
                {
                    return Results.NotFound();
                }
                var contentType = ContentTypes.TryGetContentType(path, out var type) ? type : "application/octet-stream";
                return Results.Bytes(File.ReadAllBytes(path), contentType);
            });
        }

        private Media ToMedia(CatalogMedia entry)
        {
            return new Media
            {
                Id = entry.Id,
                Name = entry.Name,
                VaultId = entry.VaultId,
                Url = $"{Url}/imagevault/publishedmedia/{entry.Id}/{Uri.EscapeDataString(entry.File)}",
                Metadata = entry.Metadata ?? new Dictionary<string, string>()
            };
        }

        private Catalog ReadCatalog()
        {
            var catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(Path.Combine(dataFolder, "catalog.json")), JsonOptions);
            catalog.Vaults ??= new List<Vault>();
            catalog.Media ??= new List<CatalogMedia>();
            return catalog;
        }

        private sealed class Catalog
        {
            public List<Vault> Vaults { get; set; }

            public List<CatalogMedia> Media { get; set; }
        }

        private sealed class CatalogMedia
        {
            public int Id { get; set; }

            public int VaultId { get; set; }

            public string Name { get; set; }

            public string File { get; set; }

            public Dictionary<string, string> Metadata { get; set; }
        }
    }
}
