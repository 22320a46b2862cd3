/*
 * Stand-in for the CMS: the content store, in memory. Content is kept per id and language (master language
 * first). Get hands out read-only copies; Save stores a copy, gives new content an id, publishes on
 * SaveAction.Publish (one version is kept, so any other save leaves a draft unless forced over the current
 * version), records the current principal as the one who saved it, and checks the model's [Required]
 * properties unless SaveAction.SkipValidation is set. The root page and the waste basket exist from the
 * start.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;

namespace EPiServer
{
    public interface IContentRepository
    {
        T Get<T>(ContentReference contentLink);
        T Get<T>(ContentReference contentLink, CultureInfo language);
        bool TryGet<T>(ContentReference contentLink, out T content);
        bool TryGet<T>(ContentReference contentLink, CultureInfo language, out T content);
        IEnumerable<T> GetChildren<T>(ContentReference contentLink);
        IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
        IEnumerable<T> GetLanguageBranches<T>(ContentReference contentLink);
        T GetDefault<T>(ContentReference parentLink);
        T GetDefault<T>(ContentReference parentLink, int contentTypeID);
        T CreateLanguageBranch<T>(ContentReference contentLink, CultureInfo language);
        ContentReference Save(IContent content, AccessLevel access);
        ContentReference Save(IContent content, SaveAction action, AccessLevel access);
    }

    public class ContentRepository : IContentRepository
    {
        /// <summary>The master language given to new localizable content.</summary>
        public static readonly CultureInfo DefaultLanguage = CultureInfo.GetCultureInfo("en");

        private readonly Dictionary<int, List<ContentData>> branchesById = new Dictionary<int, List<ContentData>>();
        private readonly IPrincipalAccessor principalAccessor;
        private int lastId;

        public ContentRepository(IPrincipalAccessor principalAccessor)
        {
            this.principalAccessor = principalAccessor;
            foreach (var (name, parent) in new[] { ("Root", ContentReference.EmptyReference), ("Recycle Bin", ContentReference.RootPage) })
            {
                var page = GetDefault<PageData>(parent);
                page.Name = name;
                Save(page, SaveAction.Publish, AccessLevel.NoAccess);
            }
        }

        public T Get<T>(ContentReference contentLink) => Get<T>(contentLink, null);

        public T Get<T>(ContentReference contentLink, CultureInfo language)
        {
            // Missing content gives a KeyNotFoundException and content of another type an
            // InvalidCastException here; the CMS throws its own ContentNotFoundException and
            // TypeMismatchException for these cases.
            var content = Find(contentLink, language) ?? throw new KeyNotFoundException($"Content {contentLink} ({language}) not found");
            return content is T typed ? typed : throw new InvalidCastException($"Content {contentLink} is a {content.GetType().Name}, not a {typeof(T).Name}");
        }

        public bool TryGet<T>(ContentReference contentLink, out T content) => TryGet(contentLink, null, out content);

        /// <summary>Gets the branch in the language given, or the master branch when there is no such branch.</summary>
        public bool TryGet<T>(ContentReference contentLink, CultureInfo language, out T content)
        {
            var found = Find(contentLink, language) ?? Find(contentLink, null);
            content = found is T typed ? typed : default;
            return found is T;
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink)
        {
            return ChildIds(contentLink).Select(id => Find(new ContentReference(id), null)).OfType<T>().ToList();
        }

        public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink)
        {
            var descendants = new List<ContentReference>();
            foreach (var id in ChildIds(contentLink))
            {
                var child = Find(new ContentReference(id), null);
                descendants.Add(child.ContentLink);
                descendants.AddRange(GetDescendents(child.ContentLink));
            }
            return descendants;
        }

        public IEnumerable<T> GetLanguageBranches<T>(ContentReference contentLink)
        {
            lock (branchesById)
            {
                return branchesById.TryGetValue(contentLink.ID, out var branches) ? branches.Select(ReadOnlyCopy).OfType<T>().ToList() : new List<T>();
            }
        }

        public T GetDefault<T>(ContentReference parentLink) => GetDefault<T>(parentLink, ContentTypeRepository.GetId(typeof(T)));

        public T GetDefault<T>(ContentReference parentLink, int contentTypeID)
        {
            var content = (ContentData)Activator.CreateInstance(ContentTypeRepository.GetModelType(contentTypeID));
            content.ParentLink = parentLink;
            if (content is ILocalizable localizable)
            {
                // New localizable content always gets DefaultLanguage as both its language and its
                // master language, whatever the parent or the current culture; the CMS takes the
                // language from the preferred content language.
                localizable.Language = localizable.MasterLanguage = DefaultLanguage;
            }
            return (T)(object)content;
        }

        public T CreateLanguageBranch<T>(ContentReference contentLink, CultureInfo language)
        {
            var branch = (ContentData)Get<ContentData>(contentLink).CreateWritableClone();
            ((ILocalizable)branch).Language = language;
            return (T)(object)branch;
        }

        public ContentReference Save(IContent content, AccessLevel access) => Save(content, SaveAction.Save, access);

        /// <summary>
        /// The access argument is ignored, so no rights are checked at any level, while the CMS
        /// skips the check only for AccessLevel.NoAccess; the link returned also carries no WorkID,
        /// unlike the CMS, which returns a reference to the saved version.
        /// </summary>
        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            if (!action.HasFlag(SaveAction.SkipValidation))
            {
                Validator.ValidateObject(content, new ValidationContext(content), true);
            }

            lock (branchesById)
            {
                var isNew = ContentReference.IsNullOrEmpty(content.ContentLink);
                if (isNew)
                {
                    lastId++;
                    content.ContentLink = content is PageData ? new PageReference(lastId) : new ContentReference(lastId);
                }
                if (content is IVersionable versionable)
                {
                    // One version is kept: a save without Publish makes it a draft, unless it is forced
                    // over the current version.
                    versionable.Status = action.HasFlag(SaveAction.Publish) ? VersionStatus.Published
                        : action.HasFlag(SaveAction.ForceCurrentVersion) && !isNew ? versionable.Status
                        : VersionStatus.CheckedOut;
                }
                if (content is IChangeTrackable changeTrackable)
                {
                    changeTrackable.ChangedBy = principalAccessor.Principal?.Identity?.Name;
                }

                var copy = (ContentData)((ContentData)content).CreateWritableClone();
                if (!branchesById.TryGetValue(content.ContentLink.ID, out var branches))
                {
                    branchesById[content.ContentLink.ID] = branches = new List<ContentData>();
                }
                var index = branches.FindIndex(b => Equals(LanguageOf(b), LanguageOf(copy)));
                if (index >= 0)
                {
                    branches[index] = copy;
                }
                else
                {
                    branches.Add(copy);
                }
                return content.ContentLink;
            }
        }

        private static CultureInfo LanguageOf(ContentData content) => (content as ILocalizable)?.Language;

        private ContentData Find(ContentReference contentLink, CultureInfo language)
        {
            lock (branchesById)
            {
                if (contentLink is null || !branchesById.TryGetValue(contentLink.ID, out var branches))
                {
                    return null;
                }
                var content = language == null ? branches[0] : branches.FirstOrDefault(b => Equals(LanguageOf(b), language));
                return content == null ? null : ReadOnlyCopy(content);
            }
        }

        private static ContentData ReadOnlyCopy(ContentData content)
        {
            var copy = (ContentData)content.CreateWritableClone();
            copy.MakeReadOnly();
            return copy;
        }

        private List<int> ChildIds(ContentReference contentLink)
        {
            lock (branchesById)
            {
                return branchesById.Where(b => b.Value[0].ParentLink.ID == contentLink.ID).Select(b => b.Key).OrderBy(id => id).ToList();
            }
        }
    }
}
