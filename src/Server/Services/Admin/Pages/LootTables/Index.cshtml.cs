/*
 * Lists loot tables with their entries, optionally filtered by a term found in the name or
 * description, and deletes a table along with its entries.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DataServer.Data;
using DataServer.Data.Entities;

namespace Server.Services.Admin.Pages.LootTables;

public class IndexModel : AdminPageModel
{
    private readonly GameDbContext _db;
    public IndexModel(GameDbContext db) => _db = db;

    public List<DungeonLootTable> LootTables { get; set; } = new();
    public string? Search { get; set; }

    public async Task OnGetAsync(string? search)
    {
        Search = search;
        var query = _db.DungeonLootTables.Include(t => t.Entries).AsQueryable();

        // A null, empty or whitespace-only term lists every table.
        if (!string.IsNullOrWhiteSpace(search))
            query = query.Where(t => t.Name.Contains(search) || t.Description.Contains(search));

        LootTables = await query.OrderBy(t => t.Id).ToListAsync();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        var table = await _db.DungeonLootTables
            .Include(t => t.Entries)
            .FirstOrDefaultAsync(t => t.Id == id);
        if (table != null)
        {
            // Entries are removed explicitly with their table, and both removals go through a
            // single SaveChangesAsync.
            _db.DungeonLootTableEntries.RemoveRange(table.Entries);
            _db.DungeonLootTables.Remove(table);
            await _db.SaveChangesAsync();
        }
        // The redirect carries no search term, so the list returns unfiltered.
        return RedirectToPage();
    }
}
