/*
 * One ImageVault media item as the SDK wrapper returns it: its id and its metadata values by name.
 */
namespace Brirazo.ImageVaultMigration.Service
{
    public class ImageVaultMedia
    {
        public int Id { get; set; }
        public IEnumerable<KeyValuePair<string, object>> Metadata { get; set; }
    }
}
