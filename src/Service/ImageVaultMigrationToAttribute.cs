/*
 * Property attribute that stores one target property name, given in its constructor, for code that
 * reads it.
 */
using System;

namespace Brirazo.ImageVaultMigration.Service
{
	[AttributeUsage(AttributeTargets.Property)]
	public class ImageVaultMigrationToAttribute : Attribute
	{
		public ImageVaultMigrationToAttribute(string targetPropertyName)
		{
			TargetPropertyName = targetPropertyName;
		}

		public string TargetPropertyName { get; }
	}
}
