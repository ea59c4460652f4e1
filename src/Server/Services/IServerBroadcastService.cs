namespace Server.Services;

public interface IServerBroadcastService
{
    List<BroadcastMessage> GetPendingBroadcasts();
    void QueueAssetRefresh();
    void SetActiveConnectionCount(int count);
}
