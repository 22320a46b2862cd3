/*
 * Decides which property a migrated value should be written to, by reflecting over the content
 * type's model class for an ImageVaultMigrationToAttribute on the source property. A null result
 * means no redirect, and the caller then keeps the source property name. An exception means the
 * attribute names a target that is absent or that has a different Kind.
 */
using System;
using System.Linq;
using System.Reflection;
using EPiServer.DataAbstraction;
using Brirazo.ImageVaultMigration.Service;

namespace Brirazo.ImageVaultMigration.PropertyUpdate
{
    public class PropertyMatcher
    {
        public string GetUpdatedPropertyName(ContentType contentType, PropertyDefinition oldPropertyDefinition)
        {
            // Only properties defined in code can carry the attribute, so definitions that are not
            // on the model return null. Type.GetType also returns null when the type string cannot
            // be resolved.
            if (!oldPropertyDefinition.ExistsOnModel || contentType.ModelTypeString == null)
            {
                return null;
            }

            var modelType = Type.GetType(contentType.ModelTypeString);
            if (modelType == null)
            {
                return null;
            }

            var propertyInfo = modelType.GetProperty(oldPropertyDefinition.Name);
            if (propertyInfo == null)
            {
                return null;
            }

            var migrationToAttribute = propertyInfo.GetCustomAttribute<ImageVaultMigrationToAttribute>();
            if (migrationToAttribute == null)
            {
                return null;
            }

            var propertyDefinition =
                contentType.PropertyDefinitions.FirstOrDefault(x => x.Name == migrationToAttribute.TargetPropertyName);

            if (propertyDefinition == null)
            {
                throw new Exception("ImageVaultMigrationToAttribute is pointing to a property " + migrationToAttribute.TargetPropertyName + " which does not exist in type " + contentType.Name);
            }

            // Kind must match, so a list property is never redirected to a single-value property
            // or the other way round.
            if (propertyDefinition.Kind != oldPropertyDefinition.Kind)
            {
                throw new Exception("ImageVaultMigrationToAttribute is pointing to a property " + migrationToAttribute.TargetPropertyName + " which has a different `Kind` than the source property " + oldPropertyDefinition.Name);
            }

            return migrationToAttribute.TargetPropertyName;
        }        
    }
}
