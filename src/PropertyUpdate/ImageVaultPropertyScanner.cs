/*
 * Picks out a content type's property definitions by their definition type, so each updater can
 * ask only for the media, content area, block or XHTML properties it handles. Each public method
 * loads the content type by id and pairs it with a filtered sequence of its definitions.
 */
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using ImageVault.EPiServer;
using Brirazo.ImageVaultMigration.Service;
using System.Linq;
using System;

namespace Brirazo.ImageVaultMigration.PropertyUpdate
{
    // Helper class for identifying themed properties later with their data type/definition type,
    // which refer to media, contentarea, blocks or xhtml.
    public class ImageVaultPropertyScanner
    {
        private readonly IContentTypeRepository contentTypeRepository;

        public ImageVaultPropertyScanner(IContentTypeRepository contentTypeRepository)
        {
            this.contentTypeRepository = contentTypeRepository;
        }

        public ContentTypeWithImageVaultProperties GetMediaReferenceProperties(int contentTypeId)
        {
            return GetProperties(contentTypeId, IsMediaReferenceTypeProperty);
        }

        public ContentTypeWithImageVaultProperties GetContentAreaProperties(int contentTypeId)
        {
            return GetProperties(contentTypeId, IsContentAreaProperty);
        }

        public ContentTypeWithImageVaultProperties GetBlockAsProperties(int contentTypeId)
        {
            return GetProperties(contentTypeId, IsBlockAsProperty);
        }

        public ContentTypeWithImageVaultProperties GetXHtmlProperties(int contentTypeId)
        {
            return GetProperties(contentTypeId, IsXhtmlProperty);
        }

        /// <summary>
        /// Properties is a deferred Where, so the matcher runs again every time the sequence is
        /// enumerated. Callers that call Any() and then foreach pass over the definitions twice.
        /// </summary>
        private ContentTypeWithImageVaultProperties GetProperties(int contentTypeId, Func<PropertyDefinition, bool> propertyMatcher)
        {
            var contentType = contentTypeRepository.Load(contentTypeId);

            return new ContentTypeWithImageVaultProperties
            {
                ContentType = contentType,
                Properties = contentType.PropertyDefinitions.Where(propertyMatcher)
            };
        }

        private bool IsMediaReferenceTypeProperty(PropertyDefinition propertyDefinition)
        {
            // This is an exact type match, so a type derived from PropertyMedia is not picked up.
            return propertyDefinition.Type.DefinitionType == typeof(PropertyMedia);
        }

        private bool IsContentAreaProperty(PropertyDefinition propertyDefinition)
        {
            return propertyDefinition.Type.DefinitionType == typeof(PropertyContentArea);
        }

        private bool IsBlockAsProperty(PropertyDefinition propertyDefinition)
        {
            // Unlike the other matchers this uses IsAssignableTo, so any property type derived
            // from PropertyBlock counts as a block property.
            return propertyDefinition.Type.DefinitionType.IsAssignableTo(typeof(PropertyBlock));
        }

        private bool IsXhtmlProperty(PropertyDefinition propertyDefinition)
        {
            return propertyDefinition.Type.DefinitionType == typeof(PropertyXhtmlString);
        }
    }
}
