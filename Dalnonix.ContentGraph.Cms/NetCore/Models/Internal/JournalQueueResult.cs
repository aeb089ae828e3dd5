/*
 * These are Newtonsoft.Json shapes for a journal queue response: an errors flag plus items, each
 * with a name and an index status whose id comes from the "_id" field.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;

/// <summary>
/// Data structure to represent a response from journal queue.
/// </summary>
internal class JournalDataResponse
{
    [JsonProperty("errors")]
    public bool Errors { get; set; }

    [JsonProperty("items")]
    public IEnumerable<QueueResultDataResponse> Items { get; set; }
}

internal class QueueResultDataResponse
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("index")]
    public QueueResultIndexStatus Index { get; set; }
}

internal class QueueResultIndexStatus
{
    [JsonProperty("_id")]
    public string Id { get; set; }
}
