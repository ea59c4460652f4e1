/*
 * Serves the admin form that creates or edits one loot table and adds or removes its entries. The
 * GET handler loads enabled item definitions for the picker. For an existing id it also loads the
 * table and its entries; with no id it prefills defaults. The save handler reloads the same lists
 * so it can re-render on error, reads the checkboxes from the raw form and checks the name. It
 * then either inserts and redirects to the new table's own edit page, or copies the editable
 * fields onto the stored row. Entry handlers write at once and redirect back, so the page is
 * always rebuilt by GET.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DataServer.Data;
using DataServer.Data.Entities;

namespace Server.Services.Admin.Pages.LootTables;

public class EditModel : AdminPageModel
{
    private readonly GameDbContext _db;
    public EditModel(GameDbContext db) => _db = db;

    [BindProperty]
    public DungeonLootTable LootTable { get; set; } = new();

    /// <summary>
    /// Id 0 marks a table that has not been saved yet, the same test the save handler uses to
    /// choose insert over update.
    /// </summary>
    public bool IsNew => LootTable.Id == 0;
    public List<DungeonLootTableEntry> Entries { get; set; } = new();
    public List<DungeonItemDefinition> AllItems { get; set; } = new();
    public string CdnBaseUrl { get; set; } = "https://assets.cdn.example";
    public string? Message { get; set; }
    public bool IsError { get; set; }

    // ── GET ───────────────────────────────────────────────────
    public async Task OnGetAsync(int? id)
    {
        // The variable replaces the built-in default only when it is set and non-empty; the save
        // handler repeats this because its Page() results render without passing through GET.
        var cdnUrl = Environment.GetEnvironmentVariable("CDN_BASE_URL");
        if (!string.IsNullOrEmpty(cdnUrl)) CdnBaseUrl = cdnUrl;

        AllItems = await _db.DungeonItemDefinitions
            .Where(i => i.IsEnabled)
            .OrderBy(i => i.Name)
            .ToListAsync();

        if (id.HasValue)
        {
            var table = await _db.DungeonLootTables
                .FirstOrDefaultAsync(t => t.Id == id.Value);
            // An unknown id leaves LootTable as a fresh object with Id 0 and without the defaults
            // below, so the page renders as a new table.
            if (table != null)
            {
                LootTable = table;
                // Descending on a bool puts guaranteed entries first, and within each group higher
                // drop chances come first.
                Entries = await _db.DungeonLootTableEntries
                    .Include(e => e.ItemDefinition)
                    .Where(e => e.LootTableId == id.Value)
                    .OrderByDescending(e => e.Guaranteed)
                    .ThenByDescending(e => e.DropChance)
                    .ToListAsync();
            }
        }
        else
        {
            // Default values for new table
            LootTable.IsEnabled = true;
            LootTable.MinTier = 1;
            LootTable.MaxTier = 99;
            LootTable.MinDrops = 1;
            LootTable.MaxDrops = 3;
            LootTable.DropChanceMultiplier = 1.0f;
        }
    }

    // ── POST (save) ───────────────────────────────────────────
    public async Task<IActionResult> OnPostAsync()
    {
        var cdnUrl = Environment.GetEnvironmentVariable("CDN_BASE_URL");
        if (!string.IsNullOrEmpty(cdnUrl)) CdnBaseUrl = cdnUrl;

        // The posted form only binds LootTable, so the picker and entry lists must be reloaded for
        // any Page() result below.
        AllItems = await _db.DungeonItemDefinitions
            .Where(i => i.IsEnabled)
            .OrderBy(i => i.Name)
            .ToListAsync();

        // This filters on the posted LootTable.Id, so for a new table it queries with Id 0.
        Entries = await _db.DungeonLootTableEntries
            .Include(e => e.ItemDefinition)
            .Where(e => e.LootTableId == LootTable.Id)
            .OrderByDescending(e => e.Guaranteed)
            .ThenByDescending(e => e.DropChance)
            .ToListAsync();

        // Manually read checkbox values (BindProperty doesn't handle unchecked checkboxes correctly)
        LootTable.IsEnabled      = Request.Form.ContainsKey("LootTable.IsEnabled");
        LootTable.GuaranteedDrop = Request.Form.ContainsKey("LootTable.GuaranteedDrop");
        // A blank description can bind as null, so it is stored as an empty string instead.
        LootTable.Description    ??= "";

        // Returns before any database write, so nothing is saved when the name is missing.
        if (string.IsNullOrWhiteSpace(LootTable.Name))
        {
            Message = "Name is required.";
            IsError = true;
            return Page();
        }

        try
        {
            if (LootTable.Id == 0)
            {
                _db.DungeonLootTables.Add(LootTable);
                await _db.SaveChangesAsync();
                Message = $"Loot table '{LootTable.Name}' created. Now add entries below.";
                // The Id filled in by SaveChangesAsync sends the browser to the edit page of the
                // new table, where entries can be added.
                return RedirectToPage("/LootTables/Edit", new { id = LootTable.Id });
            }
            else
            {
                // FindAsync returns a tracked row, so only the fields copied below change and
                // other columns keep their stored values.
                var existing = await _db.DungeonLootTables.FindAsync(LootTable.Id);
                if (existing == null)
                {
                    Message = "Loot table not found.";
                    IsError = true;
                    return Page();
                }

                existing.Name                = LootTable.Name;
                existing.Description         = LootTable.Description;
                existing.MinTier             = LootTable.MinTier;
                existing.MaxTier             = LootTable.MaxTier;
                existing.MinDrops            = LootTable.MinDrops;
                existing.MaxDrops            = LootTable.MaxDrops;
                existing.DropChanceMultiplier = LootTable.DropChanceMultiplier;
                existing.GuaranteedDrop      = LootTable.GuaranteedDrop;
                existing.IsEnabled           = LootTable.IsEnabled;

                await _db.SaveChangesAsync();
                // Re-renders from the stored row rather than from the posted object.
                LootTable = existing;

                Message = "Changes saved successfully.";
            }
        }
        catch (Exception ex)
        {
            // Any failure during the save re-renders the form with the posted values and the
            // exception text.
            Message = $"Error: {ex.Message}";
            IsError = true;
        }

        return Page();
    }

    // ── Entry handlers ────────────────────────────────────────
    public async Task<IActionResult> OnPostAddEntryAsync(
        int tableId, int itemId, float dropChance,
        int weight, int minQty, int maxQty, bool guaranteed)
    {
        var entry = new DungeonLootTableEntry
        {
            LootTableId      = tableId,
            ItemDefinitionId = itemId,
            DropChance       = dropChance,
            Weight           = weight,
            MinQuantity      = minQty,
            MaxQuantity      = maxQty,
            Guaranteed       = guaranteed
        };
        _db.DungeonLootTableEntries.Add(entry);
        await _db.SaveChangesAsync();
        // Redirecting lets GET reload the entries in their usual order.
        return RedirectToPage("/LootTables/Edit", new { id = tableId });
    }

    public async Task<IActionResult> OnPostDeleteEntryAsync(int entryId, int tableId)
    {
        // An unknown entry id is ignored, and the redirect uses the posted tableId rather than the
        // entry's own table.
        var entry = await _db.DungeonLootTableEntries.FindAsync(entryId);
        if (entry != null)
        {
            _db.DungeonLootTableEntries.Remove(entry);
            await _db.SaveChangesAsync();
        }
        return RedirectToPage("/LootTables/Edit", new { id = tableId });
    }
}
