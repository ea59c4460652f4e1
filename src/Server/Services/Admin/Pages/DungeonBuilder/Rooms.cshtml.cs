/*
 * Shows a paged, filterable list of room templates for the admin, with a biome drop-down built
 * from stored data, and deletes a template by ID on POST.
 */
using DataServer.Data.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Admin.Pages.DungeonBuilder;

public class RoomsModel : AdminPageModel
{
    private readonly DataServer.Data.GameDbContext _db;

    public List<BuilderRoomTemplate> Rooms { get; set; } = new();
    /// <summary>
    /// Holds the distinct non-null biome names of every room template, regardless of the active
    /// filters.
    /// </summary>
    public List<string> Biomes { get; set; } = new();

    public int CurrentPage { get; set; } = 1;
    public int PageSize { get; set; } = 18;

    public RoomsModel(DataServer.Data.GameDbContext db)
    {
        _db = db;
    }

    public string? Search { get; set; }
    public int? TypeFilter { get; set; }
    public string? BiomeFilter { get; set; }
    public int TotalPages { get; set; }

    public string? Message { get; set; }
    public bool IsError { get; set; }

    public async Task OnGetAsync(string? search, int? type, string? biome, int page = 1)
    {
        Search = search;
        TypeFilter = type;
        BiomeFilter = biome;
        // Pages start at 1; zero or negative page numbers are raised to 1.
        CurrentPage = Math.Max(1, page);

        // Get unique biomes for filter
        Biomes = await _db.BuilderRoomTemplates
            .Where(r => r.Biome != null)
            .Select(r => r.Biome!)
            .Distinct()
            .OrderBy(b => b)
            .ToListAsync();

        var query = _db.BuilderRoomTemplates.AsQueryable();

        // Search matches a substring of the name or, when tags are present, of the tags text.
        if (!string.IsNullOrEmpty(search))
            query = query.Where(r => r.Name.Contains(search) || (r.Tags != null && r.Tags.Contains(search)));

        if (type.HasValue)
            query = query.Where(r => r.Type == (RoomType)type.Value);

        if (!string.IsNullOrEmpty(biome))
            query = query.Where(r => r.Biome == biome);

        var total = await query.CountAsync();
        // Counted before paging: 37 matches at 18 per page give 37 / 18.0 = 2.06, rounded up to 3
        // pages; no matches give 0.
        TotalPages = (int)Math.Ceiling(total / (double)PageSize);

        // Page 3 skips 36 rows and takes up to 18; a page past the end yields an empty list.
        Rooms = await query.OrderBy(r => r.Name)
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        var room = await _db.BuilderRoomTemplates.FindAsync(id);
        if (room != null)
        {
            _db.BuilderRoomTemplates.Remove(room);
            await _db.SaveChangesAsync();
            Message = $"Deleted room template: {room.Name}";
        }
        return RedirectToPage();
    }
}
