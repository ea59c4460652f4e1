using DataServer.Data;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Auth;

/// <summary>
/// Marks a session as ended.
/// </summary>
public interface ISessionAudit
{
    /// <summary>
    /// Takes both the account id and the token to name which session ends.
    /// </summary>
    Task EndAsync(ulong accountId, string token, string reason, CancellationToken ct = default);
}
