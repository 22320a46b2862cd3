/*
 * Options of a migration, bound from configuration: the user name content is saved under, verbose mode
 * (which also slows the job down between items), whether a publish sets the changed date, and whether
 * saves skip validation.
 */
namespace Brirazo.Common
{
    public class MigrationOptions
    {
        public string MigrationUserName { get; set; } = "ImageVaultMigration";
        public bool VerboseMode { get; set; }
        public bool SetChangedOnPublish { get; set; }
        public bool SkipValidation { get; set; }
    }
}
