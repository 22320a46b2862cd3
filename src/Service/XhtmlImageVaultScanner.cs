/*
 * Searches an already parsed HtmlDocument for img tags whose src contains the ImageVault
 * published-media path. Each match is reported with its node, its src and an optional media id
 * taken from data-mediaid. FileNameFromSrc reduces such a src to a bare file name.
 */
using System;
using System.Collections.Generic;
using HtmlAgilityPack;

namespace Brirazo.ImageVaultMigration.Service
{
	/// <summary>
	/// One &lt;img&gt; reference within an XHTML string.
	/// </summary>
	public sealed class XhtmlImageReference
	{
		public HtmlNode Node { get; init; }
		public string Src { get; init; }
		public int? MediaId { get; init; }
	}

	/// <summary>
	/// Finds ImageVault-served &lt;img&gt; references in XHTML content.
	/// Pure functions, no storage - the caller handles load/save.
	/// </summary>
	public static class XhtmlImageVaultScanner
	{
		/// <summary>Attribute ImageVault renders on its own XhtmlString output.</summary>
		public const string DataMediaIdAttribute = "data-mediaid";

		/// <summary>Marker that identifies an ImageVault asset URL.</summary>
		private const string PublishedMediaPath = "/imagevault/publishedmedia/";

		/// <summary>True when the src points to an ImageVault-served asset.</summary>
		public static bool IsImageVaultSrc(string src)
		{
			// Contains here is an ordinal, case-sensitive match, so the path only matches in this
			// exact lowercase form.
			return !string.IsNullOrEmpty(src) && src.Contains(PublishedMediaPath);
		}

		/// <summary>
		/// Returns every ImageVault-served &lt;img&gt; in the document.
		/// Only elements with a non-empty src attribute are considered.
		/// </summary>
		public static IReadOnlyList<XhtmlImageReference> FindImageVaultImages(HtmlDocument doc)
		{
			// HtmlAgilityPack returns null rather than an empty collection when nothing matches,
			// hence the check.
			var candidates = doc.DocumentNode.SelectNodes("//img[@src]");
			if (candidates == null)
			{
				return Array.Empty<XhtmlImageReference>();
			}

			var references = new List<XhtmlImageReference>();
			foreach (var node in candidates)
			{
				// The XPath only selects img nodes that have a src attribute, so this lookup
				// always finds one.
				var src = node.Attributes["src"].Value;
				if (!IsImageVaultSrc(src))
				{
					continue;
				}

				references.Add(new XhtmlImageReference
				{
					Node = node,
					Src = src,
					MediaId = ParseMediaId(node),
				});
			}

			return references;
		}

		/// <summary>
		/// Extracts the bare file name from an ImageVault URL, stripping any cropping or
		/// query-string parameters ImageVault may have added
		/// (e.g. ".../ImageVault/PublishedMedia/.../file.jpg?crop=...").
		/// </summary>
		public static string FileNameFromSrc(string src)
		{
			if (string.IsNullOrEmpty(src))
			{
				return null;
			}

			// For "/imagevault/publishedmedia/abc/photo.jpg?w=100#x", the split keeps the part
			// before '?', the trim changes nothing and "photo.jpg" is returned; a src with no
			// slash is returned whole.
			var path = src.Split(new[] { '?', '#' })[0].TrimEnd('/');
			var lastSlash = path.LastIndexOf('/');
			return lastSlash >= 0 ? path[(lastSlash + 1)..] : path;
		}

		private static int? ParseMediaId(HtmlNode node)
		{
			if (!node.Attributes.Contains(DataMediaIdAttribute))
			{
				return null;
			}

			// A missing attribute, a non-numeric value, zero or a negative id all give null, so
			// callers must treat MediaId as optional.
			return int.TryParse(node.Attributes[DataMediaIdAttribute].Value, out var mediaId) && mediaId > 0
				? mediaId
				: null;
		}
	}
}
