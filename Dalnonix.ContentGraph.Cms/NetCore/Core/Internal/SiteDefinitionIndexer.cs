/*
 * Sends every serialized site definition to the graph client as one batch of stream operations,
 * keyed by site id and carrying a content hash. When the loaded smooth-deploy job state has an
 * active slot, each operation is tagged with version "new". Null is returned when serialization
 * produced nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.ServiceLocation;
using Dalnonix.Query.Base;
using Dalnonix.Query.Base.Api.Models;
using Dalnonix.Query.Base.Api.Responses;
using Dalnonix.ContentGraph.Cms.NetCore.Core.Internal;
using Dalnonix.ContentGraph.Cms.Core.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    [ServiceConfiguration(typeof(ISiteDefinitionIndexer), Lifecycle = ServiceInstanceScope.Transient)]
    public class SiteDefinitionIndexer : ISiteDefinitionIndexer
    {
        private readonly ISiteDefinitionSerializer _siteDefinitionSerializer;
        private readonly IClient _client;
        private readonly ISmoothDeployJobStore _smoothDeployJobStore;

        /// <summary>
        /// Leaves all dependencies null, so IndexAsync cannot run on an instance built this way.
        /// </summary>
        [JsonConstructor]
        internal SiteDefinitionIndexer()
        {
        }

        /// <summary>
        /// Takes only the client and resolves the serializer and job store from the service
        /// locator.
        /// </summary>
        internal SiteDefinitionIndexer(IClient client) : this(
            client,
            ServiceLocator.Current.GetInstance<ISiteDefinitionSerializer>(),
            ServiceLocator.Current.GetInstance<ISmoothDeployJobStore>())
        {
        }

        public SiteDefinitionIndexer(
            IClient client,
            ISiteDefinitionSerializer siteDefinitionSerializer,
            ISmoothDeployJobStore smoothDeployJobStore)
        {
            _client = client;
            _siteDefinitionSerializer = siteDefinitionSerializer;
            _smoothDeployJobStore = smoothDeployJobStore;
        }

        public async Task<ValueResponse<StreamResponse>> IndexAsync(CancellationToken cancellationToken = default)
        {
            // The job state is read once, before serialization, so every operation in a batch gets
            // the same slot decision.
            var jobState = _smoothDeployJobStore.LoadJobState();
            var siteDefinitions = _siteDefinitionSerializer.CreateSiteDefinition();
            // The serializer returns null on any failure, so a failure and an empty site list both
            // end here with null.
            if (siteDefinitions == null || siteDefinitions.Count == 0)
            {
                return null;
            }

            var operations = new List<StreamIndexOperation<string>>();
            foreach (var info in siteDefinitions)
            {
                // The hash comes from the serialized JSON, so identical documents give identical
                // hash versions.
                string hashVersion = ContentHasher.FromJson(info.Value);
                if (jobState.HasActiveSlot)
                {
                    operations.Add(new StreamIndexOperation<string>
                    {
                        Id = info.Key,
                        Version = "new",
                        Document = info.Value,
                        HashVersion = hashVersion
                    });
                }
                else
                {
                    operations.Add(new StreamIndexOperation<string>
                    {
                        Id = info.Key,
                        Document = info.Value,
                        HashVersion = hashVersion
                    });
                }
            }

            // All operations go out in a single stream call.
            return await _client.StreamAsync(operations, cancellationToken);
        }
    }
}
