/*
 * Turns content into the JSON string sent for syncing, using a caller-supplied interceptor that
 * maps the ContentApiModel to the object that is serialised. It also exposes the filter set, the
 * SupportedContentBaseTypes and ParentAccessRightContentBaseTypes lists, and a way to create a
 * converter context for a content item.
 */
using EPiServer.ContentApi.Core.Serialization;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using System;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Core.Internal;

public interface IContentSerializer
{
    /// <summary>
    /// The filter collection has a setter, so it can be replaced after construction.
    /// </summary>
    IEnumerable<IContentApiModelFilter> ContentApiModelFilters { set; get; }
    string[] SupportedContentBaseTypes { get; }
    string[] ParentAccessRightContentBaseTypes { get; }

    /// <summary>
    /// Filter JSON content to use when syncing a content
    /// </summary>
    /// <param name="content">The content being filtered</param>
    /// <param name="contentApiModelInterceptor">The interceptor function to create JSON</param>
    /// <param name="isFlatten">Whether the JSON is to be flattened</param>
    /// <returns>Returns a JSON string representing the content</returns>
    string CreateJsonContent(IContent content, Func<ContentApiModel, object> contentApiModelInterceptor, bool isFlatten = true);
    /// <summary>
    /// Both creation methods default isFlatten to true.
    /// </summary>
    ConverterContext CreateConverterContext(IContent content, bool isFlatten = true);
}
