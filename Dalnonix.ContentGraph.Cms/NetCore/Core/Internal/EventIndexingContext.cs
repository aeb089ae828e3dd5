/*
 * Collects per-content statistics during one indexing event and writes them to a text report.
 * Entries are keyed by content reference in a concurrent dictionary, so concurrent work on the
 * same event shares one record per reference. BuildReport writes the time elapsed since
 * construction followed by one line per entry.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
    internal class IndexedContentInfo
    {
        public string Name { get; set; }
        public string Language { get; set; }
        public int Id { get; set; }
        public int WorkId { get; set; }
        public decimal DocSize { get; set; }
        public long SerializationTime { get; set; }
        public long TimeToGetReferences { get; set; }

        public override string ToString()
        {
            return $"Id: {Id}, WorkId: {WorkId}, Name: {Name}, Language: {Language}," +
                   $" Size: {DocSize}, Serialization time: {SerializationTime}, Time to get refs: {TimeToGetReferences}";
        }
    }

    internal sealed class EventIndexingContext
    {
        private readonly DateTime _startTime;
        private readonly ConcurrentDictionary<ContentReference, IndexedContentInfo> _indexedContents = new ConcurrentDictionary<ContentReference, IndexedContentInfo>();
        private readonly string _trackedContentID;

        public EventIndexingContext(string trackedContentId)
        {
            _startTime = DateTime.Now;
            _trackedContentID = trackedContentId;
        }

        /// <summary>
        /// Returns the shared record for a reference, creating it if absent, so callers can fill
        /// fields such as the reference timing.
        /// </summary>
        public IndexedContentInfo Content(ContentReference link)
        {
            return _indexedContents.GetOrAdd(link, new IndexedContentInfo());
        }

        internal void AddIndexedContent(IContent content, decimal docSize, long serializationTime)
        {
            // Reuses an existing record, so timing set earlier through Content() survives.
            var content2 = _indexedContents.GetOrAdd(content.ContentLink, new IndexedContentInfo());
            content2.Name = content.Name;
            content2.Id = content.ContentLink.ID;
            content2.WorkId = content.ContentLink.WorkID;
            content2.DocSize = docSize;
            content2.SerializationTime = serializationTime;
            // Non-localizable content gets an empty language.
            content2.Language = (content is ILocalizable) ? ((ILocalizable)content).Language.Name : "";

            // Stores the same instance again; the record was already in the dictionary after
            // GetOrAdd.
            _indexedContents[content.ContentLink] = content2;
        }

        internal void BuildReport(string action)
        {
            // Measured from construction in local time, so it covers the whole event, not just
            // indexing.
            var timeSpent = DateTime.Now - _startTime;

            // The relative file name is resolved against the process's current directory, and an
            // existing file of that name is overwritten.
            using (StreamWriter writer = new StreamWriter(ReportFileName(action)))
            {
                writer.WriteLine("Event took {0}ms to process", timeSpent.TotalMilliseconds);
                // Lines follow dictionary enumeration order, not the order content was added.
                _indexedContents.Values.ToList().ForEach(contentInfo =>
                {
                    writer.WriteLine(contentInfo.ToString());
                });
            }
        }

        private string ReportFileName(string action)
        {
            // Second-precision timestamp, e.g. content_42_publish-20240101120000.txt for id "42"
            // and action "publish".
            return $"content_{_trackedContentID}_{action}-{DateTime.Now:yyyyMMddHHmmss}.txt";
        }
    }
}
