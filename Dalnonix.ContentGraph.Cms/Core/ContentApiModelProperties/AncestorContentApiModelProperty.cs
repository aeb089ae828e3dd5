/*
 * Builds the "Ancestors" value for a content item, a list of the GUID strings of its parent,
 * grandparent and so on, with the nearest parent first. GetValue loads the item by the GUID on its
 * ContentLink and passes its ParentLink to the recursive AddAncestors. AddAncestors loads each
 * level through the same IContentLoader and appends to one shared list. The list comes back empty
 * when the link has no GUID, the item is not found, it has no parent, or the model has no
 * Properties.
 */
using System.Collections.Generic;
using EPiServer;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties
{
    [ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Singleton)]
    public class AncestorContentApiModelProperty : IContentApiModelProperty
    {
        private readonly IContentLoader _contentLoader;

        public AncestorContentApiModelProperty() : this(ServiceLocator.Current.GetInstance<IContentLoader>())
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
            {
                return ancestors;
            }

            IContent? content;
            try
            {
                content = _contentLoader.Get<IContent>(contentGuid.Value);
            }
            catch (ContentNotFoundException)
            {
                return ancestors;
            }

            var parentLink = content?.ParentLink;
            if (ContentReference.IsNullOrEmpty(parentLink) || contentApiModel?.Properties == null)
            {
                return ancestors;
            }

            AddAncestors(parentLink, ancestors);

            return ancestors;
        }
        /// <summary>
        /// The shared list also serves as a visited set, so a GUID that is already present ends the
        /// walk and a loop in parent links cannot recurse forever. The walk also stops once the
        /// list holds 20 entries, so an item 25 levels deep yields only its 20 nearest ancestors.
        /// </summary>
        private void AddAncestors(ContentReference contentReference, List<string> ancestors)
        {
            var content = _contentLoader.Get<IContent>(contentReference);
            if (ancestors.Contains(content.ContentGuid.ToString()))
            {
                return;
            }

            ancestors.Add(content.ContentGuid.ToString());
            if (ancestors.Count < 20)
            {
                if (!ContentReference.IsNullOrEmpty(content.ParentLink))
                {
                    AddAncestors(content.ParentLink, ancestors);
                }
            }
        }
    }
}
