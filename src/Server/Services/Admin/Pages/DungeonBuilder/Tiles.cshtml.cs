/*
 * Lists tile templates for the admin dungeon builder with optional search, category and biome
 * filters, and offers a delete action. GET first loads the distinct non-null biomes across all
 * templates for the filter list, regardless of the other filters. It then narrows the template
 * query by each filter given and sorts by category, then name. GetCdnUrl turns stored asset paths
 * into full URLs for the listing.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DataServer.Data.Entities;

namespace Server.Services.Admin.Pages.DungeonBuilder;

public class TilesModel : AdminPageModel
{
    private readonly DataServer.Data.GameDbContext _db;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

    public List<TileTemplate> Tiles { get; set; } = new();
    public List<string> Biomes { get; set; } = new();
    
    public string? Search { get; set; }
    public int? CategoryFilter { get; set; }
    public string? BiomeFilter { get; set; }
    public string? Message { get; set; }
    public bool IsError { get; set; }

    public TilesModel(DataServer.Data.GameDbContext db, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _db = db;
        _config = config;
    }

    public async Task OnGetAsync(string? search, int? category, string? biome)
    {
        Search = search;
        CategoryFilter = category;
        BiomeFilter = biome;
        
        // Load unique biomes for filter
        Biomes = await _db.TileTemplates
            .Where(t => t.Biome != null)
            .Select(t => t.Biome!)
            .Distinct()
            .OrderBy(b => b)
            .ToListAsync();

        var query = _db.TileTemplates
            .Include(t => t.PrimaryTileDefinition)
            .ThenInclude(td => td!.TileMapSheet)
            .AsQueryable();

        // Search matches a substring of the name or of the tags when tags exist. All given filters
        // combine, so each template must pass every one.
        if (!string.IsNullOrEmpty(search))
            query = query.Where(t => t.Name.Contains(search) || (t.Tags != null && t.Tags.Contains(search)));
        if (category.HasValue)
            query = query.Where(t => t.Category == (TileTemplateCategory)category.Value);
        if (!string.IsNullOrEmpty(biome))
            query = query.Where(t => t.Biome == biome);

        Tiles = await query.OrderBy(t => t.Category).ThenBy(t => t.Name).ToListAsync();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        // An unknown id deletes nothing and still redirects back to the list.
        var tile = await _db.TileTemplates.FindAsync(id);
        if (tile != null)
        {
            _db.TileTemplates.Remove(tile);
            await _db.SaveChangesAsync();
            Message = $"Deleted tile template: {tile.Name}";
        }
        return RedirectToPage();
    }
    
    /// <summary>
    /// An empty path yields an empty string. Only a missing setting falls back to the default base,
    /// and the base is trimmed of trailing slashes and gets "/downloads" unless it already ends
    /// with that in any case.
    /// </summary>
    public string GetCdnUrl(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        
        var baseUrl = _config["Cdn:BaseUrl"]?.TrimEnd('/') ?? "https://assets.example";
        if (!baseUrl.EndsWith("/downloads", StringComparison.OrdinalIgnoreCase))
        {
            baseUrl += "/downloads";
        }
        
        // The path's leading slashes are stripped, so "/tiles/a.png" joins with exactly one slash.
        return $"{baseUrl}/{path.TrimStart('/')}";
    }
}
