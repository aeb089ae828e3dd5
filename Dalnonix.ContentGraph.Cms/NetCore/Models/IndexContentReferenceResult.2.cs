using System.Collections.Generic;
using Dalnonix.Query.Base.Api.Responses;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models
{
	/// <summary>
	/// Synchronization result containing collection of error and success responses.
	/// </summary>
	public class IndexContentReferenceResult
	{
		/// <summary>
		/// IndexContentReferenceResult constructor
		/// </summary>
		public IndexContentReferenceResult()
		{
		}

		/// <summary>
		/// Error synchronized content ids.
		/// </summary>
		public IEnumerable<string> ErrorContentIds { get; set; } = new List<string>();

		/// <summary>
		/// Exceeding bulk size limit synchronized content ids.
		/// </summary>
		public IEnumerable<string> ExceedingBulkSizeLimitContentIds { get; set; } = new List<string>();

		/// <summary>
		/// Graph server responses.
		/// </summary>
		public IEnumerable<Response> Responses { get; set; } = new List<Response>();
	}
}
