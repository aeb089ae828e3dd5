/*
 * Supplies the CMS root page as a content root to index from.
 */
using EPiServer;
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.Services.Internal;

public class CmsIndexTarget : IIndexTarget
{
	public ContentReference ContentRoot => ContentReference.RootPage;
}
