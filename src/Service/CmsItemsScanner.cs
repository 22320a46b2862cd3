/*
 * Lists the content to scan for ImageVault usages: the start node (the root page when none is given)
 * followed by all its descendants, or only its children when the scan is not recursive.
 */
using EPiServer;
using EPiServer.Core;

namespace Brirazo.ImageVaultMigration.Service
{
    public class CmsItemsScanner
    {
        private readonly IContentRepository contentRepository;

        public CmsItemsScanner(IContentRepository contentRepository)
        {
            this.contentRepository = contentRepository;
        }

        public List<ContentReference> GetItemsToScan(ContentReference startNode, bool recursive)
        {
            var start = startNode ?? ContentReference.RootPage;
            var items = new List<ContentReference> { start };
            items.AddRange(recursive
                ? contentRepository.GetDescendents(start)
                : contentRepository.GetChildren<IContent>(start).Select(x => x.ContentLink));
            return items;
        }
    }
}
