/*
 * Adds an "Ancestors" entry to serialized content models. Starting from the model's parent, it
 * loads each content item up the tree and records its GUID as a string, nearest parent first. The
 * walk stops at an empty reference, at a GUID already recorded, or once 20 entries have been
 * collected. A model without a parent id, or without a Properties dictionary, gets an empty list.
 */
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using System.Collections.Generic;

namespace Dalnonix.Query.Synchronizer.Core.ContentApiModelProperties
{
    /// <summary>
    /// Expends content api model's properties
    /// </summary>
    [ServiceConfiguration(typeof(IContentApiModelProperty), Lifecycle = ServiceInstanceScope.Singleton)]
    public class AnchestorContentApiModelProperty : IContentApiModelProperty
    {
        private readonly IContentLoader _contentLoader;

        /// <summary>
        /// Constructor injection for IContentLoader
        /// </summary>
        public AnchestorContentApiModelProperty() : this(ServiceLocator.Current.GetInstance<IContentLoader>())
        {
        }

        /// <summary>
        /// Constructor injection for IContentLoader
        /// </summary>
        public AnchestorContentApiModelProperty(IContentLoader contentLoader)
        {
            _contentLoader = contentLoader;
        }

        /// <summary>
        /// Content api model's Name
        /// </summary>
         public string Name => "Ancestors";

        /// <summary>
        /// Content api model model's value
        /// </summary>
        public object GetValue(ContentApiModel contentApiModel)
        {
            // Without a parent id there is nothing to walk, so the method falls through to an
            // empty list.
            if (contentApiModel != null && contentApiModel.ParentLink?.Id != null)
            {
                var ancestors = new List<string>();
                var contentReference = new ContentReference(
                    contentApiModel.ParentLink.Id!.Value,
                    contentApiModel.ParentLink.WorkId ?? 0,
                    contentApiModel?.ParentLink?.ProviderName);

                CollectAncestors(contentReference, ref ancestors);

                // The collected list is returned only when the model also has a Properties
                // dictionary; otherwise it is discarded and an empty list is returned.
                if (contentApiModel?.Properties != null && ancestors != null)
                {
                    return ancestors;
                }
            }

            return new List<string>();
        }

        private void CollectAncestors(ContentReference contentReference, ref List<string> anchestors)
        {
            if (ContentReference.IsNullOrEmpty(contentReference))
            {
                return;
            }

            var parentContent = _contentLoader.Get<IContent>(contentReference);
            // A repeated GUID means the parent chain loops back on itself, so the recursion stops
            // instead of running forever.
            if (anchestors.Contains(parentContent.ContentGuid.ToString()))
            {
                return;    //Infinite looping avoidence
            }

            anchestors.Add(parentContent.ContentGuid.ToString());

            // Example: with a chain of 25 ancestors, the list holds the nearest 20 and the walk
            // ends, so the 20th item's parent is never loaded.
            if (anchestors.Count < 20)  //Over 20 level ancestor, it typectially infinite loop
            {
                CollectAncestors(parentContent.ParentLink, ref anchestors);
            }
        }
    }
}
