/*
 * Gathers the dungeon builder dashboard data: a count of each of the four template kinds and a
 * short list of the most recently updated items across them. OnGetAsync runs every query in turn
 * on the one injected context, then merges the per-kind results in memory into RecentItems for the
 * page to show.
 */
using Microsoft.EntityFrameworkCore;
using DataServer.Data;

namespace Server.Services.Admin.Pages.DungeonBuilder;

public class IndexModel : AdminPageModel
{
    private readonly GameDbContext _db;

    public List<RecentItem> RecentItems { get; set; } = new();

    public IndexModel(GameDbContext db)
    {
        _db = db;
    }

    public int TileTemplateCount { get; set; }
    public int ObjectTemplateCount { get; set; }
    public int RoomTemplateCount { get; set; }
    public int PaletteCount { get; set; }
    public string? Message { get; set; }
    public bool IsError { get; set; }

    /// <summary>
    /// Each query is awaited before the next starts, because one EF Core context runs only one
    /// operation at a time.
    /// </summary>
    public async Task OnGetAsync()
    {
        TileTemplateCount = await _db.TileTemplates.CountAsync();
        ObjectTemplateCount = await _db.ObjectTemplates.CountAsync();
        RoomTemplateCount = await _db.BuilderRoomTemplates.CountAsync();
        PaletteCount = await _db.DungeonPalettes.CountAsync();

        // Each kind is projected into RecentItem inside the query, with an edit link built from
        // the row's Id, so only the listed columns are read.
        var recentTiles = await _db.TileTemplates
            .OrderByDescending(t => t.UpdatedAt)
            .Take(3)
            .Select(t => new RecentItem
            {
                Type = "Tile",
                Name = t.Name,
                Biome = t.Biome,
                UpdatedAt = t.UpdatedAt,
                EditUrl = $"/admin/dungeonbuilder/tiles/edit?id={t.Id}"
            })
            .ToListAsync();

        var recentObjects = await _db.ObjectTemplates
            .OrderByDescending(t => t.UpdatedAt)
            .Take(3)
            .Select(t => new RecentItem
            {
                Type = "Object",
                Name = t.Name,
                Biome = t.Biome,
                UpdatedAt = t.UpdatedAt,
                EditUrl = $"/admin/dungeonbuilder/objects/edit?id={t.Id}"
            })
            .ToListAsync();

        var recentRooms = await _db.BuilderRoomTemplates
            .OrderByDescending(t => t.UpdatedAt)
            .Take(3)
            .Select(t => new RecentItem
            {
                Type = "Room",
                Name = t.Name,
                Biome = t.Biome,
                UpdatedAt = t.UpdatedAt,
                EditUrl = $"/admin/dungeonbuilder/rooms/edit?id={t.Id}"
            })
            .ToListAsync();

        // Palettes add at most two rows, so at most eleven candidates reach the merge below.
        var recentPalettes = await _db.DungeonPalettes
            .OrderByDescending(t => t.UpdatedAt)
            .Take(2)
            .Select(t => new RecentItem
            {
                Type = "Palette",
                Name = t.Name,
                Biome = t.Biome,
                UpdatedAt = t.UpdatedAt,
                EditUrl = $"/admin/dungeonbuilder/palettes/edit?id={t.Id}"
            })
            .ToListAsync();

        // The merge sorts again by UpdatedAt across all kinds and keeps ten: with 3+3+3+2 rows
        // present, the oldest of the eleven is dropped, and fewer rows just give a shorter list.
        RecentItems = recentTiles.Concat(recentObjects).Concat(recentRooms).Concat(recentPalettes)
            .OrderByDescending(x => x.UpdatedAt)
            .Take(10)
            .ToList();
    }

    /// <summary>
    /// A flat row shared by all four kinds, where Type is the label set in each projection and
    /// Biome may be null.
    /// </summary>
    public class RecentItem
    {
        public string Type { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Biome { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string EditUrl { get; set; } = "";
    }
}
