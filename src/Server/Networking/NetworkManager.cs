/*
 * Accepts WebSocket and TCP clients, keeps every live connection in one concurrent map keyed by
 * connection id, and runs a receive loop per client that passes each frame to the message router.
 * A periodic tick removes connections not heard from within the idle timeout plus a grace period.
 * Each exit path (a closed socket, a receive timeout, an error or an idle prune) ends in
 * CleanupAsync. CleanupAsync removes the connection from the map and, for a bound session, clears
 * its Redis keys, records the session end and unbinds it. Tick rate, idle timeout and connection
 * cap come from environment variables read once in the constructor.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Buffers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Server.Redis;
using Server.Services.Auth;

namespace Server.Networking
{
    /// <summary>
    /// Single-process network layer that accepts WebSocket and TCP clients, routes messages to MessageRouter,
    /// and provides a cooperative tick loop. Scales to thousands of concurrent connections using async IO.
    /// </summary>
    public sealed class NetworkManager
    {
        private readonly ILogger<NetworkManager> _log;
        private readonly MessageRouter _router;
        private readonly ISessionRegistry _sessions;
        private readonly IRedisManager _redis;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly Server.Game.Dungeon.DungeonHandler _dungeon;
        private readonly TimeSpan _tickInterval;
        private readonly TimeSpan _idleTimeout;
        private readonly int _maxConnections;

        /// <summary>
        /// Shared by the accept paths, the tick and cleanup; its Count is compared against the
        /// connection cap, and removal from it decides which caller performs cleanup.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IConnection> _connections = new();

        public NetworkManager(ILogger<NetworkManager> log, MessageRouter router, ISessionRegistry sessions, IRedisManager redis, IServiceScopeFactory scopeFactory, Server.Game.Dungeon.DungeonHandler dungeon)
        {
            _log = log;
            _router = router;
            _sessions = sessions;
            _redis = redis;
            _scopeFactory = scopeFactory;
            _dungeon = dungeon;
            // TICK_RATE_HZ is clamped to 1..120 with a default of 20, so the default interval is
            // 1000 / 20 = 50 ms; a value of 500 becomes 120 Hz, about 8.3 ms.
            var hz = int.TryParse(Environment.GetEnvironmentVariable("TICK_RATE_HZ"), out var h) ? Math.Clamp(h, 1, 120) : 20;
            _tickInterval = TimeSpan.FromMilliseconds(1000.0 / hz);
            // IDLE_TIMEOUT_S is clamped to 10..300 seconds with a default of 45; it limits each
            // single receive and also drives the idle prune.
            _idleTimeout = TimeSpan.FromSeconds(int.TryParse(Environment.GetEnvironmentVariable("IDLE_TIMEOUT_S"), out var idle) ? Math.Clamp(idle, 10, 300) : 45);
            // MAX_CONN has only a lower bound: a value of 50 becomes 100, while an unset or
            // unparsable value gives 10000.
            _maxConnections = int.TryParse(Environment.GetEnvironmentVariable("MAX_CONN"), out var maxConn) ? Math.Max(maxConn, 100) : 10000;
            _log.LogInformation("Tick={Hz}Hz IdleTimeout={Idle}s MaxConn={Max}", hz, _idleTimeout.TotalSeconds, _maxConnections);
        }

        public async Task AcceptWebSocketAsync(HttpContext ctx, WebSocket ws)
        {
            // Over the cap, the socket is closed with a policy-violation status before any
            // connection object exists, so there is nothing to clean up.
            if (_connections.Count >= _maxConnections)
            {
                await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "server full", CancellationToken.None);
                return;
            }

            var conn = new WebSocketConnection(ws, ctx.Connection.RemoteIpAddress == null ? null : new IPEndPoint(ctx.Connection.RemoteIpAddress, ctx.Connection.RemotePort));
            _connections[conn.Id] = conn;
            _log.LogInformation("WS connected {Id} {Remote}", conn.Id, conn.RemoteEndPoint);

            try
            {
                while (conn.IsAlive)
                {
                    // A fresh token for each receive means the timeout measures silence between
                    // frames, not total connection time. When it fires, the
                    // OperationCanceledException ends the loop quietly and the finally block still
                    // cleans up.
                    using var cts = new CancellationTokenSource(_idleTimeout);
                    var data = await conn.ReceiveAsync(cts.Token);
                    // Null means the peer sent a close message or the read came back empty, so the
                    // loop ends normally.
                    if (data is null) break;
                    // Messages are processed one at a time in arrival order, and the next receive
                    // starts only after the router finishes. The router gets no cancellation token
                    // here, so the idle timeout does not cut off a slow handler.
                    await _router.OnMessageAsync(conn, data.Value, CancellationToken.None);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "WS loop error {Id}", conn.Id);
            }
            finally
            {
                await CleanupAsync(conn, "ws closed");
            }
        }

        public async Task AcceptTcpLoopAsync(TcpListener listener, CancellationToken stopping)
        {
            while (!stopping.IsCancellationRequested)
            {
                TcpClient? client = null;
                try
                {
                    client = await listener.AcceptTcpClientAsync(stopping);
                    // The cap is checked after accepting, so an excess client is connected and
                    // then closed at once rather than left in the listener backlog.
                    if (_connections.Count >= _maxConnections)
                    {
                        client.Close();
                        continue;
                    }

                    // The client loop is not awaited, so the accept loop can take the next client
                    // at once; errors inside it are caught in HandleTcpClientAsync.
                    _ = HandleTcpClientAsync(client, stopping);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    _log.LogError(ex, "TCP accept failed");
                    client?.Close();
                }
            }
        }

        private async Task HandleTcpClientAsync(TcpClient client, CancellationToken ct)
        {
            var conn = new TcpConnection(client);
            _connections[conn.Id] = conn;
            _log.LogInformation("TCP connected {Id} {Remote}", conn.Id, conn.RemoteEndPoint);

            try
            {
                while (conn.IsAlive && !ct.IsCancellationRequested)
                {
                    using var idleCts = new CancellationTokenSource(_idleTimeout);
                    // Linking the per-receive idle token with the server stop token lets either a
                    // silent client or shutdown end the pending read.
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(idleCts.Token, ct);
                    var data = await conn.ReceiveAsync(linked.Token);
                    if (data is null) break;
                    await _router.OnMessageAsync(conn, data.Value, ct);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "TCP loop error {Id}", conn.Id);
            }
            finally
            {
                await CleanupAsync(conn, "tcp closed");
            }
        }
        
        public async Task RunTickLoopAsync(CancellationToken stopping)
        {
            using var timer = new PeriodicTimer(_tickInterval);
            try
            {
                // The stop check runs before each wait; cancellation during the wait throws and is
                // caught below, ending the loop.
                while (!stopping.IsCancellationRequested && await timer.WaitForNextTickAsync(stopping))
                {
                    await TickAsync(stopping); // non-blocking call
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task; each prune starts without being
        /// awaited, so a slow cleanup never delays the next tick.
        /// </summary>
        private Task TickAsync(CancellationToken ct)
        {
            // Fire-and-forget pruning of idle connections
            var now = DateTime.UtcNow;
            foreach (var kv in _connections)
            {
                var conn = kv.Value;
                // The 5-second grace beyond the idle timeout normally lets the receive loop's own
                // timeout act first. With the default 45 s, a connection is pruned once
                // LastSeenUtc is more than 50 s old, and LastSeenUtc moves only when a full frame
                // arrives.
                if (now - conn.LastSeenUtc > _idleTimeout + TimeSpan.FromSeconds(5))
                {
                    _ = CleanupAsync(conn, "idle prune");
                }
            }

            return Task.CompletedTask;
        }

        private async Task CleanupAsync(IConnection conn, string reason)
        {
            // TryRemove succeeds for exactly one caller, so when an idle prune and the
            // connection's own receive loop both reach cleanup, only the first does the work.
            if (_connections.TryRemove(conn.Id, out _))
            {
                _dungeon.OnDisconnect(conn.Id);
                // A new DI scope lets a scoped ISessionAudit be used from this long-lived object;
                // the scope is disposed when this block ends.
                using var scope = _scopeFactory.CreateScope();
                var sessionAudit = scope.ServiceProvider.GetRequiredService<ISessionAudit>();
                if (_sessions.TryGet(conn.Id, out var accountId, out var token))
                {
                    // An account id of 0 or an empty token is treated as no logged-in session, so
                    // only the connection itself is closed.
                    if (accountId != 0 && !string.IsNullOrEmpty(token))
                    {
                        try
                        {
                            var onlineKey = "online:acct:" + accountId;
                            var sessKey = "sess:" + token;
                            // The script deletes the online-account key only if it still holds
                            // this token, so a marker written by a newer login survives, and it
                            // always deletes the session key. Both steps run atomically inside
                            // Redis.
                            await _redis.Db.ScriptEvaluateAsync(
                                "\r\n                        if redis.call('GET', KEYS[1]) == ARGV[1] then\r\n                            redis.call('DEL', KEYS[1])\r\n                        end\r\n                        redis.call('DEL', KEYS[2])\r\n                        return 1",
                                new StackExchange.Redis.RedisKey[] { onlineKey, sessKey },
                                new StackExchange.Redis.RedisValue[] { token });
                            // Log to DB (defensive)
                            await sessionAudit.EndAsync(accountId, token, reason);

                            _sessions.Unbind(conn.Id);
                            _log.LogInformation("Logged out account {AccountId} on disconnect", accountId);
                        }
                        catch (Exception ex)
                        {
                            _log.LogWarning(ex, "Failed logout cleanup for account {AccountId}", accountId);
                            // When Redis or the audit fails, the session end is recorded once more
                            // on a best-effort basis and the binding is still removed, so the
                            // registry does not keep a dead connection's session.
                            try { await sessionAudit.EndAsync(accountId, token, reason); } catch { }
                            _sessions.Unbind(conn.Id);
                        }
                    }
                }
                _log.LogInformation("Disconnected {Id} ({Reason})", conn.Id, reason);
                // Close and dispose failures are ignored so that a half-closed socket cannot undo
                // the removal and logging already done.
                try { await conn.CloseAsync(reason); } catch { }
                try { await conn.DisposeAsync(); } catch { }
            }
        }
    }
}
