/*
 * Stand-in for the CMS: content items. A site's model class derives from PageData, BlockData or MediaData
 * and declares its properties as plain CLR properties; ContentData.Property exposes them by name. Instances
 * handed out by the repository are read-only; CreateWritableClone makes a deep, writable copy (nested
 * blocks, block lists, content areas with their inline blocks). A block is content of its own when shared,
 * and a value inside other content when used as a property.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;

namespace EPiServer.Core
{
    public interface IContent
    {
        ContentReference ContentLink { get; set; }
        ContentReference ParentLink { get; set; }
        string Name { get; set; }
        bool IsDeleted { get; set; }
        int ContentTypeID { get; }
    }

    public interface IReadOnly
    {
        bool IsReadOnly { get; }
        void MakeReadOnly();
        object CreateWritableClone();
    }

    public enum VersionStatus
    {
        NotCreated,
        CheckedOut,
        Published
    }

    public interface IVersionable
    {
        VersionStatus Status { get; set; }
        DateTime? StopPublish { get; set; }
    }

    public interface ILocalizable
    {
        CultureInfo Language { get; set; }
        CultureInfo MasterLanguage { get; set; }
    }

    public interface IChangeTrackable
    {
        bool SetChangedOnPublish { get; set; }
        string ChangedBy { get; set; }
    }

    public abstract class ContentData : IContent, IReadOnly
    {
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
        public string Name { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// This stub works the id out from the CLR type on every read, and the interface offers no
        /// setter for it. In the CMS, the id is stored on the content item itself.
        /// </summary>
        public int ContentTypeID => DataAbstraction.ContentTypeRepository.GetId(GetType());
        public bool IsReadOnly { get; private set; }
        public PropertyDataCollection Property => new PropertyDataCollection(this);

        /// <summary>The properties of the site's model class: those its own assembly declares.</summary>
        internal static IEnumerable<PropertyInfo> ModelProperties(Type modelType)
        {
            return modelType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.DeclaringType.Assembly != typeof(ContentData).Assembly);
        }

        /// <summary>
        /// Only the flag is set here; the property setters never check it, so writes to a read-only
        /// item succeed in this stub. The CMS throws on such writes.
        /// </summary>
        public void MakeReadOnly()
        {
            IsReadOnly = true;
            foreach (var value in ModelProperties(GetType()).Select(p => p.GetValue(this)))
            {
                var nested = value switch
                {
                    ContentData block => new[] { block },
                    ContentArea area => area.Items.Select(i => i.InlineBlock).OfType<ContentData>(),
                    IEnumerable list and not string => list.OfType<ContentData>(),
                    _ => Enumerable.Empty<ContentData>()
                };
                foreach (var block in nested)
                {
                    block.MakeReadOnly();
                }
            }
        }

        public virtual object CreateWritableClone()
        {
            var clone = (ContentData)MemberwiseClone();
            clone.IsReadOnly = false;
            foreach (var property in ModelProperties(GetType()))
            {
                property.SetValue(clone, CloneValue(property.GetValue(this)));
            }
            return clone;
        }

        private static object CloneValue(object value)
        {
            switch (value)
            {
                case ContentData block:
                    return block.CreateWritableClone();
                case ContentArea area:
                    return new ContentArea
                    {
                        Items = area.Items.Select(i => new ContentAreaItem { ContentLink = i.ContentLink, InlineBlock = (BlockData)i.InlineBlock?.CreateWritableClone() }).ToList()
                    };
                case IList list when !value.GetType().IsArray:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list)
                    {
                        copy.Add(CloneValue(item));
                    }
                    return copy;
                default:
                    return value;
            }
        }
    }

    public abstract class VersionableContentData : ContentData, IVersionable, IChangeTrackable
    {
        public VersionStatus Status { get; set; }
        public DateTime? StopPublish { get; set; }
        public bool SetChangedOnPublish { get; set; }
        public string ChangedBy { get; set; }
    }

    public abstract class LocalizableContentData : VersionableContentData, ILocalizable
    {
        public CultureInfo Language { get; set; }
        public CultureInfo MasterLanguage { get; set; }
    }

    public class PageData : LocalizableContentData
    {
    }

    public class BlockData : LocalizableContentData
    {
    }

    public class MediaData : VersionableContentData
    {
        public byte[] BinaryData { get; set; }
    }

    public class ContentFolder : ContentData
    {
    }

    public static class ContentDataExtensions
    {
        public static T GetPropertyValue<T>(this ContentData content, string propertyName)
        {
            return content.Property.Get(propertyName)?.Value is T value ? value : default;
        }
    }

    public class XhtmlString
    {
        private readonly string html;

        public XhtmlString(string html)
        {
            this.html = html ?? string.Empty;
        }

        public bool IsEmpty => string.IsNullOrWhiteSpace(html);

        public bool IsModified { get; set; }

        public override string ToString() => html;
    }

    public class ContentArea
    {
        public IList<ContentAreaItem> Items { get; set; } = new List<ContentAreaItem>();
    }

    public class ContentAreaItem
    {
        /// <summary>The shared content the item shows; empty for an inline block.</summary>
        public ContentReference ContentLink { get; set; }

        public BlockData InlineBlock { get; set; }
    }

    /// <summary>Selects a language; LanguageBranch null means the content's master language.</summary>
    public class LanguageSelector
    {
        private LanguageSelector(string languageBranch)
        {
            LanguageBranch = languageBranch;
        }

        public string LanguageBranch { get; }

        public static LanguageSelector MasterLanguage() => new LanguageSelector(null);
    }
}
