/*
 * Edits a single tile template in the admin dungeon builder. A GET with an id loads the template
 * along with its primary tile definition and that definition's sheet. A GET without an id prepares
 * a new template: 1×1, walkable, with open sockets, weight 100 and tier 1. A POST checks the name,
 * then either inserts the bound Tile when its Id is 0 or copies the posted fields onto the stored
 * row, saves, and redirects back to this page with the id. Enabled tile sheets are loaded on every
 * path so the form can offer them.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DataServer.Data.Entities;

namespace Server.Services.Admin.Pages.DungeonBuilder;

public class TileEditModel : AdminPageModel
{
    private readonly DataServer.Data.GameDbContext _db;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

    [BindProperty]
    public TileTemplate Tile { get; set; } = new();
    
    public List<TileMapSheet> TileSheets { get; set; } = new();

    public TileEditModel(DataServer.Data.GameDbContext db, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _db = db;
        _config = config;
    }
    
    /// <summary>
    /// A missing or blank setting falls back to the built-in base. Trailing slashes are trimmed and
    /// "/downloads" is appended unless the base already ends with it in any letter case, so
    /// ".../assets/" becomes ".../assets/downloads".
    /// </summary>
    public string CdnBaseUrl => NormalizeCdnBaseUrl(_config["Cdn:BaseUrl"]);
    
    private string NormalizeCdnBaseUrl(string? baseUrl)
    {
        baseUrl = string.IsNullOrWhiteSpace(baseUrl) 
            ? "https://assets.example" 
            : baseUrl;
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

        // An id that matches nothing leaves Tile as a blank new instance, without the defaults set
        // in the else branch.
        if (id.HasValue)
        {
            var tile = await _db.TileTemplates
                .Include(t => t.PrimaryTileDefinition)
                .ThenInclude(td => td!.TileMapSheet)
                .FirstOrDefaultAsync(t => t.Id == id.Value);
                
            if (tile != null)
            {
                Tile = tile;
            }
        }
        else
        {
            Tile.IsEnabled = true;
            Tile.Width = 1;
            Tile.Height = 1;
            Tile.Weight = 100;
            Tile.MinTier = 1;
            Tile.IsWalkable = true;
            Tile.SocketN = SocketType.Open;
            Tile.SocketE = SocketType.Open;
            Tile.SocketS = SocketType.Open;
            Tile.SocketW = SocketType.Open;
        }
    }

    public async Task<IActionResult> OnPostAsync()
    {
        await LoadReferenceData();

        // Returns without saving, and the bound values stay in Tile so the form shows what was
        // typed.
        if (string.IsNullOrWhiteSpace(Tile.Name))
        {
            IsError = true;
            Message = "Name is required.";
            return Page();
        }

        Tile.UpdatedAt = DateTime.UtcNow;

        // Remove PrimaryTileDefinitionId if empty string was submitted
        if (string.IsNullOrEmpty(Request.Form["Tile.PrimaryTileDefinitionId"]))
        {
            Tile.PrimaryTileDefinitionId = null;
        }

        // Id 0 marks a new template. The redirect below reads Tile.Id after SaveChangesAsync, so
        // an insert sends the user to the newly stored id.
        if (Tile.Id == 0)
        {
            Tile.CreatedAt = DateTime.UtcNow;
            _db.TileTemplates.Add(Tile);
            Message = "Tile template created!";
        }
        else
        {
            var existing = await _db.TileTemplates.FindAsync(Tile.Id);
            if (existing == null)
            {
                IsError = true;
                Message = "Tile template not found.";
                return Page();
            }

            // Only the fields listed here are copied onto the tracked row, so CreatedAt and
            // anything else not named keep their stored values.
            existing.Name = Tile.Name;
            existing.Description = Tile.Description;
            existing.Category = Tile.Category;
            existing.Tags = Tile.Tags;
            existing.Biome = Tile.Biome;
            existing.Width = Tile.Width;
            existing.Height = Tile.Height;
            existing.TilesJson = Tile.TilesJson;
            existing.PrimaryTileDefinitionId = Tile.PrimaryTileDefinitionId;
            existing.IsWalkable = Tile.IsWalkable;
            existing.BlocksProjectiles = Tile.BlocksProjectiles;
            existing.BlocksLineOfSight = Tile.BlocksLineOfSight;
            existing.BlocksMovement = Tile.BlocksMovement;
            existing.SocketN = Tile.SocketN;
            existing.SocketE = Tile.SocketE;
            existing.SocketS = Tile.SocketS;
            existing.SocketW = Tile.SocketW;
            existing.SocketCustom = Tile.SocketCustom;
            existing.Weight = Tile.Weight;
            existing.MinTier = Tile.MinTier;
            existing.MaxTier = Tile.MaxTier;
            existing.IsEnabled = Tile.IsEnabled;
            existing.UpdatedAt = DateTime.UtcNow;
            Message = "Changes saved!";
        }

        await _db.SaveChangesAsync();
        return RedirectToPage(new { id = Tile.Id });
    }

    private async Task LoadReferenceData()
    {
        TileSheets = await _db.TileMapSheets.Where(s => s.IsEnabled).OrderBy(s => s.Name).ToListAsync();
    }
}
