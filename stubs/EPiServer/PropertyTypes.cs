/*
 * Stand-in for the CMS: the property definition types of the values the site's models hold. Each names
 * the CLR type it stores, so a content type's definitions can be built from the model classes.
 */
namespace EPiServer.Core
{
    public class PropertyContentReference : PropertyData
    {
        public override Type PropertyValueType => typeof(ContentReference);
    }
}

namespace EPiServer.SpecializedProperties
{
    using EPiServer.Core;

    public class PropertyBlock : PropertyData
    {
        public override Type PropertyValueType => typeof(BlockData);
    }

    public class PropertyContentArea : PropertyData
    {
        public override Type PropertyValueType => typeof(ContentArea);
    }

    public class PropertyXhtmlString : PropertyData
    {
        public override Type PropertyValueType => typeof(XhtmlString);
    }
}

namespace EPiServer.DataAnnotations
{
    /// <summary>Marks a model property whose value differs per language branch.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CultureSpecificAttribute : Attribute
    {
    }
}
