/*
 * The kind of property an asset is used in: a MediaReference property or an XHTML string.
 */
namespace Brirazo.ImageVaultMigration.Service
{
    public enum PropertyUsageType
    {
        MediaReference,
        XHtml
    }
}
