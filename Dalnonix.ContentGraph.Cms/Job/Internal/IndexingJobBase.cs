/*
 * Base for scheduled sync jobs that undoes cached content hashes after a failed sync. For each
 * failing journal entry id it fetches the entry's data through the client, reads the content ids
 * the entry lists and removes their hashes for the given deployment. Those items are then not
 * skipped as unchanged on the next run.
 */
using EPiServer.Scheduler;
using Dalnonix.ContentGraph.Cms.NetCore.Core;
using Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;
using Dalnonix.Query.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.ContentGraph.Cms.Job.Internal
{
    public abstract class IndexingJobBase : ScheduledJobBase
    {
        private readonly IClient _client;
        internal readonly IContentHashStore _contentHashStore;

        internal IndexingJobBase(IClient client, IContentHashStore contentHashStore)
        {
            _client = client;
            _contentHashStore = contentHashStore;
        }

        internal async Task ClearContentHashesForFailedContents(IEnumerable<string> failingJournalIds, Deployment deployment, CancellationToken cancellationToken = default)
        {
            foreach (var journalId in failingJournalIds)
            {
                // Cancellation stops the loop between entries, and hashes already removed stay
                // removed.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                var journalData = (await _client.GetJournalDataAsync(journalId, cancellationToken)).Value;
                JournalDataResponse journalDataResponse;
                try
                {
                    journalDataResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JournalDataResponse>(journalData);
                }
                catch
                {
                    // Journal data that does not parse into the response model is passed over, and
                    // its items keep their hashes.
                    continue;
                }
                var contentIds = journalDataResponse.Items.Select(i => i.Index.Id);

                foreach (var contentId in contentIds)
                {
                    _contentHashStore.Remove(contentId, deployment);
                }
            }
        }
    }
}
