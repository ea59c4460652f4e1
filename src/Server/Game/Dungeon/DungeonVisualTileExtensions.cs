using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DataServer.Data;
using DataServer.Data.Entities;

namespace Server.Game.Dungeon;

/// <summary>
/// Extension methods for DungeonInstance to build visual tile data for client pre-rendering.
/// </summary>
public static class DungeonVisualTileExtensions
{
    /// <summary>
    /// Builds visual tile data from a V2 layout, or from room templates in the database.
    /// Returns null if no tile data can be built.
    /// </summary>
    public static async Task<object?> BuildVisualTileDataAsync(
        this DungeonInstance instance,
        GameDbContext db)
    {
        var layout = instance.Simulation.Layout;

        // Check if this is a V2 layout with tile data
        if (layout is DungeonLayoutV2 layoutV2 && layoutV2.TileDetails.Count > 0)
        {
            // V2 layouts carry their own tiles and sheets, so no database query runs here; these
            // tiles have no sheet id or frame, unlike the template path below.
            return new
            {
                sheets = layoutV2.TileMapSheets.Select(s => new
                {
                    id = s.Id,
                    path = s.CdnPath,
                    tileW = s.TileWidth,
                    tileH = s.TileHeight,
                    sheetW = s.SheetWidth,
                    sheetH = s.SheetHeight,
                    cols = s.Columns
                }),
                tiles = layoutV2.TileDetails.Select(t => new
                {
                    x = t.X,
                    y = t.Y,
                    tid = t.TileDefinitionId,
                    l = t.Layer,
                    r = t.Rotation,
                    fx = t.FlipX,
                    fy = t.FlipY
                })
            };
        }

        // V1 layout - we need to reconstruct tile data from templates
        var roomsWithTemplates = layout.Rooms.OfType<DungeonRoomV2>().Where(r => r.TemplateId.HasValue).ToList();
        // Only rooms of type DungeonRoomV2 that have a template take part; with none, there is
        // nothing to draw.
        if (roomsWithTemplates.Count == 0)
            return null;

        // Get all template tile data needed
        var templateIds = roomsWithTemplates.Select(r => r.TemplateId!.Value).Distinct().ToList();
        var templates = await db.RoomTemplates
            .Where(t => templateIds.Contains(t.Id))
            .ToListAsync();

        // Collect all tile definition IDs needed
        var allTileIds = new HashSet<int>();
        foreach (var template in templates)
        {
            if (string.IsNullOrEmpty(template.TileDataJson))
                continue;

            // Malformed tile JSON is ignored, so that template adds no tile ids rather than
            // failing the whole build.
            try
            {
                var placements = JsonSerializer.Deserialize<List<TilePlacement>>(template.TileDataJson);
                if (placements != null)
                {
                    foreach (var p in placements)
                        allTileIds.Add(p.TileDefinitionId);
                }
            }
            catch { }
        }

        if (allTileIds.Count == 0)
            return null;

        // Load tile definitions and sheets
        var tileDefinitions = await db.TileDefinitions
            .Include(t => t.TileMapSheet)
            .Where(t => allTileIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id);

        // Only sheets used by the loaded definitions are sent, once each; definitions without a
        // sheet add none.
        var sheets = tileDefinitions.Values
            .Select(t => t.TileMapSheet)
            .Where(s => s != null)
            .DistinctBy(s => s!.Id)
            .Select(s => new
            {
                id = s!.Id,
                path = s.CdnPath,
                tileW = s.TileWidth,
                tileH = s.TileHeight,
                sheetW = s.SheetWidth,
                sheetH = s.SheetHeight,
                cols = s.Columns
            })
            .ToList();

        // Generate tiles for each room based on template
        var tiles = new List<object>();

        // Rooms sharing a template each get their own copy of its tiles, so the JSON is parsed
        // again for every room.
        foreach (var room in roomsWithTemplates)
        {
            var template = templates.FirstOrDefault(t => t.Id == room.TemplateId);
            if (template == null || string.IsNullOrEmpty(template.TileDataJson))
                continue;

            try
            {
                var placements = JsonSerializer.Deserialize<List<TilePlacement>>(template.TileDataJson);
                if (placements == null) continue;

                foreach (var p in placements)
                {
                    // Placements whose definition id was not found in the database are dropped.
                    if (!tileDefinitions.TryGetValue(p.TileDefinitionId, out var tileDef) || tileDef == null)
                        continue;

                    // Template positions are relative to the room origin: a room at (10, 4) with a
                    // placement at (2, 3) gives a tile at (12, 7).
                    tiles.Add(new
                    {
                        x = room.X + p.X,
                        y = room.Y + p.Y,
                        tid = p.TileDefinitionId,
                        sid = tileDef.TileMapSheetId,
                        frame = tileDef.FrameIndex,
                        l = p.Layer,
                        r = p.Rotation,
                        fx = p.FlipX,
                        fy = p.FlipY
                    });
                }
            }
            catch { }
        }

        return new { sheets, tiles };
    }

    /// <summary>
    /// Generate a V2 dungeon with template-based tiles.
    /// </summary>
    public static async Task<DungeonLayoutV2> GenerateWithTemplatesAsync(
        GameDbContext db,
        int seed,
        int tier)
    {
        var generator = new DungeonGeneratorV2(db, seed, tier);
        return await generator.GenerateAsync();
    }
}
