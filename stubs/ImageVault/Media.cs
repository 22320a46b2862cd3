/*
 * Stand-in for ImageVault: one media item of a vault as the server describes it. Url is the absolute
 * address of the file's bytes; Metadata holds its named fields (e.g. AltText).
 */
namespace ImageVault.Common.Data
{
    public class Media
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int VaultId { get; set; }

        public string Url { get; set; }

        public Dictionary<string, string> Metadata { get; set; }
    }
}
