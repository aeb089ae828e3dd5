/*
 * Pushes all site definitions to the index in one streaming request. IndexAsync asks
 * ISiteDefinitionSerializer for a map from site GUID to JSON. It wraps each pair in a
 * StreamIndexOperation, with the GUID converted to Id as the key and the JSON as the Document, and
 * passes the whole list to IClient.StreamAsync.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using EPiServer.DataAbstraction.Internal;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Core
{
    [ServiceConfiguration(typeof(ISiteDefinitionIndexer), Lifecycle = ServiceInstanceScope.Singleton)]
    public class SiteDefinitionIndexer : ISiteDefinitionIndexer
    {
        private readonly ISiteDefinitionSerializer _siteDefinitionSerializer;
        private readonly IClient _client;

        /// <summary>
        /// This constructor exists for JSON deserialization and sets neither dependency.
        /// </summary>
        [JsonConstructor]
        internal SiteDefinitionIndexer()
        {
        }

        public SiteDefinitionIndexer(IClient client, ISiteDefinitionSerializer siteDefinitionSerializer)
        {
            _client = client;
            _siteDefinitionSerializer = siteDefinitionSerializer;
        }

        public async Task<ValueResponse<StreamResponse>> IndexAsync()
        {
            var siteDefinitions = _siteDefinitionSerializer.CreateSiteDefinition();
            // The serializer returns null after logging a failure, in which case nothing is sent
            // and the caller also gets null. An empty map still leads to a StreamAsync call with
            // an empty list.
            if (siteDefinitions == null)
            {
                return null;
            }

            var streams = new List<StreamIndexOperation<string>>();
            foreach (var siteDefinition in siteDefinitions)
            {
                streams.Add(new StreamIndexOperation<string>
                {
                    Id = (Id)siteDefinition.Key, Document = siteDefinition.Value
                });
            }

            return await _client.StreamAsync(streams, default);
        }
    }
}
