/*
 * Lists dungeon mob definitions for an admin page, with optional text search, type and category
 * filters, and paging. It also deletes a mob together with its loot-table mappings. OnGetAsync
 * builds one filtered query, counts it for TotalCount and TotalPages, then loads a single page
 * ordered by Id. GetPageUrl builds page links that carry the current filters along.
 */
using DataServer.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Admin.Pages.Mobs
{
    public class IndexModel : AdminPageModel
    {
        private readonly GameDbContext _db;

        public List<DataServer.Data.Entities.DungeonMobDefinition> Mobs { get; set; } = new();
        
        [FromQuery(Name = "page")]
        public int CurrentPage { get; set; } = 1;

        public int PageSize { get; set; } = 20;

        public IndexModel(GameDbContext db)
        {
            _db = db;
        }

        [FromQuery(Name = "search")]
        public string? Search { get; set; }

        [FromQuery(Name = "type")]
        public DataServer.Data.Enums.MobType? TypeFilter { get; set; }

        [FromQuery(Name = "category")]
        public DataServer.Data.Enums.MobCategory? CategoryFilter { get; set; }

        public int TotalCount { get; set; }
        /// <summary>
        /// Rounds up so a partial page still counts; for example, 41 mobs at 20 per page gives
        /// 2.05, which becomes 3, while 0 mobs gives 0 pages.
        /// </summary>
        public int TotalPages => (int)Math.Ceiling(TotalCount / (double)PageSize);

        public string GetPageUrl(int page)
        {
            var parts = new List<string> { $"page={page}" };
            if (!string.IsNullOrEmpty(Search)) parts.Add("search=" + Uri.EscapeDataString(Search));
            // The enum value is written by its name, which model binding parses back into
            // TypeFilter.
            if (TypeFilter.HasValue) parts.Add($"type={TypeFilter}");
            if (CategoryFilter.HasValue) parts.Add($"category={CategoryFilter}");
            return "/admin/mobs?" + string.Join("&", parts);
        }

        public async Task OnGetAsync()
        {
            // Clamping keeps the Skip offset from going negative; a page past the end simply
            // yields an empty list.
            if (CurrentPage < 1) CurrentPage = 1;
            
            var query = _db.DungeonMobDefinitions.AsQueryable();

            if (!string.IsNullOrWhiteSpace(Search))
            {
                query = query.Where(m => m.Name.Contains(Search) || m.Description.Contains(Search));
            }

            if (TypeFilter.HasValue)
            {
                query = query.Where(m => m.Type == TypeFilter.Value);
            }

            if (CategoryFilter.HasValue)
            {
                query = query.Where(m => m.Category == CategoryFilter.Value);
            }

            // Counting before Skip and Take makes the total reflect every match, not just the
            // current page.
            TotalCount = await query.CountAsync();

            // Ordering by Id keeps pages stable, so page 3 skips exactly the first 40 rows.
            Mobs = await query
                .OrderBy(m => m.Id)
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .ToListAsync();
        }

        public async Task<IActionResult> OnPostDeleteAsync(int id)
        {
            var mob = await _db.DungeonMobDefinitions.FindAsync(id);
            // An unknown id changes nothing and still redirects.
            if (mob != null)
            {
                // The mappings are queued for removal alongside the mob, so both are deleted by
                // the same SaveChangesAsync call.
                var mappings = await _db.DungeonMobLootTables.Where(m => m.MobDefinitionId == id).ToListAsync();
                _db.DungeonMobLootTables.RemoveRange(mappings);

                _db.DungeonMobDefinitions.Remove(mob);
                await _db.SaveChangesAsync();
            }
            return RedirectToPage();
        }
    }
}
