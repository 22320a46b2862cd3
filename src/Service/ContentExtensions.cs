/*
 * Works out a display status for content. Content that is not versionable counts as published, and
 * a published version whose stop-publish time has passed counts as expired. Any other content gets
 * its stored version status cast to the extended status.
 */
using EPiServer.Cms.Shell.UI.Rest.Models.Internal;
using EPiServer.Core;
using System;

namespace Brirazo.ImageVaultMigration.Service
{
    internal static class ContentExtensions
    {
        public static ExtendedVersionStatus GetCalculatedStatus(this IContent content)
        {
            if (content is not IVersionable versionable) { return ExtendedVersionStatus.Published; }
            if (versionable.HasExpired()) { return ExtendedVersionStatus.Expired; }
            return (ExtendedVersionStatus)versionable.Status;
        }
        public static bool HasExpired(this IVersionable content)
        {
            if (content.Status != VersionStatus.Published) { return false; }
            // A null StopPublish becomes DateTime.MaxValue, so content with no stop time never
            // expires.
            return (content.StopPublish ?? DateTime.MaxValue) < DateTime.Now;
        }
    }
}
