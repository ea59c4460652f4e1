/*
 * Lists object templates one page at a time with optional text, type and biome filters, and
 * deletes single templates by id. OnGetAsync adds each given filter to one query, counts the
 * matches for the pager, then reads the requested page sorted by name.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;

namespace Server.Services.Admin.Pages.DungeonBuilder;

public class ObjectsModel : AdminPageModel
{
    private readonly GameDbContext _db;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

    public List<ObjectTemplate> Objects { get; set; } = new();
    public List<string> Biomes { get; set; } = new();

    public ObjectsModel(GameDbContext db, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _db = db;
        _config = config;
    }

    public string? Search { get; set; }
    public int? TypeFilter { get; set; }
    public string? BiomeFilter { get; set; }
    public int CurrentPage { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public int TotalPages { get; set; }
    public string? Message { get; set; }
    public bool IsError { get; set; }

    public async Task OnGetAsync(string? search, int? type, string? biome, int page = 1)
    {
        Search = search;
        TypeFilter = type;
        BiomeFilter = biome;
        // Page numbers below 1 are raised to 1. A page past the last one returns an empty list.
        CurrentPage = Math.Max(1, page);

        // The biome choices come from every template, not only the filtered ones, so the dropdown
        // stays the same while filtering.
        Biomes = await _db.ObjectTemplates
            .Where(o => o.Biome != null)
            .Select(o => o.Biome!)
            .Distinct()
            .OrderBy(b => b)
            .ToListAsync();

        // An empty filter value adds no condition. The search matches a substring of the name or
        // of the tags text, and the type number is cast to ObjectTemplateType.
        var query = _db.ObjectTemplates.Include(o => o.SpriteSheet).AsQueryable();

        if (!string.IsNullOrEmpty(search))
            query = query.Where(o => o.Name.Contains(search) || (o.Tags != null && o.Tags.Contains(search)));

        if (type.HasValue)
            query = query.Where(o => o.Type == (ObjectTemplateType)type.Value);

        if (!string.IsNullOrEmpty(biome))
            query = query.Where(o => o.Biome == biome);

        var total = await query.CountAsync();
        // For example, 41 matches at 20 per page give 3 pages, and no matches give 0 pages.
        TotalPages = (int)Math.Ceiling(total / (double)PageSize);

        Objects = await query.OrderBy(o => o.Name)
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        var obj = await _db.ObjectTemplates.FindAsync(id);
        if (obj != null)
        {
            _db.ObjectTemplates.Remove(obj);
            await _db.SaveChangesAsync();
            Message = "Deleted object template: " + obj.Name;
        }
        return RedirectToPage();
    }

    /// <summary>
    /// Without Cdn:BaseUrl the base is empty and the result is a relative "/downloads/..." path.
    /// Unlike the edit page, there is no default host here.
    /// </summary>
    public string GetCdnUrl(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        var baseUrl = _config["Cdn:BaseUrl"]?.TrimEnd('/') ?? "";
        if (!baseUrl.EndsWith("/downloads")) 
        {
            baseUrl += "/downloads";
        }
        return baseUrl + "/" + path.TrimStart('/');
    }
}
