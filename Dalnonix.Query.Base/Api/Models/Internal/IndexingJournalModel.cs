/*
 * A journal (one batch of a stream call) as the service reports it: its id, copied in by the
 * client, and one entry per document with the index result of that document.
 */
using System.Collections.Generic;

namespace Dalnonix.Query.Base.Api.Models.Internal
{
    public class IndexingJournalModel
    {
        public string JournalId { get; set; }
        public IEnumerable<IndexingJournalItemModel> Items { get; set; }
    }

    public class IndexingJournalItemModel
    {
        public IndexingJournalItemIndexModel Index { get; set; }
    }

    public class IndexingJournalItemIndexModel
    {
        public int? Status { get; set; }
    }
}
