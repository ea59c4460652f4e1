/*
 * Lists player accounts for an admin page, narrowed by query-string search text, role and ban
 * status, and shown newest first in pages of 25. OnGetAsync first counts active, banned and admin
 * accounts across the whole table, ignoring the filters. It then builds one filtered query that
 * feeds both TotalCount and the rows for the current page. GetPageUrl rebuilds a link that carries
 * the current filters, so moving between pages keeps them.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DataServer.Data;

namespace Server.Services.Admin.Pages.Players;

public class IndexModel : AdminPageModel
{
    private readonly GameDbContext _db;

    public IndexModel(GameDbContext db) => _db = db;

    [FromQuery(Name = "search")]
    public string? Search { get; set; }

    [FromQuery(Name = "page")]
    public int CurrentPage { get; set; } = 1;

    public int PageSize { get; set; } = 25;

    [FromQuery(Name = "role")]
    public AccountRole? RoleFilter { get; set; }

    [FromQuery(Name = "status")]
    public string? StatusFilter { get; set; }  // "active", "banned", or null =全部

    public int TotalCount { get; set; }
    /// <summary>
    /// With 51 matches, 51 / 25.0 = 2.04 rounds up to 3 pages, and zero matches gives 0 pages.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalCount / (double)PageSize);

    public int ActiveCount { get; set; }
    public int BannedCount { get; set; }
    public int AdminCount { get; set; }

    public List<Account> Accounts { get; set; } = new();

    public string? Message { get; set; }
    public bool IsError { get; set; }

    public string GetPageUrl(int page)
    {
        var parts = new List<string> { $"page={page}" };
        if (!string.IsNullOrEmpty(Search)) parts.Add("search=" + Uri.EscapeDataString(Search));
        if (RoleFilter.HasValue) parts.Add($"role={RoleFilter}");
        if (!string.IsNullOrEmpty(StatusFilter)) parts.Add("status=" + StatusFilter);
        var query = "?" + string.Join("&", parts);
        return $"/admin/players{query}";
    }

    public async Task OnGetAsync()
    {
        // A page below 1 is clamped so Skip never gets a negative offset; a page past TotalPages
        // just yields an empty list.
        if (CurrentPage < 1) CurrentPage = 1;

        // 统计
        ActiveCount = await _db.Set<Account>().CountAsync(a => !a.IsBanned && (a.BannedUntil == null || a.BannedUntil <= DateTime.UtcNow));
        // An account counts as banned when it is flagged or its BannedUntil is still in the
        // future; the active rule is the negation of this.
        BannedCount = await _db.Set<Account>().CountAsync(a => a.IsBanned || (a.BannedUntil != null && a.BannedUntil > DateTime.UtcNow));
        // Relies on enum order, so Admin and any higher role are counted.
        AdminCount = await _db.Set<Account>().CountAsync(a => a.Role >= AccountRole.Admin);

        var query = _db.Set<Account>().AsQueryable();

        if (!string.IsNullOrWhiteSpace(Search))
            query = query.Where(a => a.Username.Contains(Search) || (a.Email != null && a.Email.Contains(Search)));

        if (RoleFilter.HasValue)
            query = query.Where(a => a.Role == RoleFilter.Value);

        // Any other status value applies no status filter.
        if (StatusFilter == "banned")
            query = query.Where(a => a.IsBanned || (a.BannedUntil != null && a.BannedUntil > DateTime.UtcNow));
        else if (StatusFilter == "active")
            query = query.Where(a => !a.IsBanned && (a.BannedUntil == null || a.BannedUntil <= DateTime.UtcNow));

        // Counted before ordering and paging, so it covers every match.
        TotalCount = await query.CountAsync();

        // For page 3 this skips (3-1)*25 = 50 rows and takes the next 25.
        Accounts = await query
            .OrderByDescending(a => a.CreatedAt)
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync();
    }
}
