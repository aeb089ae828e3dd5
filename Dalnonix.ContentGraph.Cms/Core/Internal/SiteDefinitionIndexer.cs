/*
 * Pushes the serialized site definitions to the query service as one stream of index operations,
 * keyed by site ID.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Core.Internal {

    [ServiceConfiguration(typeof(ISiteDefinitionIndexer), Lifecycle = ServiceInstanceScope.Singleton)]
    public class SiteDefinitionIndexer : ISiteDefinitionIndexer
    {
        private readonly ISiteDefinitionSerializer _siteDefinitionSerializer;
        private readonly IClient _client;

        /// <summary>
        /// This parameterless constructor, used for JSON deserialization, sets neither the client
        /// nor the serializer.
        /// </summary>
        [JsonConstructor]
        internal SiteDefinitionIndexer() {}

        public SiteDefinitionIndexer(IClient client, ISiteDefinitionSerializer siteDefinitionSerializer)
        {
            _client = client;
            _siteDefinitionSerializer = siteDefinitionSerializer;
        }

        public async Task<ValueResponse<StreamResponse>> IndexAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var siteDefinitionResult = _siteDefinitionSerializer.CreateSiteDefinition();

            // When serialization fails or finds no sites, null is returned instead of a response,
            // so callers must check for null.
            if (siteDefinitionResult == null || siteDefinitionResult.Count == 0) {
                return null;
            }

            var streamOperations = new List<StreamIndexOperation<string>>();

            foreach (var keyValue in siteDefinitionResult) {
                // Each site's GUID becomes the document id, and its JSON string becomes the
                // document.
                streamOperations.Add(new StreamIndexOperation<string> { Id = keyValue.Key, Document = keyValue.Value });
            }

            // All sites go in a single call, and the caller's cancellation token is passed
            // through.
            return await _client.StreamAsync(streamOperations, cancellationToken);
        }
    }
}
