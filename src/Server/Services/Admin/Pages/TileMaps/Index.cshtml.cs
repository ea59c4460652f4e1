/*
 * Serves the admin listing of all tile map sheets, sorted by name and loaded with their tiles,
 * plus a handler that deletes a sheet by id. Here the CDN base URL is taken from configuration
 * as-is, without the "/downloads" normalization the edit page applies.
 */
using DataServer.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using DataServer.Data.Entities;

namespace Server.Services.Admin.Pages.TileMaps;

public class IndexModel : AdminPageModel
{
    private readonly GameDbContext _db;
    private readonly IConfiguration _config;
    public List<TileMapSheet> Sheets { get; set; } = new();
    public string CdnBaseUrl { get; set; } = "";

    public IndexModel(GameDbContext db, IConfiguration config)
    {
        _db = db;
        _config = config;
    }

    public async Task OnGetAsync()
    {
        CdnBaseUrl = _config["Cdn:BaseUrl"] ?? "https://assets.example";
        Sheets = await _db.TileMapSheets
            .Include(s => s.Tiles)
            .OrderBy(s => s.Name)
            .ToListAsync();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        // An unknown id is ignored, and the redirect reloads the list in both cases.
        var sheet = await _db.TileMapSheets.FindAsync(id);
        if (sheet != null)
        {
            _db.TileMapSheets.Remove(sheet);
            await _db.SaveChangesAsync();
        }
        return RedirectToPage();
    }
}
