/*
 * Lists every dungeon palette by name for the admin page, and on POST deletes one by ID and
 * redirects to a fresh GET of the list.
 */
using DataServer.Data.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Admin.Pages.DungeonBuilder;

public class PalettesModel : AdminPageModel
{
    private readonly DataServer.Data.GameDbContext _db;

    public List<DungeonPalette> Palettes { get; set; } = new();

    public PalettesModel(DataServer.Data.GameDbContext db)
    {
        _db = db;
    }

    public string? Message { get; set; }
    public bool IsError { get; set; }

    public async Task OnGetAsync()
    {
        Palettes = await _db.DungeonPalettes.OrderBy(p => p.Name).ToListAsync();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        var palette = await _db.DungeonPalettes.FindAsync(id);
        // An ID with no matching palette is ignored and the page still redirects.
        if (palette != null)
        {
            _db.DungeonPalettes.Remove(palette);
            await _db.SaveChangesAsync();
            Message = $"Deleted palette: {palette.Name}";
        }
        // The redirect reloads the list through OnGetAsync, so a removed palette no longer shows.
        return RedirectToPage();
    }
}
