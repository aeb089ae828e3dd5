/*
 * Persists the state of a smooth rebuild job in the EPiServer dynamic data store, mapped onto
 * tblSystemBigTable and remapped automatically when the class shape changes. The phase, timestamps
 * and user names record who moved the job between steps. Item counts and the last processed
 * activity id track progress. SmoothRebuildStateResponse projects a state into a read-only view
 * for callers.
 */
using System;
using EPiServer.Data;
using EPiServer.Data.Dynamic;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;

[EPiServerDataStore(AutomaticallyRemapStore = true)]
[EPiServerDataTable(TableName = "tblSystemBigTable")]
public class SmoothDeployJobState : IDynamicData
{
    public enum SmoothDeployJobPhases
    {
        IDLE,
        SYNCINPROGRESS,
        SYNCDELTA,
        ERROR,
        COMMITED,
        ABANDONED
    }
    public static Guid SingletonId = new("a78fc3aa-5bda-4c8b-861c-5fbc6e1b800a");
    public Identity Id { get; set; }

    public SmoothDeployJobPhases JobPhase { get; set; }

    /// <summary>
    /// Gives the enum name of the phase, for example "SYNCDELTA". Enum.GetName returns null for a
    /// value outside the enum.
    /// </summary>
    public string JobPhaseReadable { get => Enum.GetName(typeof(SmoothDeployJobPhases), JobPhase); }

    public DateTime? StartedSyncAt { get; set; }
    public DateTime? StoppedAt { get; set; }
    public DateTime? StartedDeltaSyncAt { get; set; }
    public DateTime? ResetAt { get; set; }
    public DateTime? CommittedAt { get; set; }
    public DateTime? AbandonedAt { get; set; }
    public DateTime? RevertedAt{ get; set; }

    public int ItemsToSync { get; set; }
    public int ItemsSynced { get; set; }

    public long LastProcessedActivityId { get; set; }

    /// <summary>
    /// True only in SYNCINPROGRESS or SYNCDELTA. IDLE, ERROR, COMMITED and ABANDONED all report no
    /// active slot.
    /// </summary>
    public bool HasActiveSlot => JobPhase switch
    {
        SmoothDeployJobPhases.SYNCINPROGRESS => true,
        SmoothDeployJobPhases.SYNCDELTA => true,
        _ => false
    };

    public string StartedBy { get; set; }
    public string StoppedBy { get; set; }
    public string ResetBy { get; set; }
    public string CommitedBy { get; set; }
    public string AbandonedBy { get; set; }
    public string RevertedBy { get; set; }

    public string LastError { get; set; }

    /// <summary>
    /// Excluded from the data store, so it lives only on the in-memory instance and is lost when
    /// the state is reloaded.
    /// </summary>
    [EPiServerIgnoreDataMember]
    public string StatusMessage { get; set; }

    /// <summary>
    /// Copies every stored property, Id included. StatusMessage is not copied, so the clone starts
    /// with it null. JobPhaseReadable and HasActiveSlot follow from the copied JobPhase.
    /// </summary>
    public SmoothDeployJobState Clone() =>
        new SmoothDeployJobState
        {
            Id = Id,
            JobPhase = JobPhase,
            StartedSyncAt = StartedSyncAt,
            StoppedAt = StoppedAt,
            StartedDeltaSyncAt = StartedDeltaSyncAt,
            ResetAt = ResetAt,
            CommittedAt = CommittedAt,
            AbandonedAt = AbandonedAt,
            RevertedAt = RevertedAt,
            ItemsToSync = ItemsToSync,
            ItemsSynced = ItemsSynced,
            LastProcessedActivityId = LastProcessedActivityId,
            StartedBy = StartedBy,
            StoppedBy = StoppedBy,
            ResetBy = ResetBy,
            CommitedBy = CommitedBy,
            AbandonedBy = AbandonedBy,
            RevertedBy = RevertedBy,
            LastError = LastError
        };
}

internal sealed class SmoothRebuildStateResponse
{
    public string JobPhaseReadable { get; init; }
    public string StatusMessage { get; init; }
    public string LastError { get; init; }
    public DateTime? CommittedAt { get; init; }
    public DateTime? StartedSyncAt { get; init; }
    public DateTime? RevertedAt { get; init; }
    public bool HasActiveSlot { get; init; }

    /// <summary>
    /// Values are read once here, so the response does not follow later changes to the state.
    /// </summary>
    public static SmoothRebuildStateResponse FromState(SmoothDeployJobState state) =>
        new()
        {
            JobPhaseReadable = state.JobPhaseReadable,
            StatusMessage = state.StatusMessage,
            LastError = state.LastError,
            CommittedAt = state.CommittedAt,
            StartedSyncAt = state.StartedSyncAt,
            RevertedAt = state.RevertedAt,
            HasActiveSlot = state.HasActiveSlot
        };
}
