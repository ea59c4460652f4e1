/*
 * Finds and adds accounts and sessions through EF Core, and checks admin tokens against stored
 * sessions. AccountsRepository works on the GameDbContext it is given and saves after each add.
 * AdminAuthService opens a new DI scope for each validation to get its own context. It then looks
 * up an unrevoked, unexpired session by token hash, loads its account, and rejects banned accounts
 * and roles ranked below the one required.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;
using System.Text;
using DataServer.Data;
using System.Text.Json;

namespace Server.Services.Auth;

// -----------------------------------------------------------------------------
// Auth Repository Contract
// - Wraps EF Core access behind a clean interface so business logic is testable
// -----------------------------------------------------------------------------
public sealed class AccountsRepository : IAccountsRepository
{
    /// <summary>
    /// The context comes from the caller's scope; this class saves on it but never disposes it.
    /// </summary>
    private readonly GameDbContext _db;
    public AccountsRepository(GameDbContext db) => _db = db;

    public Task<DataServer.Data.Account?> FindByUsernameAsync(string username, CancellationToken ct = default)
        => _db.Set<DataServer.Data.Account>().FirstOrDefaultAsync(a => a.Username == username, ct);

    public Task<DataServer.Data.Account?> FindByEmailAsync(string email, CancellationToken ct = default)
        => _db.Set<DataServer.Data.Account>().FirstOrDefaultAsync(a => a.Email == email, ct);

    /// <summary>
    /// Saves at once, so after the call EF Core has written any store-generated key onto the
    /// returned instance.
    /// </summary>
    public async Task<DataServer.Data.Account> AddAsync(DataServer.Data.Account account, CancellationToken ct = default)
    {
        _db.Add(account);
        await _db.SaveChangesAsync(ct);
        return account;
    }

    /// <summary>
    /// Saves on each call, so adding several sessions costs one round trip each.
    /// </summary>
    public async Task AddSessionAsync(DataServer.Data.Session s, CancellationToken ct = default)
    {
        _db.Add(s);
        await _db.SaveChangesAsync(ct);
    }
}

// -----------------------------------------------------------------------------
// Admin Token Validation Service
// -----------------------------------------------------------------------------
public sealed class AdminAuthResult
{
    /// <summary>
    /// Success sets Account and leaves Error null; Fail does the opposite.
    /// </summary>
    public bool IsAuthorized { get; init; }
    public DataServer.Data.Account? Account { get; init; }
    public string? Error { get; init; }
    
    public static AdminAuthResult Success(DataServer.Data.Account account) => 
        new() { IsAuthorized = true, Account = account };
    
    public static AdminAuthResult Fail(string error) => 
        new() { IsAuthorized = false, Error = error };
}

public sealed class AdminAuthService : IAdminAuthService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AdminAuthService> _log;

    /// <summary>
    /// Holds a scope factory rather than a context, so each validation gets a fresh GameDbContext
    /// that is disposed when its scope ends.
    /// </summary>
    public AdminAuthService(IServiceScopeFactory scopeFactory, ILogger<AdminAuthService> log)
    {
        _scopeFactory = scopeFactory;
        _log = log;
    }

    public async Task<AdminAuthResult> ValidateAsync(string token, DataServer.Data.AccountRole requiredRole = DataServer.Data.AccountRole.Admin)
    {
        // An empty or whitespace token fails before any database access.
        if (string.IsNullOrWhiteSpace(token))
            return AdminAuthResult.Fail("Missing authorization token");

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();

        // Only the hash is compared, so Sessions.TokenHash must hold the lowercase hex SHA-256 of
        // the UTF-8 token, as game login stores it. The 32 hash bytes give a 64-character string.
        var tokenHash = HashTokenToHex(token);
        _log.LogDebug("Validating token, computed hash: {Hash}", tokenHash);
        
        // A session counts only if it is not revoked and expires strictly after the current UTC
        // time; Include loads its account in the same query.
        var session = await db.Sessions
            .Include(s => s.Account)
            .Where(s => s.TokenHash == tokenHash && s.RevokedAt == null && s.ExpiresAt > DateTime.UtcNow)
            .FirstOrDefaultAsync();

        if (session == null)
        {
            _log.LogWarning("No session found for token hash: {Hash}", tokenHash);
            return AdminAuthResult.Fail("Invalid or expired token");
        }

        var account = session.Account;
        if (account == null)
            return AdminAuthResult.Fail("Account not found");

        if (account.IsBanned)
            return AdminAuthResult.Fail("Account is banned");

        // Compares enum ranks: with the default Admin (30), Moderator (20) fails and SuperAdmin
        // (40) passes.
        if (account.Role < requiredRole)
            return AdminAuthResult.Fail($"Insufficient permissions. Required: {requiredRole}, Current: {account.Role}");

        _log.LogDebug("Token validated for user {User} with role {Role}", account.Username, account.Role);
        return AdminAuthResult.Success(account);
    }

    private static string HashTokenToHex(string token)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(token));
        // Convert.ToHexString returns uppercase, so it is lowered to match the stored form.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
