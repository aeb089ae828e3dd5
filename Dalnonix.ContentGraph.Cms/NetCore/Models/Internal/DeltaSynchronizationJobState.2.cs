using System;
using EPiServer.Data;
using EPiServer.Data.Dynamic;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models.Internal
{
	/// <summary>
	/// Stored in the shared dynamic data table; only the row with SingletonId is expected to exist.
	/// </summary>
	[EPiServerDataTable(TableName = "tblSystemBigTable")]
	public class DeltaSynchronizationJobState : IDynamicData
	{
		/// <summary>
		/// Table uses only one singleton row id
		/// </summary>
		public static Guid SingletonId = new Guid("FE65E881-34C8-439D-AC82-066ABF532EA1");

		/// <summary>
		/// Entity unique identifier
		/// </summary>
		public Identity Id { get; set; }

		/// <summary>
		/// Last processed internal activity id
		/// </summary>
		public long LastProcessedActivityId { get; set; }
	}
}
