/*
 * Returns the path part of the model's Url, without a trailing slash except for the root path "/".
 * It returns an empty string when there is no Url or no Properties.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.ServiceLocation;
using System;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal;

[ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Transient)]
public class RelativePathContentApiModelProperty : IContentApiModelProperty
{
    public string Name => "RelativePath";

    public object GetValue(ContentApiModel contentApiModel)
    {
        if (String.IsNullOrEmpty(contentApiModel?.Url))
            return String.Empty;

        if (contentApiModel?.Properties == null)
            return String.Empty;

        var url = new Url(contentApiModel.Url);
        // A Url ending in /en/about/ gives /en/about.
        return url.Path == "/" ? url.Path : url.Path.TrimEnd('/');
    }
}
