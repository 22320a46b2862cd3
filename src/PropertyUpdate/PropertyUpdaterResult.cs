/*
 * Carries the usages an updater recorded and a ForceUpdate flag that defaults to false; Empty()
 * returns one with no usages.
 */
using Brirazo.ImageVaultMigration.Service;
using System;
using System.Collections.Generic;

namespace Brirazo.ImageVaultMigration.PropertyUpdate
{
    public record PropertyUpdaterResult(IEnumerable<ImageVaultAssetUsage> Usages, bool ForceUpdate = false)
    {
        public static PropertyUpdaterResult Empty() => new(Array.Empty<ImageVaultAssetUsage>());
    }
}
