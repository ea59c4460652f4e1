/*
 * Admin Razor page for listing and editing damage resistance types stored through GameDbContext.
 * GET loads the enabled types, ordered by sort order and then by display name. Each POST handler
 * changes rows, sets a status in Message and IsError, and redirects back to the page, so the next
 * GET shows the fresh list with that status. Deleting disables a row rather than removing it, so
 * the row leaves the list but keeps its key.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using DataServer.Data;
using DataServer.Data.Entities;

namespace Server.Services.Admin.Pages.Resistances;

public class IndexModel : AdminPageModel
{
    private readonly GameDbContext _db;

    public List<DamageResistanceType> Types { get; set; } = new();

    public IndexModel(GameDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// TempData keeps Message and IsError across the redirect until the next request reads them. A
    /// successful create leaves IsError at its default of false.
    /// </summary>
    [TempData]
    public string? Message { get; set; }
    
    [TempData]
    public bool IsError { get; set; }

    public async Task OnGetAsync()
    {
        Types = await _db.DamageResistanceTypes
            .Where(t => t.IsEnabled)
            .OrderBy(t => t.SortOrder)
            .ThenBy(t => t.DisplayName)
            .ToListAsync();
    }

    public async Task<IActionResult> OnPostCreateAsync(string key, string displayName, string? description, string? color, int sortOrder)
    {
        // Normalizes the key, so "  Fire Damage " becomes "fire_damage". Only spaces become
        // underscores. A null key becomes empty and fails the check below.
        key = key?.Trim().ToLower().Replace(" ", "_") ?? "";
        
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(displayName))
        {
            Message = "Key and Display Name are required.";
            IsError = true;
            return RedirectToPage();
        }

        // Check for duplicate key
        var existing = await _db.DamageResistanceTypes.FirstOrDefaultAsync(t => t.Key.ToLower() == key.ToLower());
        // The lookup compares keys case-insensitively and also matches disabled rows, so a key
        // that was soft-deleted cannot be created again.
        if (existing != null)
        {
            Message = $"A resistance type with key '{key}' already exists.";
            IsError = true;
            return RedirectToPage();
        }

        // When no description is given it is stored empty, and when no color is given a gray
        // fallback is used.
        var type = new DamageResistanceType
        {
            Key = key,
            DisplayName = displayName,
            Description = description ?? "",
            Color = color ?? "#888888",
            SortOrder = sortOrder,
            IsEnabled = true
        };
        
        _db.DamageResistanceTypes.Add(type);
        await _db.SaveChangesAsync();

        Message = $"Resistance type '{displayName}' created.";
        return RedirectToPage();
    }

    /// <summary>
    /// The key is never changed here and IsEnabled is not checked, so any row, including a disabled
    /// one, can be edited by its id. Unlike create, this handler does not check displayName.
    /// </summary>
    public async Task<IActionResult> OnPostUpdateAsync(int id, string displayName, string? description, string? color, int sortOrder)
    {
        var type = await _db.DamageResistanceTypes.FindAsync(id);
        if (type == null)
        {
            Message = "Resistance type not found.";
            IsError = true;
            return RedirectToPage();
        }

        type.DisplayName = displayName;
        type.Description = description ?? "";
        type.Color = color ?? "#888888";
        type.SortOrder = sortOrder;
        
        await _db.SaveChangesAsync();

        Message = $"Resistance type '{displayName}' updated.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        var type = await _db.DamageResistanceTypes.FindAsync(id);
        // An unknown id redirects with no message at all.
        if (type != null)
        {
            type.IsEnabled = false; // Soft delete
            await _db.SaveChangesAsync();
            Message = $"Resistance type '{type.DisplayName}' deleted.";
        }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostSeedDefaultsAsync()
    {
        // Add default resistance types if they don't exist
        var defaults = new[]
        {
            new DamageResistanceType { Key = "physical", DisplayName = "Physical", Color = "#a0a0a0", SortOrder = 0 },
            new DamageResistanceType { Key = "fire", DisplayName = "Fire", Color = "#ff4400", SortOrder = 10 },
            new DamageResistanceType { Key = "ice", DisplayName = "Ice", Color = "#00aaff", SortOrder = 20 },
            new DamageResistanceType { Key = "lightning", DisplayName = "Lightning", Color = "#ffff00", SortOrder = 30 },
            new DamageResistanceType { Key = "poison", DisplayName = "Poison", Color = "#00ff44", SortOrder = 40 },
            new DamageResistanceType { Key = "holy", DisplayName = "Holy", Color = "#ffffaa", SortOrder = 50 },
            new DamageResistanceType { Key = "dark", DisplayName = "Dark", Color = "#8800aa", SortOrder = 60 },
            new DamageResistanceType { Key = "wind", DisplayName = "Wind", Color = "#88ffaa", SortOrder = 70 }
        };

        // A default is added only when no row has the same key. An existing row, even a disabled
        // one, is left as it is.
        foreach (var def in defaults)
        {
            var existing = await _db.DamageResistanceTypes.FirstOrDefaultAsync(t => t.Key == def.Key);
            if (existing == null)
            {
                _db.DamageResistanceTypes.Add(def);
            }
        }

        // One save commits all the added defaults together. The message below is shown even when
        // nothing was added.
        await _db.SaveChangesAsync();

        Message = "Default resistance types seeded.";
        return RedirectToPage();
    }
}
