/*
 * Exposes an HTTP admin API for refreshing the recipe cache, looking up and paging accounts,
 * changing roles, banning and unbanning accounts, and bootstrapping the first SuperAdmin. Every
 * endpoint except bootstrap first calls ValidateAdminAsync with a minimum role and returns 401
 * with the service's error when it fails. The authenticated caller returned by that check then
 * drives the rank rules that decide whom they may change. Account changes are made on tracked
 * entities from the shared GameDbContext and written with a single SaveChangesAsync per request.
 * Responses are anonymous objects or AdminAccountDto projections, so entity fields are not
 * serialized directly.
 */
using DataServer.Data;
using Server.Game.Dungeon;
using Server.Services.Auth;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Server.Api
{
    /// <summary>
    /// 관리자 API 컨트롤러
    /// </summary>
    [ApiController]
    [Route("api/admin")]
    public class AdminController : ControllerBase
    {
        private readonly GameDbContext _db;
        private readonly IAdminAuthService _adminAuth;
        /// <summary>
        /// Optional dependency; when no CraftingHandler is supplied, RefreshCache still succeeds
        /// but reports nothing refreshed.
        /// </summary>
        private readonly CraftingHandler? _craftingHandler;

        /// <summary>
        /// The null default lets the controller be built when no CraftingHandler is available to
        /// inject.
        /// </summary>
        public AdminController(GameDbContext db, IAdminAuthService adminAuth, CraftingHandler? craftingHandler = null)
        {
            _db = db;
            _adminAuth = adminAuth;
            _craftingHandler = craftingHandler;
        }

        // ============================================
        // 캐시 관리
        // ============================================

        /// <summary>
        /// 서버 캐시 리프레시 (admin 권한 필요)
        /// </summary>
        [HttpPost("cache/refresh")]
        public async Task<IActionResult> RefreshCache([FromQuery] string? type = null)
        {
            var auth = await ValidateAdminAsync(AccountRole.Admin);
            if (!auth.IsAuthorized)
                return Unauthorized(new { error = auth.Error });

            var refreshed = new List<string>();

            // A missing type refreshes every known cache, while any value other than "recipes" (in
            // any letter case) matches nothing and returns an empty refreshed list with 200.
            if (type == null || type.Equals("recipes", StringComparison.OrdinalIgnoreCase))
            {
                if (_craftingHandler != null)
                {
                    await _craftingHandler.RefreshRecipeCacheAsync();
                    refreshed.Add("recipes");
                }
            }

            // The refreshed list tells the caller which caches actually ran, so an empty list
            // means no refresh happened.
            return Ok(new { message = "Cache refreshed", refreshed, timestamp = DateTime.UtcNow });
        }

        // ============================================
        // 계정 관리
        // ============================================

        /// <summary>
        /// 계정 조회
        /// </summary>
        [HttpGet("accounts/{accountId}")]
        public async Task<IActionResult> GetAccount(ulong accountId)
        {
            var auth = await ValidateAdminAsync(AccountRole.Moderator);
            if (!auth.IsAuthorized)
                return Unauthorized(new { error = auth.Error });

            // Projecting in the query selects only the DTO columns, and the enum role is turned
            // into its name for the response.
            var account = await _db.Accounts
                .Where(a => a.Id == accountId)
                .Select(a => new AdminAccountDto
                {
                    Id = a.Id,
                    Username = a.Username,
                    Email = a.Email,
                    Role = a.Role.ToString(),
                    IsBanned = a.IsBanned,
                    BannedUntil = a.BannedUntil,
                    CreatedAt = a.CreatedAt,
                    UpdatedAt = a.UpdatedAt
                })
                .FirstOrDefaultAsync();

            if (account == null)
                return NotFound(new { error = "Account not found" });

            return Ok(account);
        }

        /// <summary>
        /// 계정 목록 조회 (페이징)
        /// </summary>
        [HttpGet("accounts")]
        public async Task<IActionResult> SearchAccounts(
            [FromQuery] string? username = null,
            [FromQuery] string? email = null,
            [FromQuery] AccountRole? role = null,
            [FromQuery] bool? isBanned = null,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 20)
        {
            var auth = await ValidateAdminAsync(AccountRole.Moderator);
            if (!auth.IsAuthorized)
                return Unauthorized(new { error = auth.Error });

            // Keeps paging within range: pageSize 0 becomes 1, 500 becomes 100, and page 0 or
            // below becomes 1.
            pageSize = Math.Clamp(pageSize, 1, 100);
            page = Math.Max(1, page);

            var query = _db.Accounts.AsQueryable();

            // Filters combine with AND; username and email are substring matches, and email skips
            // accounts with no email.
            if (!string.IsNullOrWhiteSpace(username))
                query = query.Where(a => a.Username.Contains(username));

            if (!string.IsNullOrWhiteSpace(email))
                query = query.Where(a => a.Email != null && a.Email.Contains(email));

            if (role.HasValue)
                query = query.Where(a => a.Role == role.Value);

            if (isBanned.HasValue)
                query = query.Where(a => a.IsBanned == isBanned.Value);

            // The count runs on the filtered query before paging, so totalCount covers all
            // matching accounts, not just this page.
            var totalCount = await query.CountAsync();

            // Newest accounts come first; with pageSize 20, page 3 skips 40 rows and takes up to
            // 20.
            var accounts = await query
                .OrderByDescending(a => a.CreatedAt)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(a => new AdminAccountDto
                {
                    Id = a.Id,
                    Username = a.Username,
                    Email = a.Email,
                    Role = a.Role.ToString(),
                    IsBanned = a.IsBanned,
                    BannedUntil = a.BannedUntil,
                    CreatedAt = a.CreatedAt,
                    UpdatedAt = a.UpdatedAt
                })
                .ToListAsync();

            // totalPages rounds up, e.g. 45 matches at pageSize 20 gives 3 pages, and zero matches
            // gives 0.
            return Ok(new
            {
                accounts,
                page,
                pageSize,
                totalCount,
                totalPages = (int)Math.Ceiling(totalCount / (double)pageSize)
            });
        }

        /// <summary>
        /// 계정 역할 변경 (Admin 권한 필요)
        /// </summary>
        [HttpPost("accounts/{accountId}/role")]
        public async Task<IActionResult> SetRole(ulong accountId, [FromBody] SetRoleRequest request)
        {
            var auth = await ValidateAdminAsync(AccountRole.Admin);
            if (!auth.IsAuthorized)
                return Unauthorized(new { error = auth.Error });

            // The target is loaded before the role name is parsed, so an unknown account returns
            // 404 even when the role text is invalid.
            var targetAccount = await _db.Accounts.FindAsync(accountId);
            if (targetAccount == null)
                return NotFound(new { error = "Account not found" });

            // 역할 파싱
            if (!Enum.TryParse<AccountRole>(request.Role, true, out var newRole))
                return BadRequest(new { error = "Invalid role" });

            // 권한 검증: 자기 자신과 같거나 높은 역할 부여 불가
            var caller = auth.Account!;
            // Self-changes are refused for every caller, SuperAdmin included, before any rank
            // comparison.
            if (caller.Id == accountId)
                return BadRequest(new { error = "Cannot modify your own role" });

            // Roles are compared by their enum order, so a caller who is not a SuperAdmin can only
            // assign roles ranked below their own.
            if (newRole >= caller.Role && !caller.IsSuperAdmin)
                return BadRequest(new { error = "Cannot promote to your level or above" });

            // A caller who is not a SuperAdmin also cannot change anyone ranked at or above
            // themselves, whatever the new role is.
            if (targetAccount.Role >= caller.Role && !caller.IsSuperAdmin)
                return BadRequest(new { error = "Cannot modify someone at your level or above" });

            // SuperAdmin만 SuperAdmin 또는 Admin 역할 부여 가능
            if (newRole >= AccountRole.Admin && !caller.IsSuperAdmin)
                return BadRequest(new { error = "Only SuperAdmin can grant Admin privileges" });

            // The old role is kept only so the response can report the change.
            var oldRole = targetAccount.Role;
            targetAccount.Role = newRole;
            await _db.SaveChangesAsync();

            return Ok(new
            {
                message = "Role updated",
                accountId,
                oldRole = oldRole.ToString(),
                newRole = newRole.ToString()
            });
        }

        /// <summary>
        /// 계정 밴
        /// </summary>
        [HttpPost("accounts/{accountId}/ban")]
        public async Task<IActionResult> BanAccount(ulong accountId, [FromBody] BanRequest request)
        {
            var auth = await ValidateAdminAsync(AccountRole.Moderator);
            if (!auth.IsAuthorized)
                return Unauthorized(new { error = auth.Error });

            var targetAccount = await _db.Accounts.FindAsync(accountId);
            if (targetAccount == null)
                return NotFound(new { error = "Account not found" });

            // 자기보다 낮은 역할만 밴 가능
            var caller = auth.Account!;
            // Rank is checked before self-ban, so a caller targeting themselves gets the rank
            // error, because their role equals their own.
            if (targetAccount.Role >= caller.Role)
                return BadRequest(new { error = "Cannot ban someone at your level or above" });

            // 자기 자신 밴 불가
            if (caller.Id == accountId)
                return BadRequest(new { error = "Cannot ban yourself" });

            targetAccount.IsBanned = true;
            // A duration sets an expiry from now in UTC, e.g. 7 days gives now plus 7 days; no
            // duration leaves BannedUntil null, which the response reports as permanent.
            targetAccount.BannedUntil = request.Duration.HasValue
                ? DateTime.UtcNow.Add(request.Duration.Value)
                : null;

            // 해당 계정의 모든 세션 무효화
            var sessions = await _db.Sessions
                .Where(s => s.AccountId == accountId && s.RevokedAt == null)
                .ToListAsync();

            // Only sessions not yet revoked are marked, so the reported sessionsRevoked count
            // excludes sessions revoked earlier.
            foreach (var session in sessions)
            {
                session.RevokedAt = DateTime.UtcNow;
            }

            // One save writes the ban flags and all session revocations together.
            await _db.SaveChangesAsync();

            return Ok(new
            {
                message = "Account banned",
                accountId,
                bannedUntil = targetAccount.BannedUntil,
                permanent = targetAccount.BannedUntil == null,
                reason = request.Reason,
                sessionsRevoked = sessions.Count
            });
        }

        /// <summary>
        /// 계정 밴 해제
        /// </summary>
        [HttpPost("accounts/{accountId}/unban")]
        public async Task<IActionResult> UnbanAccount(ulong accountId)
        {
            var auth = await ValidateAdminAsync(AccountRole.Moderator);
            if (!auth.IsAuthorized)
                return Unauthorized(new { error = auth.Error });

            var targetAccount = await _db.Accounts.FindAsync(accountId);
            if (targetAccount == null)
                return NotFound(new { error = "Account not found" });

            // 자기보다 낮은 역할만 밴 해제 가능
            var caller = auth.Account!;
            // Uses the same rank rule as banning, so accounts at or above the caller's rank cannot
            // be unbanned by them.
            if (targetAccount.Role >= caller.Role)
                return BadRequest(new { error = "Cannot unban someone at your level or above" });

            if (!targetAccount.IsBanned)
                return BadRequest(new { error = "Account is not banned" });

            // Clearing BannedUntil as well as the flag leaves no leftover expiry on the account.
            targetAccount.IsBanned = false;
            targetAccount.BannedUntil = null;
            await _db.SaveChangesAsync();

            return Ok(new
            {
                message = "Account unbanned",
                accountId
            });
        }

        // ============================================
        // Admin 정보
        // ============================================

        /// <summary>
        /// 현재 관리자 프로필 조회
        /// </summary>
        [HttpGet("me")]
        public async Task<IActionResult> GetMyProfile()
        {
            var auth = await ValidateAdminAsync(AccountRole.Moderator);
            if (!auth.IsAuthorized)
                return Unauthorized(new { error = auth.Error });

            var account = auth.Account!;
            // The permission list comes from the caller's role alone, via GetPermissionsForRole.
            return Ok(new
            {
                id = account.Id,
                username = account.Username,
                email = account.Email,
                role = account.Role.ToString(),
                permissions = GetPermissionsForRole(account.Role)
            });
        }

        /// <summary>
        /// SuperAdmin 부트스트랩
        /// 환경 변수 BOOTSTRAP_ADMIN_KEY가 설정되어 있어야 함
        /// </summary>
        [HttpPost("bootstrap")]
        public async Task<IActionResult> BootstrapAdmin([FromBody] BootstrapRequest request)
        {
            // 이미 Admin 이상 계정이 있으면 거부
            var hasAdmin = await _db.Accounts.AnyAsync(a => a.Role >= AccountRole.Admin);
            // Once any account is Admin or higher, this endpoint is closed and roles must change
            // through SetRole.
            if (hasAdmin)
                return BadRequest(new { error = "Admin accounts already exist. Use normal promotion flow." });
            
            // 부트스트랩 키 검증 (환경 변수에서 읽기)
            var bootstrapKey = Environment.GetEnvironmentVariable("BOOTSTRAP_ADMIN_KEY");
            // An unset or empty environment variable disables bootstrap entirely, whatever key the
            // request sends.
            if (string.IsNullOrEmpty(bootstrapKey))
                return BadRequest(new { error = "Bootstrap key not configured on server" });
            
            if (request.BootstrapKey != bootstrapKey)
                return Unauthorized(new { error = "Invalid bootstrap key" });
            
            // The account is found by exact username and must already exist; bootstrap promotes an
            // account and never creates one.
            var account = await _db.Accounts.FirstOrDefaultAsync(a => a.Username == request.Username);
            if (account == null)
                return NotFound(new { error = "Account not found" });
            
            // Grants the top role directly and skips the rank checks that SetRole applies.
            account.Role = AccountRole.SuperAdmin;
            await _db.SaveChangesAsync();
            
            return Ok(new { 
                message = "SuperAdmin created successfully", 
                accountId = account.Id,
                username = account.Username
            });
        }

        // ============================================
        // 헬퍼 메서드
        // ============================================

        private async Task<AdminAuthResult> ValidateAdminAsync(AccountRole requiredRole)
        {
            // Only the first Authorization header value is used; with no header, the token passed
            // on is null.
            var authHeader = Request.Headers["Authorization"].FirstOrDefault();
            var token = authHeader?.Replace("Bearer ", "");

            // The service decides validity and the minimum role, and returns the caller's account
            // that later rank checks depend on.
            return await _adminAuth.ValidateAsync(token, requiredRole);
        }

        private static string[] GetPermissionsForRole(AccountRole role)
        {
            // Roles not listed here, such as an ordinary account, get an empty permission list.
            return role switch
            {
                AccountRole.SuperAdmin => new[] { "all", "manage_admins", "manage_items", "manage_accounts", "ban", "view_reports" },
                AccountRole.Admin => new[] { "manage_items", "manage_accounts", "ban", "view_reports" },
                AccountRole.Moderator => new[] { "ban", "view_reports", "view_accounts" },
                AccountRole.Vip => new[] { "vip_features" },
                _ => Array.Empty<string>()
            };
        }
    }

    // ============================================
    // DTOs
    // ============================================

    /// <summary>
    /// 관리자용 계정 정보 DTO
    /// </summary>
    public class AdminAccountDto
    {
        public ulong Id { get; set; }
        public string Username { get; set; } = "";
        public string? Email { get; set; }
        /// <summary>
        /// Holds the role enum's name as text, as set by the projections in GetAccount and
        /// SearchAccounts.
        /// </summary>
        public string Role { get; set; } = "";
        public bool IsBanned { get; set; }
        public DateTime? BannedUntil { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// The role arrives as text and is parsed case-insensitively into the role enum by SetRole;
    /// unknown names give 400.
    /// </summary>
    public class SetRoleRequest
    {
        public string Role { get; set; } = "";
    }

    public class BanRequest
    {
        public TimeSpan? Duration { get; set; }  // null = permanent
        /// <summary>
        /// Echoed back in the ban response but not written to the account by BanAccount.
        /// </summary>
        public string? Reason { get; set; }
    }

    /// <summary>
    /// SuperAdmin 부트스트랩 요청
    /// 보안: 환경 변수 BOOTSTRAP_ADMIN_KEY 필요
    /// </summary>
    public class BootstrapRequest
    {
        /// <summary>
        /// Compared for an exact match against stored usernames.
        /// </summary>
        public string Username { get; set; } = "";
        public string BootstrapKey { get; set; } = "";
    }
}
