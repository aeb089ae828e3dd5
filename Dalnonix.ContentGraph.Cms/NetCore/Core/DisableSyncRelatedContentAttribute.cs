using System;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core;

/// <summary>
/// This content will no longer be related when indexing content, which will improve performance.
/// It must be of type IContentMedia and its inherited types.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class DisableSyncRelatedContentAttribute : Attribute
{
}
