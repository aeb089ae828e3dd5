/*
 * Accepts a content type name when it matches the pattern and is not the reserved name
 * SiteDefinition, in any letter case. Each name's result is memoized in a concurrent dictionary.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalnonix.ContentGraph.Cms.Core.Internal;

internal sealed class ContentTypeNameValidator : IContentTypeNameValidator
{
    /// <summary>
    /// The pattern is a GraphQL name: an ASCII letter or underscore, then any ASCII letters, digits
    /// or underscores, so "A" and "_Page" pass and "1Page" fails.
    /// </summary>
    private readonly Regex _supportedContentTypeNamesRegex = new("^[_a-zA-Z][_a-zA-Z0-9]*\\z", RegexOptions.Compiled);
    private readonly ConcurrentDictionary<string, bool> _cache = new();

    public bool IsContentTypeNameValid(string contentTypeName)
    {
        // The static lambda receives the regex as an argument, so it captures no state.
        return _cache.GetOrAdd(
            contentTypeName,
            static (x, supportedContentTypeNamesRegex) => supportedContentTypeNamesRegex.Match(x).Success && !IsReservedContentTypeName(x),
            _supportedContentTypeNamesRegex);
    }

    private static bool IsReservedContentTypeName(string contentTypeName)
    {
        return string.Equals(contentTypeName, "SiteDefinition", StringComparison.OrdinalIgnoreCase);
    }
}
