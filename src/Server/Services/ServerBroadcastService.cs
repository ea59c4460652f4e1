namespace Server.Services;

using System.Collections.Concurrent;

/// <summary>
/// A broadcast message queued for delivery to connected game clients.
/// </summary>
public record BroadcastMessage(string Message, string Type, DateTime QueuedAt);

/// <summary>
/// Service that manages server-wide broadcasts to all connected game clients.
/// Thread-safe for use from multiple admin API requests.
/// </summary>
public class ServerBroadcastService : IServerBroadcastService
{
    /// <summary>
    /// ConcurrentQueue lets admin requests enqueue while the game loop drains the queue on another
    /// thread.
    /// </summary>
    private readonly ConcurrentQueue<BroadcastMessage> _pendingBroadcasts = new();
    private int _activeConnectionCount = 0;
    private bool _assetRefreshPending = false;

    /// <summary>
    /// Queues a broadcast message to be sent to all connected game clients.
    /// The message is delivered on the next game tick.
    /// </summary>
    public void QueueBroadcast(string message, string messageType = "system")
    {
        // QueuedAt is in UTC.
        _pendingBroadcasts.Enqueue(new BroadcastMessage(message, messageType, DateTime.UtcNow));
    }

    /// <summary>
    /// Gets and clears all pending broadcast messages.
    /// Called by the game loop to deliver messages.
    /// </summary>
    public List<BroadcastMessage> GetPendingBroadcasts()
    {
        var messages = new List<BroadcastMessage>();
        // Drains until the queue is empty, so each message is returned exactly once. A message
        // enqueued during the drain is either picked up now or left for the next call.
        while (_pendingBroadcasts.TryDequeue(out var msg))
        {
            messages.Add(msg);
        }
        return messages;
    }

    /// <summary>
    /// Gets the current active connection count.
    /// </summary>
    public int GetActiveConnectionCount() => _activeConnectionCount;

    /// <summary>
    /// Sets the active connection count (called by game server).
    /// </summary>
    public void SetActiveConnectionCount(int count) => _activeConnectionCount = count;

    /// <summary>
    /// Queues an asset refresh message for all connected clients.
    /// </summary>
    public void QueueAssetRefresh() => _assetRefreshPending = true;

    /// <summary>
    /// Checks if there's a pending asset refresh.
    /// </summary>
    public bool IsAssetRefreshPending()
    {
        // Reading does not reset the flag. The caller must call ClearAssetRefresh after
        // broadcasting, or the refresh is reported again.
        return _assetRefreshPending;
    }

    /// <summary>
    /// Clears the pending asset refresh after it's been broadcast.
    /// </summary>
    public void ClearAssetRefresh() => _assetRefreshPending = false;
}
