/*
 * Supplies an "Ancestors" value for serialized content. Starting from the model's parent, it loads
 * each item through the content loader and collects content GUIDs as strings while walking up
 * parent links. The walk stops at an empty reference, at a GUID already collected, or once 20
 * entries are held, so cycles and very deep trees end. A model without a parent id gets an empty
 * list.
 */
using System.Collections.Generic;
using EPiServer;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace Dalnonix.Query.Synchronizer.Core.ContentApiModelProperties
{
    [ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Singleton)]
    public class AnchestorContentApiModelProperty : IContentApiModelProperty
    {
        private readonly IContentLoader _contentLoader;

        public AnchestorContentApiModelProperty() : this(ServiceLocator.Current.GetInstance<IContentLoader>()) { }

        public AnchestorContentApiModelProperty(IContentLoader contentLoader)
        {
            _contentLoader = contentLoader;
        }
        public string Name
        {
            get { return "Ancestors"; }
        }

        /// <summary>
        /// Example: for a page whose parent is A and whose grandparent is B, the result lists A's
        /// GUID, then B's, nearest first, until an empty parent link ends the walk.
        /// </summary>
        public object GetValue(ContentApiModel contentApiModel)
        {
            if (contentApiModel != null &&
                contentApiModel.ParentLink != null &&
                contentApiModel.ParentLink.Id.HasValue)
            {
                var anchestors = new List<string>();
                // The work id defaults to 0 when absent, and the parent's provider name is carried
                // over into the reference.
                var contentReference = new ContentReference(contentApiModel.ParentLink.Id.Value,
                                                            contentApiModel.ParentLink.WorkId.GetValueOrDefault(),
                                                            contentApiModel?.ParentLink.ProviderName);

                CollectAncestors(contentReference, ref anchestors);
                // The collected list is returned only when the model's property bag exists;
                // otherwise it is discarded and an empty list is returned.
                if (contentApiModel?.Properties != null &&
                    anchestors != null)
                    return anchestors;
            }

            return new List<string>();
        }

        private void CollectAncestors(ContentReference contentReference, ref List<string> anchestors)
        {
            if (ContentReference.IsNullOrEmpty(contentReference))
                return;

            var item = _contentLoader.Get<IContent>(contentReference);
            if (anchestors.Contains(item.ContentGuid.ToString()))
                return;

            anchestors.Add(item.ContentGuid.ToString());
            // Recursion continues only while fewer than 20 GUIDs are held, which caps the list at
            // 20 entries.
            if (anchestors.Count < 20)
                CollectAncestors(item.ParentLink, ref anchestors);
        }
    }
}
