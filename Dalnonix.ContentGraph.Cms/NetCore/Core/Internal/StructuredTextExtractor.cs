/*
 * Reduces rich text to a single line of plain text, taking either an HTML string or a JSON
 * structure tree. FromHtml has StripHtmlTags drop tags and collapse whitespace, then decodes
 * HTML entities. FromStructureJson walks the parsed JSON with ExtractFromElement, gathering strings
 * through AppendWithSeparator, and decodes the joined text, which is plain text, not markup.
 * Null or empty input, and JSON that fails to parse, yield an empty string.
 */
using System;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    /// <summary>
    /// Извлекает чистый текст из Dalnonix StructuredText (HTML) и IContent Structure (JSON)
    /// </summary>
    internal class StructuredTextExtractor
    {
        public static string FromHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return string.Empty;
            }
            return System.Net.WebUtility.HtmlDecode(StripHtmlTags(html));
        }

        /// <summary>
        /// Scans character by character: a '&lt;' starts a tag and everything up to the next '&gt;'
        /// is dropped, and '&gt;' itself is never kept. For example "&lt;p&gt;Hi&lt;/p&gt;
        /// &lt;b&gt;there&lt;/b&gt;" keeps "Hi  there", which the whitespace collapse turns into
        /// "Hi there".
        /// </summary>
        private static string StripHtmlTags(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var stripped = new StringBuilder(text.Length);
            var insideTag = false;

            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (ch == '<') insideTag = true;
                else if (ch == '>') insideTag = false;
                else if (!insideTag) stripped.Append(ch);
            }

            return Regex.Replace(stripped.ToString(), @"\s+", " ").Trim();
        }

        public static string FromStructureJson(string structureJson)
        {
            if (string.IsNullOrEmpty(structureJson))
            {
                return string.Empty;
            }

            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(structureJson);
                var sb = new StringBuilder();
                ExtractFromElement(doc.RootElement, sb);
                // The gathered text can itself hold entities, so it is decoded. Its text nodes are
                // plain text, not tags, so a '<' in them is kept.
                return System.Net.WebUtility.HtmlDecode(Regex.Replace(sb.ToString(), @"\s+", " ").Trim());
            }
            catch (System.Text.Json.JsonException)
            {
                // Only JSON parse errors are caught here; any other exception propagates to the
                // caller.
                return string.Empty;
            }
        }

        /// <summary>
        /// Visits an object's own "text" first, then an image node's "alt", then the "children" and
        /// "content" arrays in order, so parent text comes before child text. For
        /// {"type":"p","children":[{"text":"Hello"},{"text":"world"}]} the builder ends as "Hello
        /// world". Bare strings in arrays are appended, while numbers, booleans and null are
        /// ignored.
        /// </summary>
        private static void ExtractFromElement(System.Text.Json.JsonElement element, StringBuilder sb)
        {
            if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                if (element.TryGetProperty("text", out var textProp) && textProp.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    AppendWithSeparator(sb, textProp.GetString());
                }

                // The type check ignores case, so a node typed "Image" also contributes its alt
                // text.
                if (element.TryGetProperty("type", out var typeProp) && typeProp.ValueKind == System.Text.Json.JsonValueKind.String
                    && string.Equals(typeProp.GetString(), "image", StringComparison.OrdinalIgnoreCase)
                    && element.TryGetProperty("alt", out var altProp) && altProp.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    AppendWithSeparator(sb, altProp.GetString());
                }

                if (element.TryGetProperty("children", out var childrenProp) && childrenProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var child in childrenProp.EnumerateArray())
                    {
                        ExtractFromElement(child, sb);
                    }
                }

                if (element.TryGetProperty("content", out var contentProp) && contentProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var child in contentProp.EnumerateArray())
                    {
                        ExtractFromElement(child, sb);
                    }
                }
            }
            else if (element.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var child in element.EnumerateArray())
                {
                    ExtractFromElement(child, sb);
                }
            }
            else if (element.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                AppendWithSeparator(sb, element.GetString());
            }
        }

        /// <summary>
        /// Skips null and whitespace-only text and puts exactly one space between pieces, so the
        /// result never starts with a space.
        /// </summary>
        private static void AppendWithSeparator(StringBuilder sb, string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(text.Trim());
            }
        }
    }
}
