/*
 * Loads content for Content Delivery API models and references without throwing, returning false
 * or a null out value when nothing is found. The fallback methods first try a load with the
 * language fallback option, then a plain load in the requested language, and stop at the first
 * hit.
 */
using EPiServer.Core;
using EPiServer.ServiceLocation;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Extensions.Internal;

public static class ContentLoaderExtensions
{
    /// <summary>
    /// Content stays null when the model has no numeric id. A missing language gives an empty
    /// culture name, which GetCultureInfo resolves to the invariant culture.
    /// </summary>
    internal static void TryGet(this IContentLoader contentLoader, ContentApiModel contentApiModel, out IContent? content)
    {
        content = null;

        if (contentApiModel.ContentLink?.Id != null)
        {
            var reference = ContentReferenceUtils.Create(contentApiModel.ContentLink);
            var cultureInfo = CultureInfo.GetCultureInfo(contentApiModel.Language?.Name ?? string.Empty);

            contentLoader.TryGet(reference, cultureInfo, out content);
        }
    }

    internal static bool TryGetContentWithFallback(this IContentLoader contentLoader, ContentReference contentReference, CultureInfo language,
                                                   [NotNullWhen(true)] out  IContent? content)
    {
        content = null;

        // Null or empty references return false before any load is attempted.
        if (ContentReference.IsNullOrEmpty(contentReference))
        {
            return false;
        }

        var loaderOptions = new LoaderOptions
        {
            LanguageLoaderOption.Fallback(language)
        };

        if (contentLoader.TryGet(contentReference, loaderOptions, out content)) return true;
        if (contentLoader.TryGet(contentReference, language, out content)) return true;

        return false;
    }

    internal static bool TryGetContentWithFallback(this IContentLoader contentLoader, ContentModelReference? modelReference, CultureInfo language,
                                                   [NotNullWhen(true)] out  IContent? content)
    {
        content = null;

        if (modelReference == null)
        {
            return false;
        }

        var loaderOptions = new LoaderOptions
        {
            LanguageLoaderOption.Fallback(language)
        };

        // The numeric id is tried before the Guid, and a missing WorkId becomes 0. For example, a
        // model with only GuidValue set skips straight to the two Guid lookups.
        if (modelReference.Id.HasValue)
        {
            var reference = ContentReferenceUtils.Create(modelReference.Id.Value, modelReference.WorkId ?? 0, modelReference.ProviderName);

            if (contentLoader.TryGet(reference, loaderOptions, out content)) return true;
            if (contentLoader.TryGet(reference, language, out content)) return true;
        }

        if (modelReference.GuidValue.HasValue)
        {
            if (contentLoader.TryGet(modelReference.GuidValue.Value, loaderOptions, out content)) return true;
            if (contentLoader.TryGet(modelReference.GuidValue.Value, language, out content)) return true;
        }

        return false;
    }

}
