/*
 * Pairs an activity id with the content reference it modified; both values come from the
 * constructor but stay settable.
 */
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models.Internal
{
	internal class ModifiedContentActionModel
	{
		public ModifiedContentActionModel(long activityId, ContentReference contentLink)
		{
			ActivityId = activityId;
			ContentLink = contentLink;
		}

		public long ActivityId { get; set; }
		public ContentReference ContentLink { get; set; }
	}
}
