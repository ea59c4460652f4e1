namespace Server.Services.Auth;

/// <summary>
/// Maps active connections to (accountId, token) after successful auth.
/// </summary>
public interface ISessionRegistry
{
    void Bind(Guid connectionId, ulong accountId, string token);
    void Unbind(Guid connectionId);

    /// <summary>
    /// All lookups key on connection id. A character binds separately, so an authenticated
    /// connection may have none chosen.
    /// </summary>
    bool IsAuthenticated(Guid connectionId);
    bool TryGetAccountId(Guid connectionId, out ulong accountId);
    bool TryGet(Guid connectionId, out ulong accountId, out string token);

    // Character selection
    void BindCharacter(Guid connectionId, ulong characterId);
    void UnbindCharacter(Guid connectionId);
    bool TryGetCharacter(Guid connectionId, out ulong characterId);
}
