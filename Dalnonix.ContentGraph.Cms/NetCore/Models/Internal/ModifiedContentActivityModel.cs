/*
 * Immutable record of a modified-content activity, with flags for including all versions and
 * referenced content.
 */
using System;
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;

internal sealed record ModifiedContentActivityModel(
    long ActivityId,
    ContentReference ContentLink,
    Guid ContentGuid,
    bool IncludeAllVersions,
    bool IncludeReferencedContent);
