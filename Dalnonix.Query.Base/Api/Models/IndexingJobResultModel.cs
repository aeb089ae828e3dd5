/*
 * The result of an indexing job that the client pushes to the journal and reads back by job id:
 * the job id and the journal ids of its batches.
 */
using System.Collections.Generic;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.Query.Base.Api.Models
{
    public class IndexingJobResultModel
    {
        public Id Id { get; set; }
        public IEnumerable<IndexingJobResultItem> Details { get; set; }
    }

    public class IndexingJobResultItem
    {
        public string JournalId { get; set; }
    }
}
