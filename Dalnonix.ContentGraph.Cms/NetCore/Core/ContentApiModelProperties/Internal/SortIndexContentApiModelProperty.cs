/*
 * Adds a _sortOrder field that holds a page's SortIndex, and 10000 for everything else.
 */
using EPiServer;
using EPiServer.ContentApi.Core.Serialization.Models;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Dalnonix.ContentGraph.Cms.Core.ContentApiModelProperties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.ContentApiModelProperties.Internal
{
    [ServiceConfiguration(typeof(IContentApiModelProperty))]
    internal class SortIndexContentApiModelProperty : IContentApiModelProperty
    {
        private readonly IContentLoader _contentLoader;
        /// <summary>
        /// Names of non-page content type bases, matched case-insensitively against the model's
        /// ContentType entries.
        /// </summary>
        private readonly HashSet<string> _knownContentTypeBases;

        /// <summary>
        /// The parameterless constructor resolves IContentLoader from the global service locator.
        /// </summary>
        public SortIndexContentApiModelProperty()
            : this(ServiceLocator.Current.GetInstance<IContentLoader>())
        {
        }

        public SortIndexContentApiModelProperty(IContentLoader contentLoader)
        {
            _contentLoader = contentLoader;
            _knownContentTypeBases = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ContentTypeBase.Block.ToString(),
                ContentTypeBase.Media.ToString(),
                ContentTypeBase.Folder.ToString(),
                ContentTypeBase.Video.ToString(),
                ContentTypeBase.Image.ToString(),
            };
        }

        public string Name => "_sortOrder";

        public object GetValue(ContentApiModel contentApiModel)
        {
            var contentGuid = contentApiModel?.ContentLink?.GuidValue;
            // Blocks, media, folders, videos and images skip the loader. A ContentType list
            // containing "block" in any case returns 10000 at once, and so does a missing or empty
            // Guid.
            if (contentGuid is null || contentGuid == Guid.Empty || (contentApiModel?.ContentType is not null && contentApiModel.ContentType.Any(_knownContentTypeBases.Contains)))
            {
                return 10000;
            }

            // TryGet as PageData returns false for content that is not a page or cannot be found,
            // and both cases fall back to 10000.
            return _contentLoader.TryGet(contentGuid.Value, out EPiServer.Core.PageData content)
                ? content?.SortIndex ?? 10000
                : 10000;
        }
    }
}
