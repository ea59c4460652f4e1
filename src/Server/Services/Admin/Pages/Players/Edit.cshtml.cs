/*
 * Lets an admin manage one player account: see its details, whether it is online, and its
 * non-deleted characters, highest level first. It can also change the account's role, ban or unban
 * it, reset its password, or force it to log out. The online check and the force logout both read
 * the Redis key online:acct:{id}, whose value is the session token. The role and ban handlers
 * return Page() directly, so each one reloads Account and Characters itself. Password reset and
 * force logout redirect back to GET instead.
 */
using Microsoft.AspNetCore.Mvc;
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Server.Services.Auth;
using Server.Redis;
using StackExchange.Redis;

namespace Server.Services.Admin.Pages.Players;

public class EditModel : AdminPageModel
{
    private readonly GameDbContext _db;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IRedisManager _redis;
    private readonly ILogger<EditModel> _logger;

    public Account Account { get; set; } = new();
    public List<DungeonCharacter> Characters { get; set; } = new();

    public EditModel(GameDbContext db, IPasswordHasher passwordHasher, IRedisManager redis, ILogger<EditModel> logger)
    {
        _db = db;
        _passwordHasher = passwordHasher;
        _redis = redis;
        _logger = logger;
    }

    public bool IsOnline { get; set; }

    /// <summary>
    /// True only for an Id of 0, the value a freshly constructed Account has.
    /// </summary>
    public bool IsNew => Account.Id == 0;

    [TempData]
    public string? Message { get; set; }

    [TempData]
    public bool IsError { get; set; }

    public async Task<IActionResult> OnGetAsync(ulong? id)
    {
        if (!id.HasValue)
        {
            return RedirectToPage("/Players/Index");
        }

        var account = await _db.Set<Account>().FirstOrDefaultAsync(a => a.Id == id.Value);

        if (account == null)
        {
            return RedirectToPage("/Players/Index");
        }

        Account = account;

        // Check online status via Redis
        try
        {
            // Any non-empty value stored under the online key counts as online, whatever token it
            // holds.
            var onlineKey = $"online:acct:{account.Id}";
            var onlineToken = await _redis.Db.StringGetAsync(onlineKey);
            IsOnline = !onlineToken.IsNullOrEmpty;
        }
        catch
        {
            IsOnline = false;
        }

        Characters = await _db.DungeonCharacters
            .Where(c => c.AccountId == id.Value && !c.IsDeleted)
            .OrderByDescending(c => c.Level)
            .ToListAsync();

        return Page();
    }

    /// <summary>
    /// Page() renders without running OnGetAsync, so Account and Characters have to be filled here.
    /// IsOnline is not set and keeps its default of false.
    /// </summary>
    public async Task<IActionResult> OnPostSetRoleAsync(ulong accountId, AccountRole newRole)
    {
        var account = await _db.Set<Account>().FirstOrDefaultAsync(a => a.Id == accountId);
        if (account == null)
        {
            Message = "Account not found.";
            IsError = true;
            return RedirectToPage("/Players/Index");
        }

        var oldRole = account.Role;
        account.Role = newRole;
        await _db.SaveChangesAsync();

        Account = account;
        Characters = await _db.DungeonCharacters
            .Where(c => c.AccountId == accountId && !c.IsDeleted)
            .OrderByDescending(c => c.Level)
            .ToListAsync();

        Message = $"Role changed from {oldRole} to {newRole}.";
        return Page();
    }

    public async Task<IActionResult> OnPostBanAsync(ulong accountId, string banType, DateTime? bannedUntil)
    {
        var account = await _db.Set<Account>().FirstOrDefaultAsync(a => a.Id == accountId);
        if (account == null)
        {
            Message = "Account not found.";
            IsError = true;
            return RedirectToPage("/Players/Index");
        }

        // Only "permanent" and "temporary" are accepted. A permanent ban sets IsBanned and clears
        // the end date. A temporary ban leaves IsBanned false and relies on BannedUntil alone.
        if (banType == "permanent")
        {
            account.IsBanned = true;
            account.BannedUntil = null;
            Message = "Account permanently banned.";
        }
        else if (banType == "temporary" && bannedUntil.HasValue)
        {
            account.IsBanned = false; // Not permanent ban, but time-based
            // ToUniversalTime treats a DateTime whose kind is Unspecified as server local time, so
            // a submitted form date is shifted by the server's UTC offset.
            account.BannedUntil = bannedUntil.Value.ToUniversalTime();
            Message = $"Account banned until {account.BannedUntil:yyyy-MM-dd HH:mm} UTC.";
        }
        else
        {
            // This branch changes no account fields, but SaveChangesAsync below still runs.
            Message = "Invalid ban parameters.";
            IsError = true;
        }

        await _db.SaveChangesAsync();
        
        Account = account;
        Characters = await _db.DungeonCharacters
            .Where(c => c.AccountId == accountId && !c.IsDeleted)
            .OrderByDescending(c => c.Level)
            .ToListAsync();

        return Page();
    }

    public async Task<IActionResult> OnPostUnbanAsync(ulong accountId)
    {
        var account = await _db.Set<Account>().FirstOrDefaultAsync(a => a.Id == accountId);
        if (account == null)
        {
            Message = "Account not found.";
            IsError = true;
            return RedirectToPage("/Players/Index");
        }

        // Clearing both fields lifts a ban of either kind.
        account.IsBanned = false;
        account.BannedUntil = null;

        await _db.SaveChangesAsync();
        
        Account = account;
        Characters = await _db.DungeonCharacters
            .Where(c => c.AccountId == accountId && !c.IsDeleted)
            .OrderByDescending(c => c.Level)
            .ToListAsync();

        Message = "Ban removed. Account is now active.";
        return Page();
    }

    public async Task<IActionResult> OnPostResetPasswordAsync(ulong accountId, string newPassword, string confirmPassword)
    {
        var account = await _db.Set<Account>().FirstOrDefaultAsync(a => a.Id == accountId);
        if (account == null)
        {
            Message = "Account not found.";
            IsError = true;
            return RedirectToPage("/Players/Index");
        }

        // Length and whitespace are checked before the match with the confirmation, so a too-short
        // password reports the length error even if the two entries differ.
        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 6)
        {
            Message = "Password must be at least 6 characters.";
            IsError = true;
            return RedirectToPage(new { id = accountId });
        }

        if (newPassword != confirmPassword)
        {
            Message = "Passwords do not match.";
            IsError = true;
            return RedirectToPage(new { id = accountId });
        }

        // The hasher returns the hash and the salt through out parameters; both are stored
        // together, and each is only meaningful with the other.
        _passwordHasher.Hash(newPassword, out var hash, out var salt);
        account.PasswordHash = hash;
        account.PasswordSalt = salt;

        await _db.SaveChangesAsync();
        
        Message = "Password has been reset successfully.";
        IsError = false;
        return RedirectToPage(new { id = accountId });
    }

    /// <summary>
    /// Clears the Redis state first: the sess:{token} entry, the online marker, each character's
    /// player:{id} key and one count from stats:players. The Redis step runs only when an online
    /// token exists. After that, database sessions are revoked either way. Both steps share one
    /// try, so a failure partway through can leave earlier deletions in place.
    /// </summary>
    public async Task<IActionResult> OnPostForceLogoutAsync(ulong accountId)
    {
        var account = await _db.Set<Account>().FirstOrDefaultAsync(a => a.Id == accountId);
        if (account == null)
        {
            Message = "Account not found.";
            IsError = true;
            return RedirectToPage("/Players/Index");
        }

        try
        {
            // Get session token from Redis online key
            var onlineKey = $"online:acct:{accountId}";
            var sessionToken = await _redis.Db.StringGetAsync(onlineKey);
            
            if (!sessionToken.IsNullOrEmpty)
            {
                // Remove session
                var sessionRedisKey = $"sess:{sessionToken}";
                await _redis.Db.KeyDeleteAsync(sessionRedisKey);
                
                // Remove online marker
                await _redis.Db.KeyDeleteAsync(onlineKey);
                
                // Remove the per-character player keys
                var characters = await _db.DungeonCharacters
                    .Where(c => c.AccountId == accountId && !c.IsDeleted)
                    .ToListAsync();
                
                foreach (var character in characters)
                {
                    var charKey = $"player:{character.Id}";
                    await _redis.Db.KeyDeleteAsync(charKey);
                }
                
                // Decrement stats:players
                var newCount = await _redis.Db.StringDecrementAsync("stats:players");
                // Stops the counter from staying negative: a value of 0 decremented to -1 is set
                // back to 0.
                if (newCount < 0) await _redis.Db.StringSetAsync("stats:players", 0);
                
                _logger.LogInformation("Admin force logged out account {AccountId} ({Username})", accountId, account.Username);
            }
            
            // Also revoke database session
            var activeSessions = await _db.Sessions
                .Where(s => s.AccountId == accountId && s.RevokedAt == null && s.ExpiresAt > DateTime.UtcNow)
                .ToListAsync();
            
            foreach (var session in activeSessions)
            {
                session.RevokedAt = DateTime.UtcNow;
            }
            
            await _db.SaveChangesAsync();
            
            Message = $"User {account.Username} has been logged out. {activeSessions.Count} session(s) revoked.";
        }
        catch (Exception ex)
        {
            // A failure in either Redis or the database is logged, and its exception text is shown
            // to the admin as an error.
            _logger.LogError(ex, "Failed to force logout account {AccountId}", accountId);
            Message = $"Error: {ex.Message}";
            IsError = true;
        }
        
        return RedirectToPage(new { id = accountId });
    }
}
