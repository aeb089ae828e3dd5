/*
 * Returns the last processed ID together with the responses as one value.
 */
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.Services.Internal;

/// <summary>
/// Value equality compares the Responses array by reference, not by element.
/// </summary>
internal record struct DeltaSynchronizationResult(
    long LastProcessedId,
    Response[] Responses
);
