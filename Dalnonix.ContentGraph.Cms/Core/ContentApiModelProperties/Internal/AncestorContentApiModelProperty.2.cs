/*
 * Builds the list of ancestor GUID strings for a content item. GetValue resolves the item by its
 * GUID through IContentLoader, then AddAncestors recurses up the ParentLink chain from the direct
 * parent toward the root. An empty list comes back when the model has no GUID, the item isn't
 * found, it has no parent, or the model's Properties are null.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties.Internal;

[ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Transient)]
public class AncestorContentApiModelProperty : IContentApiModelProperty
{
    private readonly IContentLoader _contentLoader;

    public AncestorContentApiModelProperty()
        : this(ServiceLocator.Current.GetInstance<IContentLoader>())
    {
    }

    public AncestorContentApiModelProperty(IContentLoader contentLoader)
    {
        _contentLoader = contentLoader;
    }

    public string Name => "Ancestors";

    public object GetValue(ContentApiModel contentApiModel)
    {
        var ancestors = new List<string>();

        var contentGuid = contentApiModel.ContentLink?.GuidValue;

        if (!contentGuid.HasValue)
            return ancestors;

        IContent content = null;

        try
        {
            content = _contentLoader.Get<IContent>(contentGuid.Value);
        }
        catch (ContentNotFoundException)
        {
            return ancestors;
        }

        var parentContentReference = content.ParentLink;

        if (ContentReference.IsNullOrEmpty(parentContentReference) || contentApiModel?.Properties == null)
            return ancestors;

        // The item itself is never added; collection starts at its parent.
        AddAncestors(parentContentReference, ancestors);

        return ancestors;
    }

    private void AddAncestors(ContentReference contentReference, List<string> ancestors)
    {
        var content = _contentLoader.Get<IContent>(contentReference);

        // A GUID already in the list means the walk has looped back on itself, so it stops there.
        if (ancestors.Contains(content.ContentGuid.ToString()))
        {
            return;
        }

        ancestors.Add(content.ContentGuid.ToString());

        // Caps the walk at 20 entries. For item C under B under A, where A has no parent, the
        // result is [B, A], nearest ancestor first.
        if (ancestors.Count < 20 && !ContentReference.IsNullOrEmpty(content.ParentLink))
            AddAncestors(content.ParentLink, ancestors);
    }
}
