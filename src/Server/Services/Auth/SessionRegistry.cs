/*
 * Keeps in memory, for each connection id, the bound account id and token and, separately, an
 * optional character id. It uses concurrent dictionaries so connection handlers on different
 * threads can share it. Nothing is persisted, so all bindings are lost on restart.
 */
using System.Collections.Concurrent;

namespace Server.Services.Auth;

public sealed class SessionRegistry : ISessionRegistry
{
    private readonly ConcurrentDictionary<Guid, (ulong accId, string token)> _byConn = new();
    private readonly ConcurrentDictionary<Guid, ulong> _charByConn = new();
    /// <summary>
    /// Binding again for the same connection overwrites the earlier account and token.
    /// </summary>
    public void Bind(Guid connectionId, ulong accountId, string token) => _byConn[connectionId] = (accountId, token);
    /// <summary>
    /// Unbind also drops the character binding, so a closed connection leaves no entry in either
    /// map.
    /// </summary>
    public void Unbind(Guid connectionId) { _byConn.TryRemove(connectionId, out _); _charByConn.TryRemove(connectionId, out _); }
    public bool IsAuthenticated(Guid connectionId) => _byConn.ContainsKey(connectionId);
    public bool TryGetAccountId(Guid connectionId, out ulong accountId)
    {
        if (_byConn.TryGetValue(connectionId, out var v)) { accountId = v.accId; return true; }
        accountId = 0; return false;
    }
    public bool TryGet(Guid connectionId, out ulong accountId, out string token)
    {
        if (_byConn.TryGetValue(connectionId, out var v))
        {
            accountId = v.accId; token = v.token; return true;
        }
        // On a miss the out values are 0 and an empty string; only the return value tells the
        // caller whether a binding exists.
        accountId = 0; token = string.Empty; return false;
    }

    // --- Character binding for zone session heartbeats ---
    public void BindCharacter(Guid connectionId, ulong characterId) => _charByConn[connectionId] = characterId;
    public void UnbindCharacter(Guid connectionId) => _charByConn.TryRemove(connectionId, out _);
    public bool TryGetCharacter(Guid connectionId, out ulong characterId) => _charByConn.TryGetValue(connectionId, out characterId);
}
