/*
 * Persists delta synchronization progress in the dynamic data store backed by tblSystemBigTable,
 * which is created or remapped automatically. The stored progress is the last processed activity
 * ID and the time of the last successful run.
 */
using EPiServer.Data;
using EPiServer.Data.Dynamic;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;

[EPiServerDataStore(
    AutomaticallyRemapStore = true,
    AutomaticallyCreateStore = true)]
[EPiServerDataTable(TableName = "tblSystemBigTable")]
public class DeltaSynchronizationJobState : IDynamicData
{
    /// <summary>
    /// Every instance starts with the fixed SingletonId identity, so saving any instance targets
    /// the same stored record.
    /// </summary>
    public Identity Id { get; set; } = Identity.NewIdentity(SingletonId);

    public long LastProcessedActivityId { get; set; }

    public DateTime LastSuccessfulSynchronization { get; set; }

    public void Deconstruct(out long lastProcessedActivityId, out DateTime lastSuccessfulSynchronization)
    {
        lastProcessedActivityId = LastProcessedActivityId;
        lastSuccessfulSynchronization = LastSuccessfulSynchronization;
    }

    public static readonly Guid SingletonId = new Guid("FE65E881-34C8-439D-AC82-066ABF532EA1");
}
