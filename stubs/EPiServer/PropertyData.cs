/*
 * Stand-in for the CMS: a property of a content item. Each one is bound to a property of the site's
 * model class, so Value reads and writes that model property. A subclass names the CLR type it holds
 * (PropertyValueType); the content type builder picks the definition type of a model property by it.
 */
using System.Reflection;

namespace EPiServer.Core
{
    public class PropertyData
    {
        private readonly ContentData owner;
        private readonly PropertyInfo modelProperty;

        public PropertyData()
        {
        }

        internal PropertyData(ContentData owner, PropertyInfo modelProperty)
        {
            this.owner = owner;
            this.modelProperty = modelProperty;
        }

        public string Name => modelProperty?.Name;

        public virtual Type PropertyValueType => typeof(object);

        public object Value
        {
            get => modelProperty?.GetValue(owner);
            set
            {
                if (owner is IReadOnly { IsReadOnly: true })
                {
                    throw new NotSupportedException($"Property {Name} is read-only; make a writable clone first.");
                }
                modelProperty.SetValue(owner, value);
            }
        }

        public bool IsNull => Value is null || (Value is XhtmlString xhtml && xhtml.IsEmpty);
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly Dictionary<string, PropertyData> properties;

        internal PropertyDataCollection(ContentData owner)
        {
            properties = ContentData.ModelProperties(owner.GetType()).ToDictionary(p => p.Name, p => new PropertyData(owner, p));
        }

        public PropertyData this[string name] => Get(name);

        public PropertyData Get(string name) => name != null && properties.TryGetValue(name, out var property) ? property : null;

        public IEnumerator<PropertyData> GetEnumerator() => properties.Values.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
