/*
 * Backs the admin form that creates or edits a room template: grid size, tile and object
 * placements, connection points and spawns held as JSON strings, plus optional player spawn and
 * exit portal coordinates. Each request first loads enabled tile sheets and object templates for
 * the editor. POST checks the name and turns blank coordinate fields into null. It then inserts a
 * new room or copies the posted fields onto the stored one, saves and redirects back by ID.
 * CdnBaseUrl gives the view a base address for asset downloads, built from configuration.
 */
using DataServer.Data.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Server.Services.Admin.Pages.DungeonBuilder;

public class RoomEditModel : AdminPageModel
{
    private readonly DataServer.Data.GameDbContext _db;
    private readonly IConfiguration _config;

    [BindProperty]
    public BuilderRoomTemplate Room { get; set; } = new();

    public List<TileMapSheet> TileSheets { get; set; } = new();
    public List<ObjectTemplate> Objects { get; set; } = new();

    public RoomEditModel(DataServer.Data.GameDbContext db, IConfiguration config)
    {
        _db = db;
        _config = config;
    }

    public string CdnBaseUrl => NormalizeCdnBaseUrl(_config["Cdn:BaseUrl"]);

    /// <summary>
    /// Falls back to a fixed address when the setting is unset or blank, drops trailing slashes,
    /// and appends "/downloads" unless the value already ends with it in any letter case: a base
    /// ending in "/assets/" becomes one ending in "/assets/downloads", while one ending in
    /// "/Downloads/" only loses its slash.
    /// </summary>
    private string NormalizeCdnBaseUrl(string? baseUrl)
    {
        // Fallback to production CDN if not configured
        baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? "https://assets.example" : baseUrl;
        baseUrl = baseUrl.TrimEnd('/');
        if (!baseUrl.EndsWith("/downloads", StringComparison.OrdinalIgnoreCase))
            baseUrl += "/downloads";
        return baseUrl;
    }

    public string? Message { get; set; }
    public bool IsError { get; set; }

    public async Task OnGetAsync(int? id)
    {
        await LoadReferenceData();

        if (id.HasValue)
        {
            var room = await _db.BuilderRoomTemplates.FindAsync(id.Value);
            // An unknown ID leaves a blank room with Id 0 and none of the defaults below, which
            // saving would insert as new.
            if (room != null)
            {
                Room = room;
            }
        }
        else
        {
            Room.IsEnabled = true;
            Room.Width = 10;
            Room.Height = 10;
            Room.Weight = 100;
            Room.MinConnections = 1;
            Room.MaxConnections = 4;
            Room.AllowRotation = true;
            Room.AllowMirror = true;
        }
    }

    public async Task<IActionResult> OnPostAsync()
    {
        await LoadReferenceData();

        if (string.IsNullOrWhiteSpace(Room.Name))
        {
            IsError = true;
            Message = "Name is required.";
            return Page();
        }

        Room.UpdatedAt = DateTime.UtcNow;

        // Handle empty nullable values
        if (Request.Form["Room.PlayerSpawnX"].ToString() == "") Room.PlayerSpawnX = null;
        if (Request.Form["Room.PlayerSpawnY"].ToString() == "") Room.PlayerSpawnY = null;
        if (Request.Form["Room.ExitPortalX"].ToString() == "") Room.ExitPortalX = null;
        if (Request.Form["Room.ExitPortalY"].ToString() == "") Room.ExitPortalY = null;

        if (Room.Id == 0)
        {
            Room.CreatedAt = DateTime.UtcNow;
            _db.BuilderRoomTemplates.Add(Room);
            Message = "Room template created!";
        }
        else
        {
            var existing = await _db.BuilderRoomTemplates.FindAsync(Room.Id);
            if (existing == null)
            {
                IsError = true;
                Message = "Room not found.";
                return Page();
            }

            // Copies each editable field onto the tracked row; CreatedAt is left untouched, and a
            // field missing from this list is not saved on edit.
            existing.Name = Room.Name;
            existing.Description = Room.Description;
            existing.Type = Room.Type;
            existing.Tags = Room.Tags;
            existing.Biome = Room.Biome;
            existing.Width = Room.Width;
            existing.Height = Room.Height;
            existing.TileGridJson = Room.TileGridJson;
            existing.TilePlacementsJson = Room.TilePlacementsJson;
            existing.ObjectPlacementsJson = Room.ObjectPlacementsJson;
            existing.ConnectionPointsJson = Room.ConnectionPointsJson;
            existing.MobSpawnsJson = Room.MobSpawnsJson;
            existing.ItemSpawnsJson = Room.ItemSpawnsJson;
            existing.PlayerSpawnX = Room.PlayerSpawnX;
            existing.PlayerSpawnY = Room.PlayerSpawnY;
            existing.ExitPortalX = Room.ExitPortalX;
            existing.ExitPortalY = Room.ExitPortalY;
            existing.Weight = Room.Weight;
            existing.MinTier = Room.MinTier;
            existing.MaxTier = Room.MaxTier;
            existing.MinConnections = Room.MinConnections;
            existing.MaxConnections = Room.MaxConnections;
            existing.AllowRotation = Room.AllowRotation;
            existing.AllowMirror = Room.AllowMirror;
            existing.IsEnabled = Room.IsEnabled;
            existing.UpdatedAt = DateTime.UtcNow;
            Message = "Changes saved!";
        }

        await _db.SaveChangesAsync();
        return RedirectToPage(new { id = Room.Id });
    }

    /// <summary>
    /// Only enabled sheets and objects, sorted by name; reloaded on POST too because the view needs
    /// them when the page is redisplayed with an error.
    /// </summary>
    private async Task LoadReferenceData()
    {
        TileSheets = await _db.TileMapSheets.Where(s => s.IsEnabled).OrderBy(s => s.Name).ToListAsync();
        Objects = await _db.ObjectTemplates.Where(o => o.IsEnabled).OrderBy(o => o.Name).ToListAsync();
    }
}
