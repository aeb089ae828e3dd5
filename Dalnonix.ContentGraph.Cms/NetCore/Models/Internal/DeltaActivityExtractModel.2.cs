/*
 * Holds extracted delete and modify actions in two lists that start empty, so callers can add to
 * them at once.
 */
using System.Collections.Generic;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models.Internal
{
	internal class DeltaActivityExtractModel
	{
		public List<DeleteContentActionModel> DeletedContentActions { get; set; } = new List<DeleteContentActionModel>();
		public List<ModifiedContentActionModel> ModifiedContentActions { get; set; } = new List<ModifiedContentActionModel>();
	}
}
