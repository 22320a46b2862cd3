/*
 * Holds the outcome of migrating one asset: its original and new ids and links, the result type,
 * the error text, the metadata and the usages found. AddUsage appends a usage and refreshes
 * LastUpdated, which otherwise keeps the time the object was created.
 */
using EPiServer.DataAbstraction;

namespace Brirazo.ImageVaultMigration.Service
{
    public class ImageVaultMigrationResult
    {
        public string FileName { get; set; }
        public int OriginalFileId { get; set; }
        public string OriginalFileLink { get; set; }
        public string NewFileId { get; set; }
        public string NewFileLink { get; set; }
        public string Type { get; set; }
        public string Url { get; set; }
        public ImageVaultMigrationResultType AssetMigrationResultType { get; set; }
        public string ErrorMessage { get; set; }
        public IList<ImageVaultAssetUsage> AssetUsages { get; set; } = new List<ImageVaultAssetUsage>();
        public void AddUsage(ImageVaultAssetUsage usage)
        {
            AssetUsages.Add(usage);
            LastUpdated = DateTime.Now;
        }
        public DateTime LastUpdated { get; set; } = DateTime.Now;
        public IEnumerable<KeyValuePair<string, object>> Metadata { get; set; }
    }
}
