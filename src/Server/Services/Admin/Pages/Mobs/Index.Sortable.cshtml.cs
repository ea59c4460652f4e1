/*
 * Lists mob definitions one page at a time, with an optional name search, type and category
 * filters, and a sortable column, and deletes a mob only when no spawn list references it. The GET
 * handler builds one query by applying the filters, then ordering, then paging. The delete handler
 * reports its outcome through TempData and redirects back to the list.
 */
using System.Linq.Expressions;
using DataServer.Data;
using DataServer.Data.Entities;
using DataServer.Data.Enums;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Admin.Pages.Mobs;

/// <summary>
/// Mobs listing page - manage mob definitions.
/// </summary>
public partial class IndexModel(GameDbContext dbContext) : PageModel
{
    /// <summary>
    /// Holds only the rows of the current page, not the whole filtered set.
    /// </summary>
    public List<DungeonMobDefinition> Mobs { get; set; } = [];
    public int CurrentPage { get; set; } = 1;
    public int TotalPages { get; set; }
    public int TotalCount { get; set; }
    /// <summary>
    /// Drives both the Skip/Take window and the TotalPages calculation.
    /// </summary>
    public int PageSize { get; set; } = 20;
    public string? Search { get; set; }
    public MobType? TypeFilter { get; set; }
    public MobCategory? CategoryFilter { get; set; }

    // Order by expressions mapping column names to expressions
    private static readonly Dictionary<string, Expression<Func<DungeonMobDefinition, object?>>> OrderByExpressions = new()
    {
        { "Id", m => m.Id },
        { "Name", m => m.Name },
        { "Type", m => (object)m.Type },
        { "Category", m => (object)m.Category },
        { "HP", m => m.BaseHealth }
    };

    public async Task<IActionResult> OnGetAsync(int? page, string? search, MobType? type, MobCategory? category, string? sort, string? dir)
    {
        // When a result comes back, the handler returns it at once and runs no query.
        var (redirect, finalSort, finalDir) = ApplyListDefaults(page, sort, dir, "Id");
        if (redirect != null) return redirect;

        CurrentPage = page ?? 1;
        Search = search;
        TypeFilter = type;
        CategoryFilter = category;

        var query = dbContext.DungeonMobDefinitions.AsQueryable();

        // The filters are ANDed together, and a search of only whitespace is ignored.
        if (!string.IsNullOrWhiteSpace(search))
            query = query.Where(m => m.Name.Contains(search));
        if (type != null)
            query = query.Where(m => m.Type == type);
        if (category != null)
            query = query.Where(m => m.Category == category);

        // Apply ordering using expressions
        query = OrderByExpressions.TryGetValue(finalSort, out var orderExpr)
            ? ApplyOrder(query, orderExpr, finalDir)
            : ApplyOrder(query, OrderByExpressions["Id"], finalDir);

        // The count is taken on the filtered query before paging, so 45 matches gives ceil(45 /
        // 20.0) = 3 pages.
        TotalCount = await query.CountAsync();
        TotalPages = (int)Math.Ceiling(TotalCount / (double)PageSize);

        // Page 3 skips (3 - 1) * 20 = 40 rows and takes the remaining 5.
        Mobs = await query
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync();

        return Page();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        var mob = await dbContext.DungeonMobDefinitions.FindAsync(id);
        if (mob == null)
        {
            TempData["Error"] = "Mob not found";
            return RedirectToPage();
        }

        // Check if this mob is used in any spawn templates
        var inUse = await dbContext.MobSpawnLists.AnyAsync(stm => stm.MobId == id);
        // If any spawn list row references this mob id, the mob is kept.
        if (inUse)
        {
            TempData["Error"] = "Cannot delete - this mob is used in spawn templates";
            return RedirectToPage();
        }

        dbContext.DungeonMobDefinitions.Remove(mob);
        await dbContext.SaveChangesAsync();

        // TempData outlives the redirect, and mob.Name can still be read from the in-memory entity
        // after it is removed.
        TempData["Success"] = $"Mob '{mob.Name}' deleted";
        return RedirectToPage();
    }
}
