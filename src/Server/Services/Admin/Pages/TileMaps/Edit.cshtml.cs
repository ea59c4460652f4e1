/*
 * Serves the admin page that creates and edits one tile map sheet and the per-frame tile
 * definitions inside it. A GET loads a texture list for the image picker, then either the
 * requested sheet with its tiles sorted by frame index or a blank sheet with defaults. The main
 * POST creates or updates the sheet's own fields. The tile handlers save, delete, bulk-generate or
 * re-socket definitions, and each one redirects back to the page with the sheet id so the GET
 * reloads everything. Both the GET and the main POST normalize the CDN base URL so it always ends
 * in "/downloads".
 */
using DataServer.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using DataServer.Data.Entities;

namespace Server.Services.Admin.Pages.TileMaps;

public class EditModel : AdminPageModel
{
    private readonly GameDbContext _db;
    private readonly IConfiguration _config;

    [BindProperty]
    public TileMapSheet Sheet { get; set; } = new();

    public List<TileDefinition> TileDefinitions { get; set; } = new();
    public List<ClientAsset> CdnImages { get; set; } = new();
    public string CdnBaseUrl { get; set; } = "";

    public EditModel(GameDbContext db, IConfiguration config)
    {
        _db = db;
        _config = config;
    }

    public string? Message { get; set; }
    public bool IsError { get; set; }

    public async Task OnGetAsync(int? id)
    {
        // A missing config key falls back to a fixed default, and the result is normalized so
        // asset paths can be appended after "/downloads".
        CdnBaseUrl = NormalizeCdnBaseUrl(_config["Cdn:BaseUrl"] ?? "https://assets.example");

        // The first choice is enabled textures whose path starts with "textures/tilemaps/" or
        // contains "tilemap", sorted by path.
        CdnImages = await _db.ClientAssets
            .Where(a => a.AssetType == ClientAssetType.Texture
                     && (a.FilePath.StartsWith("textures/tilemaps/") || a.FilePath.Contains("tilemap"))
                     && a.IsEnabled)
            .OrderBy(a => a.FilePath)
            .ToListAsync();

        // If no texture matches that filter, the list widens to every enabled texture so the
        // picker is never left empty just because of the filter.
        if (CdnImages.Count == 0)
        {
            CdnImages = await _db.ClientAssets
                .Where(a => a.AssetType == ClientAssetType.Texture && a.IsEnabled)
                .OrderBy(a => a.FilePath)
                .ToListAsync();
        }

        if (id.HasValue)
        {
            // Tiles are included so the definitions list comes from the same query. If the id is
            // not found, Sheet keeps its initializer value with Id 0, so saving that form creates
            // a new sheet.
            var sheet = await _db.TileMapSheets
                .Include(s => s.Tiles)
                .FirstOrDefaultAsync(s => s.Id == id.Value);
            if (sheet != null)
            {
                Sheet = sheet;
                TileDefinitions = sheet.Tiles?.OrderBy(t => t.FrameIndex).ToList() ?? new List<TileDefinition>();
            }
        }
        else
        {
            // A new sheet starts enabled with 32×32 tiles.
            Sheet = new TileMapSheet { IsEnabled = true, TileWidth = 32, TileHeight = 32 };
        }
    }

    public async Task<IActionResult> OnPostAsync()
    {
        CdnBaseUrl = NormalizeCdnBaseUrl(_config["Cdn:BaseUrl"] ?? "https://assets.example");

        try
        {
            // Sheet is bound from the form, and Id 0 is the signal to create a new sheet.
            if (Sheet.Id == 0)
            {
                Sheet.CreatedAt = DateTime.UtcNow;
                Sheet.UpdatedAt = DateTime.UtcNow;
                _db.TileMapSheets.Add(Sheet);
                await _db.SaveChangesAsync();
                Message = $"TileMap sheet '{Sheet.Name}' created.";
                // SaveChangesAsync has filled in the generated Id, so the redirect opens the new
                // sheet in edit mode.
                return RedirectToPage(new { id = Sheet.Id });
            }
            else
            {
                // Only the fields listed below are copied onto the tracked entity, so CreatedAt
                // and the tile collection are not overwritten by form values.
                var existing = await _db.TileMapSheets.FindAsync(Sheet.Id);
                if (existing == null)
                {
                    Message = "TileMap sheet not found.";
                    IsError = true;
                    return Page();
                }
                existing.Name = Sheet.Name;
                existing.CdnPath = Sheet.CdnPath;
                existing.Tags = Sheet.Tags;
                existing.SheetWidth = Sheet.SheetWidth;
                existing.SheetHeight = Sheet.SheetHeight;
                existing.TileWidth = Sheet.TileWidth;
                existing.TileHeight = Sheet.TileHeight;
                existing.IsEnabled = Sheet.IsEnabled;
                existing.UpdatedAt = DateTime.UtcNow;
                await _db.SaveChangesAsync();
                // Sheet is swapped for the tracked entity so the page re-renders the stored
                // values.
                Sheet = existing;
                Message = "TileMap sheet updated.";

                // Tiles are queried by foreign key because FindAsync loads the sheet without its
                // Tiles collection.
                TileDefinitions = await _db.TileDefinitions
                    .Where(t => t.TileMapSheetId == Sheet.Id)
                    .OrderBy(t => t.FrameIndex)
                    .ToListAsync();
            }
        }
        catch (Exception ex)
        {
            // A failed save is reported on the page with IsError set instead of propagating, and
            // the texture list below is still loaded.
            Message = $"Error: {ex.Message}";
            IsError = true;
        }

        // Unlike the GET, this POST path does not apply the tilemap path filter and lists every
        // enabled texture.
        CdnImages = await _db.ClientAssets
            .Where(a => a.AssetType == ClientAssetType.Texture && a.IsEnabled)
            .OrderBy(a => a.FilePath)
            .ToListAsync();

        return Page();
    }

    // ═══════════════ TILE DEFINITION HANDLERS ═══════════════

    public async Task<IActionResult> OnPostSaveTileAsync(int sheetId, int frameIndex, string? name,
        int type, string? tags, bool isWalkable, bool blocksProjectiles, bool blocksLineOfSight, int renderLayer,
        int socketN, int socketE, int socketS, int socketW,
        string? socketNCustom, string? socketECustom, string? socketSCustom, string? socketWCustom)
    {
        // Sheet id plus frame index acts as the key here: a match is updated in place, and
        // otherwise a new definition is added.
        var existing = await _db.TileDefinitions
            .FirstOrDefaultAsync(t => t.TileMapSheetId == sheetId && t.FrameIndex == frameIndex);

        if (existing != null)
        {
            existing.Name = name;
            existing.Type = (TileType)type;
            existing.Tags = tags;
            existing.IsWalkable = isWalkable;
            existing.BlocksProjectiles = blocksProjectiles;
            existing.BlocksLineOfSight = blocksLineOfSight;
            existing.RenderLayer = renderLayer;
            existing.SocketN = (SocketType)socketN;
            existing.SocketE = (SocketType)socketE;
            existing.SocketS = (SocketType)socketS;
            existing.SocketW = (SocketType)socketW;
            // A custom socket string is kept only when its side is CUSTOM. For example,
            // socketN=CUSTOM stores socketNCustom, and any other value stores null.
            existing.SocketNCustom = socketN == (int)SocketType.CUSTOM ? socketNCustom : null;
            existing.SocketECustom = socketE == (int)SocketType.CUSTOM ? socketECustom : null;
            existing.SocketSCustom = socketS == (int)SocketType.CUSTOM ? socketSCustom : null;
            existing.SocketWCustom = socketW == (int)SocketType.CUSTOM ? socketWCustom : null;
        }
        else
        {
            // Definitions created through this form always start enabled.
            _db.TileDefinitions.Add(new TileDefinition
            {
                TileMapSheetId = sheetId,
                FrameIndex = frameIndex,
                Name = name,
                Type = (TileType)type,
                Tags = tags,
                IsWalkable = isWalkable,
                BlocksProjectiles = blocksProjectiles,
                BlocksLineOfSight = blocksLineOfSight,
                RenderLayer = renderLayer,
                IsEnabled = true,
                SocketN = (SocketType)socketN,
                SocketE = (SocketType)socketE,
                SocketS = (SocketType)socketS,
                SocketW = (SocketType)socketW,
                SocketNCustom = socketN == (int)SocketType.CUSTOM ? socketNCustom : null,
                SocketECustom = socketE == (int)SocketType.CUSTOM ? socketECustom : null,
                SocketSCustom = socketS == (int)SocketType.CUSTOM ? socketSCustom : null,
                SocketWCustom = socketW == (int)SocketType.CUSTOM ? socketWCustom : null,
            });
        }

        await _db.SaveChangesAsync();
        return RedirectToPage(new { id = sheetId });
    }

    public async Task<IActionResult> OnPostDeleteTileAsync(int tileId, int sheetId)
    {
        // The tile is found by id alone, and an unknown id is ignored. sheetId is used only for
        // the redirect.
        var tile = await _db.TileDefinitions.FindAsync(tileId);
        if (tile != null)
        {
            _db.TileDefinitions.Remove(tile);
            await _db.SaveChangesAsync();
        }
        return RedirectToPage(new { id = sheetId });
    }

    /// <summary>
    /// Adds a definition for every frame from 0 to TotalTiles−1 that has none. For example, with 16
    /// tiles and frames {0, 3} already defined, it adds 14 and leaves the existing ones untouched.
    /// </summary>
    public async Task<IActionResult> OnPostAutoGenerateAsync(int sheetId, int defaultType)
    {
        var sheet = await _db.TileMapSheets.FindAsync(sheetId);
        // An unknown sheet redirects to the page without an id, which shows the new-sheet form.
        if (sheet == null) return RedirectToPage();

        var existingFrames = await _db.TileDefinitions
            .Where(t => t.TileMapSheetId == sheetId)
            .Select(t => t.FrameIndex)
            .ToListAsync();

        var totalTiles = sheet.TotalTiles;
        for (int i = 0; i < totalTiles; i++)
        {
            if (!existingFrames.Contains(i))
            {
                var tile = new TileDefinition
                {
                    TileMapSheetId = sheetId,
                    FrameIndex = i,
                    Type = (TileType)defaultType,
                    IsWalkable = defaultType == (int)TileType.Walkable,
                    IsEnabled = true,
                };
                // Sockets are configured on each new tile before it is queued, and everything is
                // saved in one call afterwards.
                tile.AutoConfigureSockets();
                _db.TileDefinitions.Add(tile);
            }
        }

        await _db.SaveChangesAsync();
        return RedirectToPage(new { id = sheetId });
    }

    public async Task<IActionResult> OnPostAutoConfigureSocketsAsync(int sheetId)
    {
        var tiles = await _db.TileDefinitions
            .Where(t => t.TileMapSheetId == sheetId)
            .ToListAsync();

        // AutoConfigureSockets is applied to every tile of the sheet, including hand-edited ones,
        // and all changes are saved together.
        foreach (var tile in tiles)
        {
            tile.AutoConfigureSockets();
        }

        await _db.SaveChangesAsync();
        Message = $"Auto-configured sockets for {tiles.Count} tiles.";
        return RedirectToPage(new { id = sheetId });
    }

    public async Task<IActionResult> OnPostBulkSetSocketsAsync(int sheetId, int socketType)
    {
        var tiles = await _db.TileDefinitions
            .Where(t => t.TileMapSheetId == sheetId)
            .ToListAsync();

        var type = (SocketType)socketType;
        foreach (var tile in tiles)
        {
            // All four sides get the same type, with no custom string.
            tile.SetAllSockets(type, null);
        }

        await _db.SaveChangesAsync();
        Message = $"Set all sockets to {type} for {tiles.Count} tiles.";
        return RedirectToPage(new { id = sheetId });
    }

    private string NormalizeCdnBaseUrl(string baseUrl)
    {
        baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? "https://assets.example" : baseUrl;
        baseUrl = baseUrl.TrimEnd('/');
        if (!baseUrl.EndsWith("/downloads", StringComparison.OrdinalIgnoreCase))
            baseUrl += "/downloads";
        return baseUrl;
    }
}
