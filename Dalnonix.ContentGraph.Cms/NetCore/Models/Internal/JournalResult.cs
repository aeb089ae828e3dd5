/*
 * These are System.Text.Json shapes for journal entries that record indexing results. A
 * JournalQueueResult groups operation items under its identifiers. Each JournalOperationItem built
 * here describes content that could not be serialized on the client, wrapping the exception in a
 * nested response and error.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;
internal class JournalQueueResult
{
    public string Id { get; set; }
    public string CorrelationId { get; set; }
    public string JobId { get; set; }
    public List<JournalOperationItem> Detail { get; set; }
}

internal class JournalOperationItem
{
    /// <summary>
    /// ContentType and Operation are get-only with fixed values, so every item reports the same
    /// content type and operation. System.Text.Json still writes get-only properties.
    /// </summary>
    [JsonPropertyName("ContentType")]
    public string ContentType { get; } = "Action";

    [JsonPropertyName("Operation")]
    public string Operation { get; } = "IndexOperation";

    [JsonPropertyName("ContentName")]
    public string ContentName { get; set; }

    [JsonPropertyName("Response")]
    public JournalOperationResponse Response { get; set; }

    [JsonPropertyName("Error")]
    public string Error { get; set; }

    /// <summary>
    /// Only Response carries the error, and the item-level Error stays null. Message is read
    /// directly, so the exception must not be null. A null StackTrace becomes an empty string.
    /// </summary>
    public JournalOperationItem(string contentId, string contentName, Exception exception)
    {
        ContentName = contentName;
        Response = new JournalOperationResponse()
        {
            Id = contentId,
            Error = new JournalOperationResponseError()
            {
                Reason = exception.Message,
                Type = "client_content_serialization_failed",
                StackTrace = exception.StackTrace ?? ""
            }
        };
    }
}

internal class JournalOperationResponse
{
    [JsonPropertyName("_id")]
    public string Id { get; set; }

    [JsonPropertyName("Error")]
    public JournalOperationResponseError Error { get; set; }
}

internal class JournalOperationResponseError
{
    [JsonPropertyName("Type")]
    public string Type { get; set; }
    [JsonPropertyName("Reason")]
    public string Reason { get; set; }
    [JsonPropertyName("StackTrace")]
    public string StackTrace { get; set; }
}
