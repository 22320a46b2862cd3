/*
 * Stand-in for ImageVault: what a CMS property stores when it points at an ImageVault media item -
 * the item's id and the effects to apply when it is shown.
 */
using ImageVault.Common.Data.Effects;

namespace ImageVault.EPiServer
{
    public class MediaReference
    {
        public int Id { get; set; }

        public List<Effect> Effects { get; set; } = new();
    }
}
