/*
 * Stand-in for ImageVault: the CMS property type of a MediaReference, so the content type builder
 * maps MediaReference model properties to it.
 */
using EPiServer.Core;

namespace ImageVault.EPiServer
{
    public class PropertyMedia : PropertyData
    {
        public override Type PropertyValueType => typeof(MediaReference);
    }
}
