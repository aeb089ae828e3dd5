/*
 * Holds one delete action as plain data: the activity id and content GUID are required, while work
 * id, language, version status and hard-delete flag stay null unless the caller supplies them.
 */
using System;
using System.Globalization;
using EPiServer.Core;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models.Internal
{
	internal class DeleteContentActionModel
	{
		public DeleteContentActionModel(
			long activityId,
			Guid contentGuid,
			int? workId = null,
			CultureInfo language = null,
			VersionStatus? versionStatus = null,
			bool? hardDeleted = null)
		{
			ActivityId = activityId;
			ContentGuid = contentGuid;
			WorkId = workId;
			Language = language;
			VersionStatus = versionStatus;
			HardDeleted = hardDeleted;
		}

		public long ActivityId { get; set; }
		public Guid ContentGuid { get; set; }
		public int? WorkId { get; set; }
		public CultureInfo Language { get; set; }
		public VersionStatus? VersionStatus { get; set; }
		public bool? HardDeleted { get; set; }
	}
}
