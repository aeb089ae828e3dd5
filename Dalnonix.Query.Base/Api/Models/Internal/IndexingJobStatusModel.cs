/*
 * The status of an indexing job that the service reports by job id: its state, an error message,
 * and the ids and counts of its journals (batches) by outcome.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalnonix.Query.Base.Api.Models.Internal
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum IndexingJobStatus
    {
        NotRead,
        Running,
        Completed,
        Succeeded,
        Warning,
        Failing,
        Failed,
        Error,
        Canceled
    }

    public class IndexingJobStatusModel
    {
        public IndexingJobStatus Status { get; set; }
        public string Error { get; set; }
        public IEnumerable<string> FailingJournals { get; set; } = new List<string>();
        public int TotalJournalIds { get; set; }
        public int QueuedJournalIds { get; set; }
        public int SucceededJournalIds { get; set; }
        public int FailedJournalIds { get; set; }
    }
}
