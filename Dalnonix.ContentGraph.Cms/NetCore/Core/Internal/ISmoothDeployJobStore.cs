/*
 * Declares paired load and save operations for a smooth deploy job's persisted state: phase, whole
 * state, item counts, last processed activity id and several timestamps.
 */
using Dalnonix.ContentGraph.Cms.NetCore.Models.Internal;

namespace Dalnonix.ContentGraph.Cms.NetCore.Core.Internal
{
  public interface ISmoothDeployJobStore
  {
    DateTime LoadCommitedAt();
    int LoadItemsSynced();
    int LoadItemsToSync();
    SmoothDeployJobState.SmoothDeployJobPhases LoadJobPhase();
    SmoothDeployJobState LoadJobState();
    long LoadLastProcessedActivityId();
    DateTime LoadResettedAt();
    DateTime LoadStartedDeltaSyncAt();
    DateTime LoadStartedSyncAt();
    /// <summary>
    /// Three of the four timestamp saves accept null, yet every timestamp load returns a
    /// non-nullable DateTime, so a cleared value cannot be told apart by its type.
    /// </summary>
    void SaveCommitedAt(DateTime? value);
    void SaveItemsSynced(int value);
    void SaveItemsToSync(int value);
    void SaveJobPhase(SmoothDeployJobState.SmoothDeployJobPhases value);
    void SaveJobState(SmoothDeployJobState jobState);
    void SaveLastProcessedActivityId(long lastProcessedActivityId);
    void SaveResettedAt(DateTime value);
    void SaveStartedDeltaSyncAt(DateTime? value);
    void SaveStartedSyncAt(DateTime? value);
  }
}
