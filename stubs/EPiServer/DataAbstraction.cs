/*
 * Stand-in for the CMS: content types, built from the site's model classes. Every content class gets an
 * id the first time it is seen, and one property definition per model property: its definition type is
 * the property type that stores the CLR type (a list takes its item type, with Kind List), and a
 * [CultureSpecific] property is language specific. Soft links and their types live here too.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using EPiServer.Core;
using EPiServer.DataAnnotations;

namespace EPiServer.DataAbstraction
{
    public enum PropertyDefinitionKind
    {
        Value,
        Block,
        List
    }

    public class PropertyDefinitionType
    {
        public Type DefinitionType { get; set; }
    }

    public class PropertyDefinition
    {
        public string Name { get; set; }
        public PropertyDefinitionKind Kind { get; set; }
        public bool LanguageSpecific { get; set; }
        public bool ExistsOnModel { get; set; }
        public PropertyDefinitionType Type { get; set; }
    }

    public class ContentType
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string ModelTypeString { get; set; }
        public IList<PropertyDefinition> PropertyDefinitions { get; set; } = new List<PropertyDefinition>();
    }

    public interface IContentTypeRepository
    {
        ContentType Load(int id);
        ContentType Load(Type modelType);
    }

    public class ContentTypeRepository : IContentTypeRepository
    {
        private static readonly List<Type> ModelTypes = new List<Type>();
        private static readonly ConcurrentDictionary<Type, ContentType> ContentTypes = new ConcurrentDictionary<Type, ContentType>();

        /// <summary>
        /// Ids follow the order in which model types are first seen in the process, starting at 1,
        /// so a type can get another id in another run; the CMS reads content type ids from its
        /// database.
        /// </summary>
        internal static int GetId(Type modelType)
        {
            lock (ModelTypes)
            {
                if (!ModelTypes.Contains(modelType))
                {
                    ModelTypes.Add(modelType);
                }
                return ModelTypes.IndexOf(modelType) + 1;
            }
        }

        internal static Type GetModelType(int id)
        {
            lock (ModelTypes)
            {
                return id > 0 && id <= ModelTypes.Count ? ModelTypes[id - 1] : throw new ArgumentException($"No content type with id {id}");
            }
        }

        /// <summary>
        /// An unknown id throws ArgumentException here, where the CMS returns null; Load(Type) also
        /// builds a content type for any type it is given, not only for registered ones.
        /// </summary>
        public ContentType Load(int id) => Load(GetModelType(id));

        public ContentType Load(Type modelType) => ContentTypes.GetOrAdd(modelType, type => new ContentType
        {
            ID = GetId(type),
            Name = type.Name,
            ModelTypeString = type.AssemblyQualifiedName,
            PropertyDefinitions = ContentData.ModelProperties(type).Select(CreateDefinition).ToList()
        });

        private static PropertyDefinition CreateDefinition(PropertyInfo property)
        {
            var valueType = property.PropertyType;
            var isList = valueType != typeof(string) && valueType.IsGenericType && typeof(IEnumerable).IsAssignableFrom(valueType);
            if (isList)
            {
                valueType = valueType.GetGenericArguments()[0];
            }
            return new PropertyDefinition
            {
                Name = property.Name,
                Kind = isList ? PropertyDefinitionKind.List : typeof(BlockData).IsAssignableFrom(valueType) ? PropertyDefinitionKind.Block : PropertyDefinitionKind.Value,
                LanguageSpecific = property.IsDefined(typeof(CultureSpecificAttribute)),
                ExistsOnModel = true,
                Type = new PropertyDefinitionType { DefinitionType = DefinitionTypeOf(valueType) }
            };
        }

        /// <summary>The property type that stores valueType, looked for beside the value's type and here.</summary>
        private static Type DefinitionTypeOf(Type valueType)
        {
            return new[] { valueType.Assembly, typeof(PropertyData).Assembly }.Distinct()
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(typeof(PropertyData)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .FirstOrDefault(t => ((PropertyData)Activator.CreateInstance(t)).PropertyValueType.IsAssignableFrom(valueType))
                ?? typeof(PropertyData);
        }
    }

    public enum ReferenceType
    {
        PageLinkReference,
        ImageReference
    }

    public class SoftLink
    {
        public ContentReference OwnerContentLink { get; set; }
        public ContentReference ReferencedContentLink { get; set; }
        public ReferenceType SoftLinkType { get; set; }
    }
}
