/*
 * Stand-in for ImageVault: a vault, the top-level container that groups media items on the server.
 */
namespace ImageVault.Common.Data
{
    public class Vault
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
