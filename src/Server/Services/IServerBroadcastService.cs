/*
 * Contract for pending broadcasts, an asset-refresh flag that is set, checked and cleared, and the
 * active connection count.
 */
namespace Server.Services;

public interface IServerBroadcastService
{
    List<BroadcastMessage> GetPendingBroadcasts();
    void QueueAssetRefresh();
    bool IsAssetRefreshPending();
    void ClearAssetRefresh();
    void SetActiveConnectionCount(int count);
}
