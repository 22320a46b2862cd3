/*
 * Stand-in for ImageVault: an image effect (crop, resize, ...) with its parameters. ToString names the
 * effect and its values in insertion order, e.g. Crop(X=1, Y=2), so equal effects print the same.
 */
namespace ImageVault.Common.Data.Effects
{
    public class Effect
    {
        public string Name { get; set; }

        public Dictionary<string, string> Parameters { get; set; } = new();

        public override string ToString()
        {
            var values = Parameters == null ? "" : string.Join(", ", Parameters.Select(p => $"{p.Key}={p.Value}"));
            return $"{Name}({values})";
        }
    }
}
