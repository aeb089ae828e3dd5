/*
 * The result of an indexing job that the client pushes to the journal and reads back by job id:
 * the job id and the stream responses of its batches.
 */
using System.Collections.Generic;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.Query.Base.Api.Models
{
    public class IndexingJobResultModel
    {
        public Id Id { get; set; }
        public IEnumerable<ValueResponse<StreamResponse>> Details { get; set; }
    }
}
