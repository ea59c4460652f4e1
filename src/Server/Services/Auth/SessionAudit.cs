/*
 * Marks a stored login session as ended. It hashes the raw token and finds that account's session
 * row with the same token hash. It stamps RevokedAt with the current UTC time and saves. Failures
 * are logged and never reach the caller.
 */
using DataServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Security.Cryptography;

namespace Server.Services.Auth;

public sealed class SessionAudit : ISessionAudit
{
    private readonly GameDbContext _db;
    private readonly ILogger<SessionAudit> _log;

    public SessionAudit(GameDbContext db, ILogger<SessionAudit> log)
    {
        _db = db;
        _log = log;
    }

    public async Task EndAsync(ulong accountId, string token, string reason, CancellationToken ct = default)
    {
        // The lookup only matches if stored token hashes use this format: SHA-256 of the UTF-8
        // bytes, written as 64 lowercase hex characters.
        var tokenHash = Sha256Hex(token);
        try
        {
            // Try to find and update existing session row
            var session = await _db.Set<DataServer.Data.Session>()
                .Where(s => s.AccountId == accountId && s.TokenHash == tokenHash)
                .OrderByDescending(s => s.Id)
                .FirstOrDefaultAsync(ct);

            // When no row matches, nothing is saved or logged.
            if (session is not null)
            {
                // If the Session entity has RevokedAt, set it; otherwise remove the row.
                var revokedAtProp = _db.Entry(session).Property<DateTime?>("RevokedAt");
                if (revokedAtProp is not null)
                {
                    revokedAtProp.CurrentValue = DateTime.UtcNow;
                    await _db.SaveChangesAsync(ct);
                }
                else
                {
                    // Fallback: remove row (keeps things simple)
                    _db.Remove(session);
                    await _db.SaveChangesAsync(ct);
                }

                _log.LogInformation("Session ended for account {AccountId} (reason={Reason})", accountId, reason);
            }
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation through ct, is caught here, so ending a
            // session is best-effort.
            _log.LogWarning(ex, "Failed to end SQL session for account {AccountId}", accountId);
        }
    }

    private static string Sha256Hex(string s)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
