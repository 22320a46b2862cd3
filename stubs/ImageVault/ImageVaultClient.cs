/*
 * Stand-in for ImageVault: a small synchronous client for the stand-in server. It reads vaults and
 * media as JSON and downloads file bytes. Failed connections, timeouts and non-success answers all
 * surface as System.Net.WebException (a 404 from GetMedia means "no such item" and returns null).
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ImageVault.Client.Configuration;
using ImageVault.Common.Data;

namespace ImageVault.Client
{
    public class ImageVaultClient
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private readonly HttpClient http;

        public ImageVaultClient(ImageVaultClientOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);
            http = new HttpClient { BaseAddress = new Uri(options.Url.TrimEnd('/') + "/") };
        }

        public List<Vault> GetVaults()
        {
            return GetJson<List<Vault>>("apiv2/vaults");
        }

        public List<Media> GetMediaItems(int vaultId)
        {
            return GetJson<List<Media>>($"apiv2/vaults/{vaultId}/media");
        }

        public Media GetMedia(int id)
        {
            return Send($"apiv2/media/{id}", response =>
                response.StatusCode == HttpStatusCode.NotFound ? null : Read<Media>(response));
        }

        public byte[] Download(Uri url)
        {
            ArgumentNullException.ThrowIfNull(url);
            return Send(url.ToString(), response => Success(response).Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
        }

        private T GetJson<T>(string path)
        {
            return Send(path, Read<T>);
        }

        private static T Read<T>(HttpResponseMessage response)
        {
            return Success(response).Content.ReadFromJsonAsync<T>(JsonOptions).GetAwaiter().GetResult();
        }

        private static HttpResponseMessage Success(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new WebException(
                    $"ImageVault answered {(int)response.StatusCode} {response.ReasonPhrase} for {response.RequestMessage?.RequestUri}",
                    WebExceptionStatus.ProtocolError);
            }
            return response;
        }

        private T Send<T>(string url, Func<HttpResponseMessage, T> read)
        {
            try
            {
                using var response = http.GetAsync(url).GetAwaiter().GetResult();
                return read(response);
            }
            catch (HttpRequestException ex)
            {
                throw new WebException($"Could not reach ImageVault at {http.BaseAddress}: {ex.Message}", ex, WebExceptionStatus.ConnectFailure, null);
            }
            catch (TaskCanceledException ex)
            {
                throw new WebException($"The request to ImageVault at {http.BaseAddress} timed out.", ex, WebExceptionStatus.Timeout, null);
            }
        }
    }
}
