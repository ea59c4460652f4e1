/*
 * Razor page handlers for creating and editing one room template. GET loads the enabled tile
 * sheets with their enabled tiles, plus either the requested template or a set of new-template
 * defaults. POST inserts the template when its Id is 0 and redirects to the new id; otherwise it
 * copies the bound fields onto the stored row and reloads the tile lists for the redisplayed page.
 * A separate handler saves only the tile JSON and answers with JSON instead of a page.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Server.Services.Admin.Pages.RoomTemplates;

public class EditModel : AdminPageModel
{
    private readonly GameDbContext _db;
    private readonly IConfiguration _config;

    /// <summary>
    /// Bound from the posted form, so its Id decides whether OnPostAsync inserts or updates.
    /// </summary>
    [BindProperty]
    public RoomTemplate Room { get; set; } = new();

    public List<TileMapSheet> TileMapSheets { get; set; } = new();
    public List<TileDefinition> AllTiles { get; set; } = new();
    public string CdnBaseUrl { get; set; } = "";

    public EditModel(GameDbContext db, IConfiguration config) { _db = db; _config = config; }

    public string? Message { get; set; }
    public bool IsError { get; set; }

    public async Task OnGetAsync(int? id)
    {
        CdnBaseUrl = _config["Cdn:BaseUrl"]?.TrimEnd('/') ?? "https://assets.example";
        if (!CdnBaseUrl.EndsWith("/downloads")) CdnBaseUrl += "/downloads";

        // Only enabled sheets, ordered by name, with the Include filtered to enabled tiles;
        // AllTiles flattens them and treats a null tile list as empty.
        TileMapSheets = await _db.TileMapSheets.Where(s => s.IsEnabled)
            .Include(s => s.Tiles.Where(t => t.IsEnabled)).OrderBy(s => s.Name).ToListAsync();
        AllTiles = TileMapSheets.SelectMany(s => s.Tiles ?? new List<TileDefinition>()).ToList();

        if (id.HasValue)
        {
            var room = await _db.RoomTemplates.FindAsync(id.Value);
            // An unknown id leaves Room as the empty initializer, not the defaults below.
            if (room != null) { Room = room; }
        }
        else
        {
            // New templates start as a 10x10 grid from tier 1, weight 100, enabled.
            Room = new RoomTemplate { Width = 10, Height = 10, MinTier = 1, Weight = 100, IsEnabled = true };
        }
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Repeated because each POST builds a fresh page model, so the values set during GET are
        // not kept.
        CdnBaseUrl = _config["Cdn:BaseUrl"]?.TrimEnd('/') ?? "https://assets.example";
        if (!CdnBaseUrl.EndsWith("/downloads")) CdnBaseUrl += "/downloads";

        try
        {
            // After SaveChangesAsync the generated Id is set on Room and used for the redirect.
            if (Room.Id == 0)
            {
                Room.CreatedAt = DateTime.UtcNow;
                Room.UpdatedAt = DateTime.UtcNow;
                _db.RoomTemplates.Add(Room);
                await _db.SaveChangesAsync();
                Message = "Room template '" + Room.Name + "' created.";
                return RedirectToPage(new { id = Room.Id });
            }
            else
            {
                var existing = await _db.RoomTemplates.FindAsync(Room.Id);
                if (existing == null) { Message = "Room template not found."; IsError = true; return Page(); }
                // Fields are copied onto the tracked entity one by one, so CreatedAt and any
                // column not listed keep their stored values.
                existing.Name = Room.Name; existing.Description = Room.Description;
                existing.Tags = Room.Tags; existing.Type = Room.Type;
                existing.Width = Room.Width; existing.Height = Room.Height;
                existing.MinTier = Room.MinTier; existing.MaxTier = Room.MaxTier;
                existing.Weight = Room.Weight;
                existing.TileDataJson = Room.TileDataJson;
                existing.SpawnPointsJson = Room.SpawnPointsJson;
                existing.ConnectionPointsJson = Room.ConnectionPointsJson;
                existing.IsEnabled = Room.IsEnabled;
                existing.UpdatedAt = DateTime.UtcNow;
                await _db.SaveChangesAsync();
                Room = existing;
                Message = "Room template updated.";
            }
        }
        catch (Exception ex) { Message = "Error: " + ex.Message; IsError = true; }

        // Reloaded after the update or error so the redisplayed page can render the tile palette
        // again.
        TileMapSheets = await _db.TileMapSheets.Where(s => s.IsEnabled)
            .Include(s => s.Tiles.Where(t => t.IsEnabled)).OrderBy(s => s.Name).ToListAsync();
        AllTiles = TileMapSheets.SelectMany(s => s.Tiles ?? new List<TileDefinition>()).ToList();
        return Page();
    }

    /// <summary>AJAX save for tile data without full form post.</summary>
    public async Task<IActionResult> OnPostSaveTilesAsync(int roomId, string tileData)
    {
        // Changes only TileDataJson and UpdatedAt; an unknown id returns success false rather than
        // an error status.
        var room = await _db.RoomTemplates.FindAsync(roomId);
        if (room != null)
        {
            room.TileDataJson = tileData;
            room.UpdatedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync();
            return new JsonResult(new { success = true });
        }
        return new JsonResult(new { success = false, error = "Room not found" });
    }
}
