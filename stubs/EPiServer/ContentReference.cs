/*
 * Stand-in for the CMS: a reference to a content item, written "ID", "ID_WorkID" or "ID_WorkID_Provider"
 * (the work id is the version, the provider an external content provider). Two references are equal when
 * id, version and provider are; a PageReference points at a page. A type converter turns the string form
 * into a reference, so a posted form field binds to one.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json.Serialization;

namespace EPiServer.Core
{
    [TypeConverter(typeof(ContentReferenceConverter))]
    public class ContentReference
    {
        public static readonly ContentReference EmptyReference = new ContentReference();

        /// <summary>
        /// The root page and the waste basket are fixed at ids 1 and 2 in this stub. In the CMS,
        /// these references are set from the installation when the site starts.
        /// </summary>
        public static ContentReference RootPage { get; } = new PageReference(1);

        public static ContentReference WasteBasket { get; } = new PageReference(2);

        public ContentReference()
        {
        }

        public ContentReference(int contentId, int workId = 0, string providerName = null)
        {
            ID = contentId;
            WorkID = workId;
            ProviderName = string.IsNullOrEmpty(providerName) ? null : providerName;
        }

        public ContentReference(string complexReference)
        {
            if (!TryParseParts(complexReference, out var id, out var workId, out var providerName))
            {
                throw new FormatException($"'{complexReference}' is not a content reference");
            }
            ID = id;
            WorkID = workId;
            ProviderName = providerName;
        }

        public int ID { get; private set; }

        public int WorkID { get; private set; }

        public string ProviderName { get; private set; }

        [JsonIgnore]
        public bool IsExternalProvider => ProviderName != null;

        public static bool IsNullOrEmpty(ContentReference contentLink) => contentLink is null || contentLink.ID == 0 && contentLink.ProviderName == null;

        public static ContentReference Parse(string complexReference) => new ContentReference(complexReference);

        public static bool TryParse(string complexReference, out ContentReference result)
        {
            result = TryParseParts(complexReference, out var id, out var workId, out var providerName)
                ? new ContentReference(id, workId, providerName)
                : null;
            return result != null;
        }

        private static bool TryParseParts(string text, out int id, out int workId, out string providerName)
        {
            id = workId = 0;
            var parts = (text ?? string.Empty).Split('_');
            providerName = parts.Length == 3 && parts[2].Length > 0 ? parts[2] : null;
            return parts.Length <= 3
                && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out id)
                && (parts.Length == 1 || parts[1].Length == 0 || int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out workId));
        }

        public ContentReference ToReferenceWithoutVersion()
        {
            var copy = (ContentReference)MemberwiseClone();
            copy.WorkID = 0;
            return copy;
        }

        public bool Equals(ContentReference other, bool ignoreVersion)
        {
            return other is not null && ID == other.ID && ProviderName == other.ProviderName && (ignoreVersion || WorkID == other.WorkID);
        }

        public override bool Equals(object obj) => Equals(obj as ContentReference, false);

        public override int GetHashCode() => HashCode.Combine(ID, WorkID, ProviderName);

        public static bool operator ==(ContentReference left, ContentReference right) => left is null ? right is null : left.Equals(right, false);

        public static bool operator !=(ContentReference left, ContentReference right) => !(left == right);

        public override string ToString()
        {
            var text = ID.ToString(CultureInfo.InvariantCulture);
            if (WorkID != 0 || ProviderName != null)
            {
                text += "_" + (WorkID != 0 ? WorkID.ToString(CultureInfo.InvariantCulture) : string.Empty);
            }
            return ProviderName != null ? text + "_" + ProviderName : text;
        }
    }

    public class PageReference : ContentReference
    {
        public PageReference(int pageId, int workId = 0, string providerName = null)
            : base(pageId, workId, providerName)
        {
        }
    }

    public class ContentReferenceConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return value is string text ? (string.IsNullOrWhiteSpace(text) ? null : ContentReference.Parse(text.Trim())) : base.ConvertFrom(context, culture, value);
        }
    }
}
