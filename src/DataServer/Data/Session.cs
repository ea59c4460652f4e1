/*
 * Login session row belonging to one account, with expiry, optional revocation time, client IP and
 * user agent; SessionConfig requires TokenHash and makes it unique.
 */
using DataServer.Data.Entities;

namespace DataServer.Data;

public sealed class Session
{
    public ulong Id { get; set; }
    public ulong AccountId { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedIp { get; set; }
    public string? UserAgent { get; set; }
    public Account? Account { get; set; }
    public DateTime? RevokedAt { get; set; }
    public string TokenHash { get; set; } = "";
}
