/*
 * Stand-in for the CMS: the small framework pieces around the content store - save actions, access
 * levels, the current principal, the site definition, edit URLs, the URL resolver, language helpers,
 * the extended version status, the soft link indexer and the media type chosen by file extension.
 */
using System.Reflection;
using System.Security.Principal;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.DataAccess
{
    [Flags]
    public enum SaveAction
    {
        Save = 1,
        Publish = 2,
        SkipValidation = 4,
        ForceCurrentVersion = 8
    }
}

namespace EPiServer.Security
{
    public enum AccessLevel
    {
        NoAccess = 0
    }

    public interface IPrincipalAccessor
    {
        IPrincipal Principal { get; set; }
    }

    /// <summary>The principal of the current call flow; anonymous until someone sets one.</summary>
    public class PrincipalAccessor : IPrincipalAccessor
    {
        private static readonly IPrincipal Anonymous = new GenericPrincipal(new GenericIdentity(string.Empty), Array.Empty<string>());
        private readonly AsyncLocal<IPrincipal> current = new AsyncLocal<IPrincipal>();

        public IPrincipal Principal
        {
            get => current.Value ?? Anonymous;
            set => current.Value = value;
        }
    }
}

namespace EPiServer.Web
{
    public enum ContextMode
    {
        Default,
        Edit
    }

    public class SiteDefinition
    {
        public static SiteDefinition Current { get; set; } = new SiteDefinition();

        public Uri SiteUrl { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class MediaDescriptorAttribute : Attribute
    {
        /// <summary>Comma-separated file extensions, such as "jpg,png".</summary>
        public string ExtensionString { get; set; }
    }

    /// <summary>Picks the site's media type for a file extension from the [MediaDescriptor] of its media classes.</summary>
    public class ContentMediaResolver
    {
        private readonly IEnumerable<Type> mediaTypes;

        public ContentMediaResolver(IEnumerable<Type> mediaTypes)
        {
            this.mediaTypes = mediaTypes;
        }

        public Type GetFirstMatching(string extension)
        {
            var wanted = (extension ?? string.Empty).TrimStart('.');
            return mediaTypes.FirstOrDefault(t => (t.GetCustomAttribute<MediaDescriptorAttribute>()?.ExtensionString ?? string.Empty)
                .Split(',').Any(e => e.Trim().Equals(wanted, StringComparison.OrdinalIgnoreCase)));
        }
    }
}

namespace EPiServer.Web.Routing
{
    using EPiServer.Web;

    public class UrlResolverArguments
    {
        public ContextMode ContextMode { get; set; }
    }

    public interface IUrlResolver
    {
        string GetUrl(ContentReference contentLink, string language, UrlResolverArguments arguments);
    }

    /// <summary>A URL made from the names of the content and its ancestors below the root, localizable content prefixed by its language.</summary>
    public class UrlResolver : IUrlResolver
    {
        private readonly IContentRepository contentRepository;

        public UrlResolver(IContentRepository contentRepository)
        {
            this.contentRepository = contentRepository;
        }

        public string GetUrl(ContentReference contentLink, string language, UrlResolverArguments arguments)
        {
            if (!contentRepository.TryGet<IContent>(contentLink, out var content))
            {
                return null;
            }
            var segments = new List<string>();
            for (var current = content; current.ContentLink != ContentReference.RootPage; current = contentRepository.Get<IContent>(current.ParentLink))
            {
                segments.Insert(0, Uri.EscapeDataString(current.Name));
            }
            if (content is ILocalizable localizable)
            {
                segments.Insert(0, language ?? localizable.MasterLanguage.Name);
            }
            return "/" + string.Join("/", segments);
        }
    }
}

namespace EPiServer.Editor
{
    public static class PageEditing
    {
        public static string GetEditUrl(ContentReference contentLink) => "/edit/#context=content:///" + contentLink;
    }
}

namespace EPiServer.Cms.Shell
{
    public static class IContentExtensions
    {
        public static bool IsMasterLanguageBranch(this IContent content)
        {
            return content is not ILocalizable localizable || Equals(localizable.Language, localizable.MasterLanguage);
        }

        public static string LanguageBranch(this IContent content) => (content as ILocalizable)?.Language?.Name;
    }
}

namespace EPiServer.Cms.Shell.UI.Rest.Models.Internal
{
    public enum ExtendedVersionStatus
    {
        NotCreated = VersionStatus.NotCreated,
        CheckedOut = VersionStatus.CheckedOut,
        Published = VersionStatus.Published,
        Expired
    }
}

namespace EPiServer.Core.Internal
{
    /// <summary>
    /// The content links a content item's own property values hold: reference properties and the shared
    /// items of content areas. A link to a page is a page link, any other (media, blocks) an image reference.
    /// </summary>
    public class ContentSoftLinkIndexer
    {
        private readonly IContentRepository contentRepository;

        public ContentSoftLinkIndexer(IContentRepository contentRepository)
        {
            this.contentRepository = contentRepository;
        }

        public IEnumerable<SoftLink> GetLinks(IContent content)
        {
            var links = ((ContentData)content).Property.Select(p => p.Value).SelectMany(value => value switch
            {
                ContentReference reference => new[] { reference },
                ContentArea area => area.Items.Select(i => i.ContentLink),
                _ => Enumerable.Empty<ContentReference>()
            });
            return links.Where(l => !ContentReference.IsNullOrEmpty(l)).Select(l => new SoftLink
            {
                OwnerContentLink = content.ContentLink,
                ReferencedContentLink = l,
                SoftLinkType = contentRepository.TryGet<PageData>(l, out _) ? ReferenceType.PageLinkReference : ReferenceType.ImageReference
            }).ToList();
        }
    }
}

namespace EPiServer.ServiceLocation
{
    using EPiServer.Core.Internal;
    using EPiServer.Security;
    using EPiServer.Web;
    using EPiServer.Web.Routing;
    using Microsoft.Extensions.DependencyInjection;

    public static class CmsStandInServiceCollectionExtensions
    {
        /// <summary>Registers the CMS stand-in's services; siteAssemblies hold the site's content models.</summary>
        public static IServiceCollection AddCmsStandIn(this IServiceCollection services, params Assembly[] siteAssemblies)
        {
            var mediaTypes = siteAssemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(MediaData)) && !t.IsAbstract).ToList();
            return services
                .AddSingleton<IPrincipalAccessor, PrincipalAccessor>()
                .AddSingleton<IContentRepository, ContentRepository>()
                .AddSingleton<IContentTypeRepository, ContentTypeRepository>()
                .AddSingleton<IUrlResolver, UrlResolver>()
                .AddSingleton<ContentSoftLinkIndexer>()
                .AddSingleton(new ContentMediaResolver(mediaTypes));
        }
    }
}
