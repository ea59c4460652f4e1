/*
 * Backs the admin form that creates or edits a dungeon palette. A palette stores its chosen floor,
 * wall and door tiles, decoration, container and trap objects and room templates as JSON arrays of
 * IDs, alongside room-count, room-size, corridor and density settings. Both GET and POST first
 * load the enabled templates the form offers. They then fill the Selected*Ids lists by parsing
 * those JSON strings: from the stored record on GET and from the posted values on POST. POST
 * either inserts a new record or copies the posted fields onto the tracked one, saves, and
 * redirects back to the page by ID.
 */
using DataServer.Data.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Server.Services.Admin.Pages.DungeonBuilder;

public class PaletteEditModel : AdminPageModel
{
    private readonly DataServer.Data.GameDbContext _db;

    /// <summary>
    /// Bound from the posted form on POST only; on GET it is filled from the database or given
    /// defaults.
    /// </summary>
    [BindProperty]
    public DungeonPalette Palette { get; set; } = new();

    /// <summary>
    /// Choice lists for the form, rebuilt by LoadReferenceData on every request because they are
    /// not posted back.
    /// </summary>
    public List<TileTemplate> FloorTiles { get; set; } = new();
    public List<TileTemplate> WallTiles { get; set; } = new();
    public List<TileTemplate> DoorTiles { get; set; } = new();
    public List<ObjectTemplate> Decorations { get; set; } = new();
    public List<ObjectTemplate> Containers { get; set; } = new();
    public List<ObjectTemplate> Traps { get; set; } = new();
    public List<BuilderRoomTemplate> Rooms { get; set; } = new();

    // Selected IDs
    public List<int> SelectedFloorIds { get; set; } = new();
    public List<int> SelectedWallIds { get; set; } = new();
    public List<int> SelectedDoorIds { get; set; } = new();
    public List<int> SelectedDecorationIds { get; set; } = new();
    public List<int> SelectedContainerIds { get; set; } = new();
    public List<int> SelectedTrapIds { get; set; } = new();
    public List<int> SelectedRoomIds { get; set; } = new();

    public PaletteEditModel(DataServer.Data.GameDbContext db)
    {
        _db = db;
    }

    public string? Message { get; set; }
    public bool IsError { get; set; }

    public async Task OnGetAsync(int? id)
    {
        await LoadReferenceData();

        if (id.HasValue)
        {
            var palette = await _db.DungeonPalettes.FindAsync(id.Value);
            // An unknown ID leaves Palette as a fresh object with Id 0 and without the defaults
            // below, so saving it creates a new palette.
            if (palette != null)
            {
                Palette = palette;
                // Parse selected IDs
                SelectedFloorIds = ParseIds(palette.FloorTemplateIdsJson);
                SelectedWallIds = ParseIds(palette.WallTemplateIdsJson);
                SelectedDoorIds = ParseIds(palette.DoorTemplateIdsJson);
                SelectedDecorationIds = ParseIds(palette.DecorationIdsJson);
                SelectedContainerIds = ParseIds(palette.ContainerIdsJson);
                SelectedTrapIds = ParseIds(palette.TrapIdsJson);
                SelectedRoomIds = ParseIds(palette.RoomTemplateIdsJson);
            }
        }
        else
        {
            // Defaults for new palette
            Palette.IsEnabled = true;
            // Starting values applied only when no ID is given; each min/max pair starts with min
            // below max.
            Palette.MinRooms = 5;
            Palette.MaxRooms = 15;
            Palette.MinRoomWidth = 6;
            Palette.MaxRoomWidth = 20;
            Palette.MinRoomHeight = 6;
            Palette.MaxRoomHeight = 20;
            Palette.MinCorridorWidth = 3;
            Palette.MaxCorridorWidth = 5;
            Palette.DecorationDensity = 30;
            Palette.ContainerDensity = 20;
            Palette.TrapDensity = 10;
        }
    }

    public async Task<IActionResult> OnPostAsync()
    {
        await LoadReferenceData();

        // Rebuilt from the posted JSON so that, when the page is redisplayed with an error, the
        // form shows what was submitted rather than nothing.
        SelectedFloorIds = ParseIds(Palette.FloorTemplateIdsJson);
        SelectedWallIds = ParseIds(Palette.WallTemplateIdsJson);
        SelectedDoorIds = ParseIds(Palette.DoorTemplateIdsJson);
        SelectedDecorationIds = ParseIds(Palette.DecorationIdsJson);
        SelectedContainerIds = ParseIds(Palette.ContainerIdsJson);
        SelectedTrapIds = ParseIds(Palette.TrapIdsJson);
        SelectedRoomIds = ParseIds(Palette.RoomTemplateIdsJson);

        if (string.IsNullOrWhiteSpace(Palette.Name))
        {
            IsError = true;
            Message = "Name is required.";
            return Page();
        }

        Palette.UpdatedAt = DateTime.UtcNow;

        if (Palette.Id == 0)
        {
            // Set only here; the update branch never copies CreatedAt, so the stored creation time
            // is kept.
            Palette.CreatedAt = DateTime.UtcNow;
            _db.DungeonPalettes.Add(Palette);
            Message = "Palette created!";
        }
        else
        {
            var existing = await _db.DungeonPalettes.FindAsync(Palette.Id);
            if (existing == null)
            {
                IsError = true;
                Message = "Palette not found.";
                return Page();
            }

            // Fields are copied one by one onto the tracked entity rather than attaching the
            // posted object, so only the listed columns change; a new column must be added here to
            // be saved on edit.
            existing.Name = Palette.Name;
            existing.Description = Palette.Description;
            existing.Biome = Palette.Biome;
            existing.Tags = Palette.Tags;
            existing.FloorTemplateIdsJson = Palette.FloorTemplateIdsJson;
            existing.WallTemplateIdsJson = Palette.WallTemplateIdsJson;
            existing.DoorTemplateIdsJson = Palette.DoorTemplateIdsJson;
            existing.DecorationIdsJson = Palette.DecorationIdsJson;
            existing.ContainerIdsJson = Palette.ContainerIdsJson;
            existing.TrapIdsJson = Palette.TrapIdsJson;
            existing.RoomTemplateIdsJson = Palette.RoomTemplateIdsJson;
            existing.MinRooms = Palette.MinRooms;
            existing.MaxRooms = Palette.MaxRooms;
            existing.MinRoomWidth = Palette.MinRoomWidth;
            existing.MaxRoomWidth = Palette.MaxRoomWidth;
            existing.MinRoomHeight = Palette.MinRoomHeight;
            existing.MaxRoomHeight = Palette.MaxRoomHeight;
            existing.MinCorridorWidth = Palette.MinCorridorWidth;
            existing.MaxCorridorWidth = Palette.MaxCorridorWidth;
            existing.DecorationDensity = Palette.DecorationDensity;
            existing.ContainerDensity = Palette.ContainerDensity;
            existing.TrapDensity = Palette.TrapDensity;
            existing.IsEnabled = Palette.IsEnabled;
            existing.UpdatedAt = DateTime.UtcNow;
            Message = "Changes saved!";
        }

        await _db.SaveChangesAsync();

        // Runs after SaveChangesAsync so that a newly added palette carries its stored key in Id
        // when the database generates it; edits keep the posted Id.
        return RedirectToPage(new { id = Palette.Id });
    }

    /// <summary>
    /// Queries enabled tile and object templates once each, sorted by name, and splits them in
    /// memory; tiles of any category other than floor, wall or door, and objects of unlisted types,
    /// appear in no list.
    /// </summary>
    private async Task LoadReferenceData()
    {
        // Load tiles by category
        var allTiles = await _db.TileTemplates.Where(t => t.IsEnabled).OrderBy(t => t.Name).ToListAsync();
        FloorTiles = allTiles.Where(t => t.Category == TileTemplateCategory.Floor).ToList();
        WallTiles = allTiles.Where(t => t.Category == TileTemplateCategory.Wall).ToList();
        DoorTiles = allTiles.Where(t => t.Category == TileTemplateCategory.Door).ToList();

        // Load objects by type
        var allObjects = await _db.ObjectTemplates.Where(o => o.IsEnabled).OrderBy(o => o.Name).ToListAsync();
        // Decorations gathers three object types and Traps two, so each form list can offer more
        // than one type.
        Decorations = allObjects.Where(o => o.Type == ObjectTemplateType.Decoration || o.Type == ObjectTemplateType.Furniture || o.Type == ObjectTemplateType.Light).ToList();
        Containers = allObjects.Where(o => o.Type == ObjectTemplateType.Container).ToList();
        Traps = allObjects.Where(o => o.Type == ObjectTemplateType.Trap || o.Type == ObjectTemplateType.Hazard).ToList();

        // Load rooms
        Rooms = await _db.BuilderRoomTemplates.Where(r => r.IsEnabled).OrderBy(r => r.Name).ToListAsync();
    }

    private List<int> ParseIds(string? json)
    {
        // Null or empty input, malformed JSON, a JSON array holding non-integers and a JSON null
        // all give an empty list instead of an error.
        if (string.IsNullOrEmpty(json)) return new();
        try
        {
            return JsonSerializer.Deserialize<List<int>>(json) ?? new();
        }
        catch { return new(); }
    }
}
