/*
 * Stand-in for ImageVault: client settings - the base URL of the ImageVault server.
 */
namespace ImageVault.Client.Configuration
{
    public class ImageVaultClientOptions
    {
        public string Url { get; set; }
    }
}
