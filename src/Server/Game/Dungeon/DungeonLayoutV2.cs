/*
 * Extends the base layout with per-cell visual tiles, explicit spawn and exit cells, placed
 * objects and the tile sheets a client draws with. BuildClientTileData fills TileMapSheets and
 * must run before serializing for any sheets to appear. ToJson sends everything, while ToLightJson
 * and ToVisualTileJson split it into a gameplay part and a visual part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DataServer.Data.Entities;
namespace Server.Game.Dungeon;
public class DungeonLayoutV2 : DungeonLayout
{
    public List<PlacedTile> TileDetails { get; set; } = new();
    public int PlayerSpawnX { get; set; }
    public int PlayerSpawnY { get; set; }
    public int ExitX { get; set; }
    public int ExitY { get; set; }
    public List<TileMapSheetInfo> TileMapSheets { get; set; } = new();
    public List<PlacedObject> Objects { get; set; } = new();
    public DungeonLayoutV2() { }
    /// <summary>
    /// Tiles and Walkable are indexed [x, y], so the first dimension is the width.
    /// </summary>
    public DungeonLayoutV2(int width, int height) { Width = width; Height = height; Tiles = new int[width, height]; Walkable = new bool[width, height]; }
    public void BuildClientTileData(Dictionary<int, TileDefinition> tileDefinitions, TileMapSheet defaultSheet)
    {
        // Sheet ids come from two places: the sheet of each placed tile's definition, and any
        // positive SheetId set directly on a placed tile. A tile whose definition id is not in the
        // dictionary adds nothing here.
        var sheetIds = TileDetails.Select(t => tileDefinitions.GetValueOrDefault(t.TileDefinitionId)?.TileMapSheetId).Where(id => id.HasValue).Select(id => id!.Value).ToList();
        sheetIds.AddRange(TileDetails.Where(t => t.SheetId > 0).Select(t => t.SheetId).Distinct());
        sheetIds = sheetIds.Distinct().ToList();
        // Sheets are found only through definitions in the dictionary whose TileMapSheetId is in
        // the set. An id that no definition points to yields no sheet, and duplicates collapse by
        // sheet Id.
        var sheets = tileDefinitions.Values.Where(t => sheetIds.Contains(t.TileMapSheetId)).Select(t => t.TileMapSheet).Where(s => s != null).DistinctBy(s => s!.Id).ToList();
        // A non-null default sheet is added last unless a sheet with its Id is already listed.
        if (defaultSheet != null && !sheets.Any(s => s?.Id == defaultSheet.Id)) sheets.Add(defaultSheet);
        // Entries are appended to TileMapSheets without clearing it first, so each call adds its
        // sheets after any earlier ones.
        foreach (var s in sheets) { if (s == null) continue; TileMapSheets.Add(new TileMapSheetInfo { Id = s.Id, CdnPath = s.CdnPath, TileWidth = s.TileWidth, TileHeight = s.TileHeight, SheetWidth = s.SheetWidth, SheetHeight = s.SheetHeight, Columns = s.Columns, Rows = s.Rows }); }
    }
    public string ToJson() { 
        // Each spawn axis falls back on its own when it is 0 or below: PlayerSpawnX 0 with
        // PlayerSpawnY 7 sends SpawnPoint.X and 7. templateId and templateName are null for rooms
        // that are not DungeonRoomV2.
        return JsonSerializer.Serialize(new { 
            seed = Seed, tier = Tier, width = Width, height = Height, tileSize = TileSize, 
            tilesRLE = SerializeTilesRLE(), 
            spawn = new { x = PlayerSpawnX > 0 ? PlayerSpawnX : SpawnPoint.X, y = PlayerSpawnY > 0 ? PlayerSpawnY : SpawnPoint.Y }, 
            exit = new { x = ExitX, y = ExitY }, 
            rooms = Rooms.Select(r => new { x = r.X, y = r.Y, w = r.Width, h = r.Height, type = r.Type.ToString(), templateId = (r as DungeonRoomV2)?.TemplateId, templateName = (r as DungeonRoomV2)?.TemplateName }), 
            mobs = MobSpawns.Select(m => new { id = m.Id, x = m.X, y = m.Y, type = m.MobType.ToString(), roomIndex = m.RoomIndex }), 
            chests = ChestSpawns.Select(c => new { id = c.Id, x = c.X, y = c.Y, type = c.ChestType.ToString(), roomIndex = c.RoomIndex }), 
            objects = Objects.Select(o => new { x = o.X, y = o.Y, id = o.ObjectTemplateId, name = o.Name, type = o.Type, sheetId = o.SpriteSheetId, frame = o.FrameIndex, blocks = o.BlocksMovement, interact = o.IsInteractable, trap = o.IsTrap, damage = o.TrapDamage, loot = o.LootTableId }), 
            tileSheets = TileMapSheets.Select(s => new { id = s.Id, path = s.CdnPath, tileW = s.TileWidth, tileH = s.TileHeight, sheetW = s.SheetWidth, sheetH = s.SheetHeight, cols = s.Columns, rows = s.Rows }), 
            visualTiles = TileDetails.Select(t => new { x = t.X, y = t.Y, tid = t.TileDefinitionId, sid = t.SheetId, f = t.FrameIndex, l = t.Layer, r = t.Rotation, fx = t.FlipX, fy = t.FlipY }) 
        }); 
    }
    /// <summary>
    /// Uses the same spawn rule as ToJson. Rooms drop template data, mobs and chests drop
    /// roomIndex, and objects keep only position, id, type and blocking. No sheets or visual tiles
    /// are sent.
    /// </summary>
    public string ToLightJson() { return JsonSerializer.Serialize(new { seed = Seed, tier = Tier, width = Width, height = Height, tileSize = TileSize, tilesRLE = SerializeTilesRLE(), spawn = new { x = PlayerSpawnX > 0 ? PlayerSpawnX : SpawnPoint.X, y = PlayerSpawnY > 0 ? PlayerSpawnY : SpawnPoint.Y }, exit = new { x = ExitX, y = ExitY }, rooms = Rooms.Select(r => new { x = r.X, y = r.Y, w = r.Width, h = r.Height, type = r.Type.ToString() }), mobs = MobSpawns.Select(m => new { id = m.Id, x = m.X, y = m.Y, type = m.MobType.ToString() }), chests = ChestSpawns.Select(c => new { id = c.Id, x = c.X, y = c.Y, type = c.ChestType.ToString() }), objects = Objects.Select(o => new { x = o.X, y = o.Y, id = o.ObjectTemplateId, type = o.Type, blocks = o.BlocksMovement }) }); }
    /// <summary>
    /// Sheet entries here omit rows, unlike in ToJson.
    /// </summary>
    public string ToVisualTileJson() { return JsonSerializer.Serialize(new { sheets = TileMapSheets.Select(s => new { id = s.Id, path = s.CdnPath, tileW = s.TileWidth, tileH = s.TileHeight, sheetW = s.SheetWidth, sheetH = s.SheetHeight, cols = s.Columns }), tiles = TileDetails.Select(t => new { x = t.X, y = t.Y, tid = t.TileDefinitionId, sid = t.SheetId, f = t.FrameIndex, l = t.Layer, r = t.Rotation, fx = t.FlipX, fy = t.FlipY }) }); }
}
