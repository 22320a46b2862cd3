/*
 * Collects the image-type soft links that a block or page points to, using the soft link indexer.
 * For a version in a non-master language, it also collects the links of the master language
 * version of the same content and merges the two sets. Content that is neither a block nor a page
 * yields an empty sequence.
 */
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.Core.Internal;
using EPiServer.DataAbstraction;

namespace Brirazo.ImageVaultMigration.Service
{
    public class DependenciesResolver
    {
        private readonly ContentSoftLinkIndexer contentSoftLinkIndexer;
        private readonly IContentRepository contentRepository;

        public DependenciesResolver(ContentSoftLinkIndexer contentSoftLinkIndexer, IContentRepository contentRepository)
        {
            this.contentSoftLinkIndexer = contentSoftLinkIndexer;
            this.contentRepository = contentRepository;
        }
        public IEnumerable<ContentReference> GetLanguageAgnosticBlockDependencies(IContent content)
        {
            if (content is not BlockData && content is not PageData)
            {
                return Array.Empty<ContentReference>();
            }
            IEnumerable<ContentReference> contentDependencies = GetBlockDependencies(content);
            // A master language version needs no second lookup, so only its own links are
            // returned.
            if (content.IsMasterLanguageBranch())
            {
                return contentDependencies;
            }
            System.Globalization.CultureInfo masterLanguage = ((ILocalizable)content).MasterLanguage;
            // Loads the master language copy by a versionless reference, so the lookup does not
            // depend on the version number of the copy in hand.
            IContent masterLanguageContent = contentRepository.Get<IContent>(content.ContentLink.ToReferenceWithoutVersion(), masterLanguage);
            IEnumerable<ContentReference> masterLanguageContentDependencies = GetBlockDependencies(masterLanguageContent);
            // Union removes duplicates, so an item that both language versions reference appears
            // once.
            return contentDependencies.Union(masterLanguageContentDependencies);
        }
        private IEnumerable<ContentReference> GetBlockDependencies(IContent content)
        {
            // Keeps image-reference links whose target is not a PageReference and strips their
            // version numbers so that versions of one item compare equal. It then drops empty
            // references.
            return contentSoftLinkIndexer.GetLinks(content).Where(x => x.SoftLinkType == ReferenceType.ImageReference && x.ReferencedContentLink is not PageReference).Select(x => x.ReferencedContentLink.ToReferenceWithoutVersion()).Where(x => x != ContentReference.EmptyReference);
        }
    }
}
