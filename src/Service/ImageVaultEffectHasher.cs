/*
 * Names the copy of a file that has effects applied: the file name with a short hash of the effects
 * before its extension, so the same effects on the same name give the same name and other effects
 * another.
 */
using System.Security.Cryptography;
using System.Text;
using ImageVault.Common.Data.Effects;

namespace Brirazo.ImageVaultMigration.Service
{
    public static class ImageVaultEffectHasher
    {
        public static string GetFileNameWithEffectsHash(IList<Effect> effects, string fileName)
        {
            var effectsText = string.Join("|", effects.Select(x => x.ToString()));
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(effectsText)))[..12].ToLowerInvariant();
            return $"{Path.GetFileNameWithoutExtension(fileName)}_{hash}{Path.GetExtension(fileName)}";
        }
    }
}
