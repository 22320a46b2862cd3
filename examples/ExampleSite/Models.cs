/*
 * The example site's own content types: an article page whose ImageVault image is migrated into a
 * reference property, with an XHTML body and a content area of teasers, a teaser block, and the image
 * media type that migrated files become.
 */
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.Web;
using ImageVault.EPiServer;
using Brirazo.ImageVaultMigration.Service;

namespace ExampleSite
{
    public class ArticlePage : PageData
    {
        [ImageVaultMigrationTo(nameof(MainImageLink))]
        public virtual MediaReference MainImage { get; set; }

        public virtual ContentReference MainImageLink { get; set; }

        [CultureSpecific]
        public virtual XhtmlString MainBody { get; set; }

        public virtual ContentArea Teasers { get; set; }
    }

    public class TeaserBlock : BlockData
    {
        public virtual string Heading { get; set; }

        [ImageVaultMigrationTo(nameof(ImageLink))]
        public virtual MediaReference Image { get; set; }

        public virtual ContentReference ImageLink { get; set; }
    }

    [MediaDescriptor(ExtensionString = "jpg,jpeg,png,gif")]
    public class ImageFile : MediaData
    {
        public virtual string AltText { get; set; }

        public virtual string Photographer { get; set; }
    }
}
