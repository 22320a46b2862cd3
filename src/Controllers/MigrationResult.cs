/*
 * The one shared state of the migration job (a singleton): its id, the running and aborted flags, phase
 * and counters, the ImageVault-to-CMS id mappings, the missing ids, a result per asset and the content
 * already scanned. It is the job's status as JSON, so the lock and the scanned content/culture pairs are
 * kept out of that. Reset starts a new job id and clears what the last job left, but not Aborted or
 * IsRunning, which Migrate handles.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using EPiServer.Core;
using Brirazo.ImageVaultMigration.Service;

namespace Brirazo.ImageVaultMigration.Controllers
{
    public class MigrationResult
    {
        [JsonIgnore]
        public object Lock { get; } = new object();
        public Guid JobId { get; private set; } = Guid.NewGuid();
        public bool IsRunning { get; set; }
        public bool Aborted { get; set; }
        public MigrationPhase MigrationPhase { get; set; }
        public string TargetType { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime CurrentDateTime { get; set; }
        public int TotalItemsInCurrentMigrationPhase { get; set; }
        public int ItemsScanned { get; set; }
        public int ProcessedImageVaultItemsCount { get; set; }
        public long TotalBytesProcessed { get; set; }
        public Dictionary<int, string> Mappings { get; } = new Dictionary<int, string>();
        public HashSet<int> MissingMediaItemIds { get; } = new HashSet<int>();
        public IList<ImageVaultMigrationResult> MigratedItems { get; } = new List<ImageVaultMigrationResult>();
        [JsonIgnore]
        public List<KeyValuePair<ContentReference, CultureInfo>> ScannedContentReferences { get; } = new List<KeyValuePair<ContentReference, CultureInfo>>();

        public void Reset()
        {
            JobId = Guid.NewGuid();
            MigrationPhase = MigrationPhase.Assessment;
            TargetType = null;
            ErrorMessage = null;
            CurrentDateTime = DateTime.Now;
            TotalItemsInCurrentMigrationPhase = 0;
            ItemsScanned = 0;
            ProcessedImageVaultItemsCount = 0;
            TotalBytesProcessed = 0;
            Mappings.Clear();
            MissingMediaItemIds.Clear();
            MigratedItems.Clear();
            ScannedContentReferences.Clear();
        }
    }
}
