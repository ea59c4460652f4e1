/*
 * Registers accounts, logs them in with a password and validates tokens, keeping login state in
 * Redis and a hashed copy of each session in SQL through the accounts repository. Login finds the
 * account, rejects bans and bad passwords, creates a random token, then runs a Lua script that
 * atomically claims the account's online marker and creates the session key; only after that
 * succeeds is the SQL session row added. Token validation reads only the Redis session key, so a
 * session ends for callers once that key's TTL runs out.
 */
using System.Security.Cryptography;
using DataServer.Data;
using Server.Redis;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Server.Services.Auth;

public sealed class AuthService : IAuthService
{
    private readonly IAccountsRepository _repo;
    private readonly IPasswordHasher _hasher;
    private readonly IRedisManager _redis;
    private readonly ILogger<AuthService> _log;

    /// <summary>
    /// Running this as one script means no other request can act between the online check and the
    /// two writes. A marker whose sess: key has already expired counts as stale and is replaced.
    /// Both keys get the same TTL, the marker holding the token and the session key holding the
    /// account id. The script returns 1 on success and 0 when the account already has a live
    /// session.
    /// </summary>
    private const string LuaLoginAtom = @"
      -- KEYS[1] = online:acct:{accountId}
      -- KEYS[2] = sess:{token}
      -- ARGV[1] = token
      -- ARGV[2] = ttlSeconds
      -- ARGV[3] = accountId

      local existingToken = redis.call('GET', KEYS[1])
      if existingToken then
        local existingSessKey = 'sess:' .. existingToken
        if redis.call('EXISTS', existingSessKey) == 1 then
          return 0 -- truly already online
        end
        -- stale marker, clear it
        redis.call('DEL', KEYS[1])
      end

      redis.call('SETEX', KEYS[1], ARGV[2], ARGV[1])
      redis.call('SETEX', KEYS[2], ARGV[2], ARGV[3])
      return 1
    ";

    private const string LuaLogoutAtom = @"
        -- KEYS[1] = online:acct:{accountId}
        -- KEYS[2] = sess:{token}
        -- ARGV[1] = token

        if redis.call('GET', KEYS[1]) == ARGV[1] then
          redis.call('DEL', KEYS[1])
        end
        redis.call('DEL', KEYS[2])
        return 1
        ";

    public AuthService(IAccountsRepository repo, IPasswordHasher hasher, IRedisManager redis, ILogger<AuthService> log)
    {
        _repo = repo;
        _hasher = hasher;
        _redis = redis;
        _log = log;
    }

    public async Task<(bool Ok, string? Error)> RegisterAsync(string username, string password, string? email, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(username) || username.Length is < 3 or > 32)
            return (false, "invalid_username");
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
            return (false, "weak_password");
        if (email is { Length: > 255 })
            return (false, "invalid_email");

        username = username.Trim();
        email = email?.Trim();

        var exists = await _repo.FindByUsernameAsync(username, ct);
        if (exists is not null) return (false, "username_taken");

        // A blank or whitespace-only email skips the duplicate check.
        var dupEmail = !string.IsNullOrWhiteSpace(email) && await _repo.FindByEmailAsync(email!, ct) is not null;
        if (dupEmail) return (false, "email_taken");

        // The hash and salt must be stored together, since Verify in LoginAsync needs both.
        _hasher.Hash(password, out var hash, out var salt);
        var now = DateTime.UtcNow;
        var acct = new Account
        {
            Username = username,
            Email = email,
            PasswordHash = hash,
            PasswordSalt = salt,
            CreatedAt = now,
            UpdatedAt = now
        };
        await _repo.AddAsync(acct, ct);

        _log.LogInformation("Registered account {Username} ({AccountId})", username, acct.Id);
        return (true, null);
    }

    public async Task<(bool Ok, string? Error, string? Token, ulong AccountId)> LoginAsync(string usernameOrEmail, string password, string? ip, string? userAgent, TimeSpan? ttl = null, CancellationToken ct = default)
    {
        ttl ??= TimeSpan.FromHours(24);

        Account? acct = usernameOrEmail.Contains('@')
            ? await _repo.FindByEmailAsync(usernameOrEmail!, ct)
            : await _repo.FindByUsernameAsync(usernameOrEmail!, ct);

        if (acct is null) return (false, "not_found", null, 0);
        var now = DateTime.UtcNow;
        // A ban with no BannedUntil never ends. A timed ban stops applying once BannedUntil is in
        // the past; the admin page stores a timed ban with IsBanned false, the admin API with true.
        if ((acct.IsBanned && acct.BannedUntil is null) || acct.BannedUntil > now)
            return (false, "banned", null, 0);
        // The ban check runs before this, so a banned account gets 'banned' even with a wrong
        // password.
        if (!_hasher.Verify(password, acct.PasswordHash, acct.PasswordSalt))
            return (false, "bad_credentials", null, 0);

        // Generate token & TTL
        var tokenBytes = RandomNumberGenerator.GetBytes(32);
        // 32 random bytes become a 64-character lowercase hex token.
        var token = Convert.ToHexString(tokenBytes).ToLowerInvariant();
        // Rounded up to whole seconds for SETEX, so 24 hours gives 86400 and a TTL of 1.2 seconds
        // gives 2.
        var ttlSeconds = (long)Math.Ceiling(ttl.Value.TotalSeconds);

        var onlineKey = $"online:acct:{acct.Id}";
        var sessKey = $"sess:{token}";

        var res = (int)(long)await _redis.Db.ScriptEvaluateAsync(
            LuaLoginAtom,
            [onlineKey, sessKey],
            [token, ttlSeconds, (long)acct.Id]
        );

        // A failed claim leaves Redis unchanged, because the script returns 0 before writing
        // anything, and no SQL session is written.
        if (res != 1)
            return (false, "already_online", null, 0);

        // Persist SQL session
        var tokenHash = Sha256(token);
        // Only the SHA-256 of the token goes to SQL; the raw token lives in the Redis keys and
        // with the client.
        await _repo.AddSessionAsync(new Session
        {
            AccountId = acct.Id,
            TokenHash = tokenHash,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddSeconds(ttlSeconds),
            CreatedIp = ip,
            UserAgent = userAgent
        }, ct);

        return (true, null, token, acct.Id);
    }

    public async Task<(bool Ok, string? Error, ulong AccountId)> ValidateTokenAsync(string token, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token)) return (false, "no_token", 0);
        var sessKey = $"sess:{token}";
        var val = await _redis.Db.StringGetAsync(sessKey);
        if (val.IsNullOrEmpty) return (false, "invalid_or_expired", 0);
        // The login script stored the account id as a long, so the value converts back through
        // long to ulong.
        var accountId = (ulong)(long)val;
        return (true, null, accountId);
    }

    private static string Sha256(string input)
    {
        using var sha = SHA256.Create();
        // Hashes the UTF-8 bytes of the input and returns 64 lowercase hex characters.
        var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
