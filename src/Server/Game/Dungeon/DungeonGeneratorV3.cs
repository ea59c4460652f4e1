/*
 * Builds a grid dungeon layout from database content. A palette is chosen by id, then by biome,
 * then at random from all enabled palettes, and its settings and template id lists drive
 * generation. Without a palette, every enabled template of each category is loaded. GenerateAsync
 * then runs a fixed pipeline over the shared Walkable and Tiles grids: place rooms, join them with
 * corridors, assign floor tiles, then wall tiles, scatter objects, and set spawns. Each step
 * relies on the grid state the previous one left. Every random choice draws from one Random seeded
 * in the constructor, so the order of draws shapes the result.
 */
using System.Text.Json;
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace Server.Game.Dungeon;

/// <summary>
/// Dungeon generator that uses stored TileMapSheets, TileDefinitions, and templates
/// with comprehensive logging for debugging
/// </summary>
public class DungeonGeneratorV3
{
    // Misc support properties
    public static bool VerboseLogging { get; set; } = true;
    /// <summary>
    /// Checked only in FillFloorTiles; when true, every placed floor tile is logged, which can mean
    /// thousands of lines on large maps. Static, so it affects all instances at once.
    /// </summary>
    public static bool LogEveryTile { get; set; } = false;
    /// <summary>
    /// Holds the names of floor templates that actually resolved to a tile, each name at most once.
    /// Two templates that share a name appear once. Read it after GenerateAsync.
    /// </summary>
    public List<string> UsedFloorTemplates { get; } = new();
    public List<string> UsedWallTemplates { get; } = new();
    /// <summary>
    /// Filled both by the density-based scatter in PlaceObject and by objects stamped from room
    /// templates.
    /// </summary>
    public List<string> UsedObjectTemplates { get; } = new();
    /// <summary>
    /// A name is recorded as soon as PlaceRoomAsync picks the template, before the overlap check. A
    /// template whose room was then rejected still appears here.
    /// </summary>
    public List<string> UsedRoomTemplates { get; } = new();
    /// <summary>
    /// Only TileGridJson, ObjectPlacementsJson and TilesJson are read with these options.
    /// MobSpawnsJson and ConnectionPointsJson use the default case-sensitive settings, so their
    /// property names must match exactly.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly GameDbContext _db;
    /// <summary>
    /// The single source of randomness for palette choice, corridor width, room placement, template
    /// weighting, object positions and mob counts. Inserting or removing any draw shifts every
    /// later result for the same seed.
    /// </summary>
    private readonly Random _rng;
    private readonly int _seed;
    /// <summary>
    /// Clamped to at least 1 in the constructor. It sets the map size and filters templates by
    /// their MinTier/MaxTier range.
    /// </summary>
    private readonly int _tier;
    /// <summary>
    /// Stays null until LoadPaletteAsync runs. It is also null when no enabled palette exists, in
    /// which case the defaults below stay in force.
    /// </summary>
    private DungeonPalette? _palette;
    /// <summary>
    /// Grows 12 cells per tier and is square. For example, tier 1 gives 72x72 and tier 3 gives
    /// 96x96.
    /// </summary>
    private int MapWidth => 60 + _tier * 12;
    private int MapHeight => 60 + _tier * 12;

    // Loaded from database
    private List<TileTemplate> _floorTemplates = new();
    private List<TileTemplate> _wallTemplates = new();
    private List<TileTemplate> _doorTemplates = new();
    private List<ObjectTemplate> _decorationTemplates = new();
    private List<ObjectTemplate> _containerTemplates = new();
    private List<ObjectTemplate> _trapTemplates = new();
    private List<BuilderRoomTemplate> _roomTemplates = new();
    /// <summary>
    /// Filled by CategorizeRoomTemplates from _roomTemplates. PlaceRoomAsync reads the list
    /// matching the requested room type. When that list is empty, PlaceRoomAsync carves a
    /// procedural rectangle instead.
    /// </summary>
    private List<BuilderRoomTemplate> _entranceRooms = new();
    private List<BuilderRoomTemplate> _exitRooms = new();
    private List<BuilderRoomTemplate> _bossRooms = new();
    private List<BuilderRoomTemplate> _treasureRooms = new();
    private List<BuilderRoomTemplate> _normalRooms = new();
    /// <summary>
    /// Keyed by TileDefinition Id and holds every tile of every enabled sheet. Lookups by sheet and
    /// frame scan Values linearly rather than using this key.
    /// </summary>
    private Dictionary<int, TileDefinition> _tileDefinitions = new();
    /// <summary>
    /// Every loaded sheet is copied into the layout's TileMapSheets at the end, whether or not any
    /// of its tiles were used.
    /// </summary>
    private Dictionary<int, TileMapSheet> _tileSheets = new();

    // Generation parameters
    private int _minRooms = 5;
    /// <summary>
    /// These defaults apply only when no palette is found. LoadPaletteAsync overwrites all of them
    /// from the palette.
    /// </summary>
    private int _maxRooms = 12;
    private int _minRoomWidth = 6;
    private int _maxRoomWidth = 16;
    private int _minRoomHeight = 6;
    private int _maxRoomHeight = 16;
    /// <summary>
    /// The carved thickness is 2*(width/2)+1 cells. Width 3 gives 3 cells, while width 4 also gives
    /// 5, so even widths come out one cell wider.
    /// </summary>
    private int _corridorWidth = 3;
    /// <summary>
    /// Densities are per mille of room area, with integer division. A 12x10 room (area 120) at
    /// density 30 yields 120*30/1000 = 3 decorations. Rooms smaller than 1000/density cells get
    /// none.
    /// </summary>
    private int _decorationDensity = 30;
    private int _trapDensity = 10;
    private int _containerDensity = 20;

    /// <summary>
    /// Only stores the inputs; no database work happens until GenerateAsync. A tier of 0 or below
    /// is raised to 1.
    /// </summary>
    public DungeonGeneratorV3(GameDbContext db, int seed, int tier = 1)
    {
        _db = db;
        _seed = seed;
        _rng = new Random(seed);
        _tier = Math.Max(1, tier);
    }

    /// <summary>
    /// Must run in this order. Palette and templates load first, then tile definitions, which floor
    /// and wall selection need. Rooms are carved before corridors. Floors follow so corridor cells
    /// also get tiles. Walls follow floors because they look for non-walkable cells next to
    /// walkable ones. Objects come after tiles, and spawns come last so they can read mob data
    /// stamped from templates.
    /// </summary>
    public async Task<DungeonLayoutV2> GenerateAsync(int? paletteId = null, string? biome = null)
    {
        Log($" Starting generation: seed={_seed}, tier={_tier}, palette={paletteId}, biome={biome}");

        await LoadPaletteAsync(paletteId, biome);
        await LoadTileDataAsync();

        var layout = new DungeonLayoutV2(MapWidth, MapHeight);
        layout.Seed = _seed;
        layout.Tier = _tier;

        // Initialize all as non-walkable (dirt/wall)
        for (int y = 0; y < MapHeight; y++)
            for (int x = 0; x < MapWidth; x++)
            {
                // Tile id 0 marks "no tile yet". FillFloorTiles and PlaceWallTiles only fill cells
                // that still hold 0.
                layout.Walkable[x, y] = false;
                layout.Tiles[x, y] = 0;
            }

        var rooms = await GenerateRoomsAsync(layout);
        // Rooms are added in placement order. SetSpawnPoints uses that same order for RoomIndex,
        // so the two must stay aligned.
        layout.Rooms.AddRange(rooms);

        // Corridors only flip Walkable. Their tiles come from FillFloorTiles, which is why it runs
        // afterwards.
        ConnectRooms(layout, rooms);
        FillFloorTiles(layout);
        PlaceWallTiles(layout);
        await PlaceObjectsAsync(layout, rooms);
        SetSpawnPoints(layout, rooms);

        foreach (var sheet in _tileSheets.Values)
        {
            layout.TileMapSheets.Add(new TileMapSheetInfo
            {
                Id = sheet.Id,
                CdnPath = sheet.CdnPath ?? "",
                TileWidth = sheet.TileWidth,
                TileHeight = sheet.TileHeight,
                SheetWidth = sheet.SheetWidth,
                SheetHeight = sheet.SheetHeight,
                Columns = sheet.Columns
            });
        }

        Log($" Generation complete: {rooms.Count} rooms, {layout.TileDetails.Count} tiles, {layout.Objects.Count} objects, {layout.TileMapSheets.Count} sheets");
        return layout;
    }

    #region Data Loading

    /// <summary>
    /// Resolves the palette in three stages, each tried only if the previous left _palette null:
    /// explicit id, then a random enabled palette of the given biome, then a random enabled palette
    /// of any biome. Whatever is found sets the generation parameters and decides how templates are
    /// loaded.
    /// </summary>
    private async Task LoadPaletteAsync(int? paletteId, string? biome)
    {
        Log("--- Loading Palette ---");

        if (paletteId.HasValue)
        {
            // FindAsync looks up by key only and does not check IsEnabled, so a disabled palette
            // requested by id is still used.
            _palette = await _db.DungeonPalettes.FindAsync(paletteId.Value);
            if (_palette != null)
                Log($"Loaded palette by ID: {_palette.Id} - '{_palette.Name}'");
            else
                Log($"WARNING: Palette ID {paletteId} not found!");
        }

        if (_palette == null && !string.IsNullOrEmpty(biome))
        {
            var biomePalettes = await _db.DungeonPalettes
                .Where(p => p.IsEnabled && p.Biome == biome)
                .ToListAsync();

            Log($"Found {biomePalettes.Count} palettes for biome '{biome}'");

            if (biomePalettes.Count > 0)
            {
                // This draw happens before any room is placed, so the palette pool size also
                // affects every later random result.
                _palette = biomePalettes[_rng.Next(biomePalettes.Count)];
                Log($"Randomly selected palette: {_palette.Id} - '{_palette.Name}'");
            }
        }

        if (_palette == null)
        {
            var allPalettes = await _db.DungeonPalettes.Where(p => p.IsEnabled).ToListAsync();
            Log($"Found {allPalettes.Count} total enabled palettes");
            foreach (var p in allPalettes)
                LogVerbose($"  - Palette {p.Id}: '{p.Name}' (Biome: {p.Biome ?? "none"}, Enabled: {p.IsEnabled})");

            if (allPalettes.Count > 0)
            {
                _palette = allPalettes[_rng.Next(allPalettes.Count)];
                Log($"Randomly selected palette: {_palette.Id} - '{_palette.Name}' (Biome: {_palette.Biome ?? "none"})");
            }
            else
            {
                Log("WARNING: No enabled palettes found in database!");
            }
        }

        if (_palette != null)
        {
            Log($"--- Applying Palette Settings ---");
            Log($"Palette: '{_palette.Name}'");
            Log($"  Biome: {_palette.Biome ?? "none"}");
            Log($"  Rooms: {_palette.MinRooms}-{_palette.MaxRooms}");
            Log($"  Room Size: {_palette.MinRoomWidth}-{_palette.MaxRoomWidth} x {_palette.MinRoomHeight}-{_palette.MaxRoomHeight}");
            Log($"  Corridor Width: {_palette.MinCorridorWidth}-{_palette.MaxCorridorWidth}");
            Log($"  Densities: Decor={_palette.DecorationDensity}%, Trap={_palette.TrapDensity}%, Container={_palette.ContainerDensity}%");

            // From here on, palette values replace every default, including room count and size
            // ranges, with no validation.
            _minRooms = _palette.MinRooms;
            _maxRooms = _palette.MaxRooms;
            _minRoomWidth = _palette.MinRoomWidth;
            _maxRoomWidth = _palette.MaxRoomWidth;
            _minRoomHeight = _palette.MinRoomHeight;
            _maxRoomHeight = _palette.MaxRoomHeight;
            // Drawn once per generation, inclusive of both bounds. Random.Next throws if
            // MinCorridorWidth exceeds MaxCorridorWidth + 1.
            _corridorWidth = _rng.Next(_palette.MinCorridorWidth, _palette.MaxCorridorWidth + 1);
            _decorationDensity = _palette.DecorationDensity;
            _trapDensity = _palette.TrapDensity;
            _containerDensity = _palette.ContainerDensity;

            await LoadTemplatesFromPaletteAsync();
        }
        else
        {
            Log("No palette found - loading ALL enabled templates");
            await LoadAllTemplatesAsync();
        }
    }

    /// <summary>
    /// Loads each category only when the palette lists ids for it. A missing, empty or unparsable
    /// list leaves that category as it was, initially empty. Template Category or Type is not
    /// checked, so the palette ids alone decide membership. Doors and containers skip the tier
    /// filter here.
    /// </summary>
    private async Task LoadTemplatesFromPaletteAsync()
    {
        if (_palette == null) return;

        Log($"--- Loading Templates from Palette ---");

        var floorIds = ParseIds(_palette.FloorTemplateIdsJson);
        var wallIds = ParseIds(_palette.WallTemplateIdsJson);
        var doorIds = ParseIds(_palette.DoorTemplateIdsJson);
        var decorIds = ParseIds(_palette.DecorationIdsJson);
        var containerIds = ParseIds(_palette.ContainerIdsJson);
        var trapIds = ParseIds(_palette.TrapIdsJson);
        var roomIds = ParseIds(_palette.RoomTemplateIdsJson);

        Log($"Palette template IDs:");
        Log($"  Floor IDs: [{string.Join(", ", floorIds)}]");
        Log($"  Wall IDs: [{string.Join(", ", wallIds)}]");
        Log($"  Door IDs: [{string.Join(", ", doorIds)}]");
        Log($"  Decoration IDs: [{string.Join(", ", decorIds)}]");
        Log($"  Container IDs: [{string.Join(", ", containerIds)}]");
        Log($"  Trap IDs: [{string.Join(", ", trapIds)}]");
        Log($"  Room IDs: [{string.Join(", ", roomIds)}]");

        if (floorIds.Any())
        {
            // Tier rule: MinTier must not exceed the current tier, and a MaxTier of 0 means no
            // upper bound. With tier 4, MinTier 1/MaxTier 0 is kept but MinTier 1/MaxTier 3 is
            // dropped.
            _floorTemplates = await _db.TileTemplates
                .Where(t => floorIds.Contains(t.Id) && t.IsEnabled)
                .Where(t => t.MinTier <= _tier && (t.MaxTier == 0 || t.MaxTier >= _tier))
                .ToListAsync();
            Log($"Loaded {_floorTemplates.Count} floor templates");
        }

        if (wallIds.Any())
        {
            _wallTemplates = await _db.TileTemplates
                .Where(t => wallIds.Contains(t.Id) && t.IsEnabled)
                .Where(t => t.MinTier <= _tier && (t.MaxTier == 0 || t.MaxTier >= _tier))
                .ToListAsync();
            Log($"Loaded {_wallTemplates.Count} wall templates");
        }

        if (doorIds.Any())
        {
            _doorTemplates = await _db.TileTemplates
                .Where(t => doorIds.Contains(t.Id) && t.IsEnabled)
                .ToListAsync();
        }

        if (decorIds.Any())
        {
            _decorationTemplates = await _db.ObjectTemplates
                .Where(o => decorIds.Contains(o.Id) && o.IsEnabled)
                .Where(o => o.MinTier <= _tier && (o.MaxTier == 0 || o.MaxTier >= _tier))
                .ToListAsync();
        }

        if (containerIds.Any())
        {
            _containerTemplates = await _db.ObjectTemplates
                .Where(o => containerIds.Contains(o.Id) && o.IsEnabled)
                .ToListAsync();
        }

        if (trapIds.Any())
        {
            _trapTemplates = await _db.ObjectTemplates
                .Where(o => trapIds.Contains(o.Id) && o.IsEnabled)
                .Where(o => o.MinTier <= _tier && (o.MaxTier == 0 || o.MaxTier >= _tier))
                .ToListAsync();
        }

        if (roomIds.Any())
        {
            _roomTemplates = await _db.BuilderRoomTemplates
                .Where(r => roomIds.Contains(r.Id) && r.IsEnabled)
                .Where(r => r.MinTier <= _tier && (r.MaxTier == 0 || r.MaxTier >= _tier))
                .ToListAsync();
            Log($"Loaded {_roomTemplates.Count} room templates from palette IDs: [{string.Join(",", roomIds)}]");
        }
        else
        {
            Log($" Palette has no room template IDs configured");
        }

        // Runs even when no room ids were configured. All categorized lists then stay empty and
        // every room becomes procedural.
        CategorizeRoomTemplates();
        LogTemplateStats();
    }

    /// <summary>
    /// Used when no palette exists. Templates are chosen by Category or Type instead of ids.
    /// Decorations include Furniture and traps include Hazard. Doors are not tier-filtered.
    /// </summary>
    private async Task LoadAllTemplatesAsync()
    {
        _floorTemplates = await _db.TileTemplates
            .Where(t => t.IsEnabled && t.Category == TileTemplateCategory.Floor)
            .Where(t => t.MinTier <= _tier && (t.MaxTier == 0 || t.MaxTier >= _tier))
            .ToListAsync();

        _wallTemplates = await _db.TileTemplates
            .Where(t => t.IsEnabled && t.Category == TileTemplateCategory.Wall)
            .Where(t => t.MinTier <= _tier && (t.MaxTier == 0 || t.MaxTier >= _tier))
            .ToListAsync();

        _doorTemplates = await _db.TileTemplates
            .Where(t => t.IsEnabled && t.Category == TileTemplateCategory.Door)
            .ToListAsync();

        _decorationTemplates = await _db.ObjectTemplates
            .Where(o => o.IsEnabled && (o.Type == ObjectTemplateType.Decoration || o.Type == ObjectTemplateType.Furniture))
            .Where(o => o.MinTier <= _tier && (o.MaxTier == 0 || o.MaxTier >= _tier))
            .ToListAsync();

        _containerTemplates = await _db.ObjectTemplates
            .Where(o => o.IsEnabled && o.Type == ObjectTemplateType.Container)
            .Where(o => o.MinTier <= _tier && (o.MaxTier == 0 || o.MaxTier >= _tier))
            .ToListAsync();

        _trapTemplates = await _db.ObjectTemplates
            .Where(o => o.IsEnabled && (o.Type == ObjectTemplateType.Trap || o.Type == ObjectTemplateType.Hazard))
            .Where(o => o.MinTier <= _tier && (o.MaxTier == 0 || o.MaxTier >= _tier))
            .ToListAsync();

        _roomTemplates = await _db.BuilderRoomTemplates
            .Where(r => r.IsEnabled)
            .Where(r => r.MinTier <= _tier && (r.MaxTier == 0 || r.MaxTier >= _tier))
            .ToListAsync();

        CategorizeRoomTemplates();
        LogTemplateStats();
    }

    /// <summary>
    /// Appends into the per-type lists without clearing them. Any type other than Entrance, Exit,
    /// Boss or Treasure goes to the normal list.
    /// </summary>
    private void CategorizeRoomTemplates()
    {
        foreach (var room in _roomTemplates)
        {
            switch (room.Type)
            {
                case RoomType.Entrance: _entranceRooms.Add(room); break;
                case RoomType.Exit: _exitRooms.Add(room); break;
                case RoomType.Boss: _bossRooms.Add(room); break;
                case RoomType.Treasure: _treasureRooms.Add(room); break;
                default: _normalRooms.Add(room); break;
            }
        }
    }

    private void LogTemplateStats()
    {
        Log($"--- Template Summary ---");
        Log($"  Floor templates: {_floorTemplates.Count}");
        Log($"  Wall templates: {_wallTemplates.Count}");
        Log($"  Door templates: {_doorTemplates.Count}");
        Log($"  Decoration templates: {_decorationTemplates.Count}");
        Log($"  Container templates: {_containerTemplates.Count}");
        Log($"  Trap templates: {_trapTemplates.Count}");
        Log($"  Room templates: {_roomTemplates.Count}");
        Log($"    - Entrance: {_entranceRooms.Count}");
        Log($"    - Exit: {_exitRooms.Count}");
        Log($"    - Boss: {_bossRooms.Count}");
        Log($"    - Treasure: {_treasureRooms.Count}");
        Log($"    - Normal: {_normalRooms.Count}");
    }

    /// <summary>
    /// Eagerly loads the tiles of each enabled sheet. Definitions on disabled sheets are never
    /// loaded, so templates pointing at them fall through to the fallback tiles.
    /// </summary>
    private async Task LoadTileDataAsync()
    {
        Log($"--- Loading Tile Data ---");

        var sheets = await _db.TileMapSheets
            .Include(s => s.Tiles)
            .Where(s => s.IsEnabled)
            .ToListAsync();

        foreach (var sheet in sheets)
        {
            // Assigned by key, so a repeated id overwrites the earlier entry instead of failing.
            _tileSheets[sheet.Id] = sheet;
            Log($"Sheet {sheet.Id}: '{sheet.Name}' ({sheet.SheetWidth}x{sheet.SheetHeight}, TileSize: {sheet.TileWidth}x{sheet.TileHeight})");

            if (sheet.Tiles != null)
            {
                foreach (var tile in sheet.Tiles)
                {
                    // Sets each definition's sheet reference to the loaded sheet object.
                    tile.TileMapSheet = sheet;
                    _tileDefinitions[tile.Id] = tile;
                    LogVerbose($"  - TileDef {tile.Id}: Frame={tile.FrameIndex}, Walkable={tile.IsWalkable}, Name='{tile.Name}'");
                }
                Log($"  -> {sheet.Tiles.Count} tile definitions");
            }
        }

        Log($"Total: {_tileDefinitions.Count} tile definitions from {sheets.Count} sheets");

        var walkable = _tileDefinitions.Values.Count(t => t.IsWalkable);
        var nonWalkable = _tileDefinitions.Values.Count(t => !t.IsWalkable);
        Log($"  Walkable: {walkable}, Non-walkable: {nonWalkable}");
    }

    #endregion

    #region Room Generation

    /// <summary>
    /// Places the entrance around the left quarter and the exit around the right quarter of the
    /// map's middle row. For a 72-wide map these are centres (18,36) and (54,36). Other rooms fill
    /// in at random. The loop allows targetRooms*10 attempts, so crowded maps can end with fewer
    /// rooms than targeted. A failed entrance or exit simply leaves that room out.
    /// </summary>
    private async Task<List<DungeonRoomV2>> GenerateRoomsAsync(DungeonLayoutV2 layout)
    {
        var rooms = new List<DungeonRoomV2>();
        var targetRooms = _rng.Next(_minRooms, _maxRooms + 1);

        Log($"--- Generating {targetRooms} Rooms ---");

        var entrance = await PlaceRoomAsync(layout, rooms, RoomType.Entrance, MapWidth / 4, MapHeight / 2);
        if (entrance != null) rooms.Add(entrance);

        var exit = await PlaceRoomAsync(layout, rooms, RoomType.Exit, 3 * MapWidth / 4, MapHeight / 2);
        if (exit != null) rooms.Add(exit);

        int attempts = 0;
        while (rooms.Count < targetRooms && attempts < targetRooms * 10)
        {
            attempts++;
            var roomType = ChooseRoomType(rooms, targetRooms);
            // These are preferred centres in [4, MapWidth-20). PlaceRoomAsync clamps them so the
            // room fits inside a 2-cell border.
            int x = _rng.Next(4, MapWidth - 20);
            int y = _rng.Next(4, MapHeight - 20);

            var room = await PlaceRoomAsync(layout, rooms, roomType, x, y);
            if (room != null)
            {
                rooms.Add(room);
            }
        }

        return rooms;
    }

    /// <summary>
    /// Forces a boss once the room count reaches target-2 without one, even if no boss templates
    /// exist; the room is then procedural. With target 8, the seventh room is a forced boss.
    /// Otherwise a 0-99 roll gives boss on 0-7 when allowed, and treasure below 20 when treasure
    /// templates exist. That makes treasure 12% or 20% likely, with no limit on its count.
    /// </summary>
    private RoomType ChooseRoomType(List<DungeonRoomV2> existing, int target)
    {
        var hasBoss = existing.Any(r => r.Type == RoomType.Boss);
        var hasTreasure = existing.Any(r => r.Type == RoomType.Treasure);

        if (!hasBoss && existing.Count >= target - 2)
            return RoomType.Boss;

        var roll = _rng.Next(100);
        if (roll < 8 && !hasBoss && _bossRooms.Count > 0)
            return RoomType.Boss;
        if (roll < 20 && _treasureRooms.Count > 0)
            return RoomType.Treasure;
        return RoomType.Normal;
    }

    /// <summary>
    /// Picks a weighted template of the requested type, or random procedural dimensions. It then
    /// tries the preferred spot and up to 15 random spots. A room is accepted only if Intersects
    /// with margin 3 is false against every existing room. Only an accepted room is carved into the
    /// layout, so rejected attempts leave the grids untouched, though they still consume random
    /// draws.
    /// </summary>
    private async Task<DungeonRoomV2?> PlaceRoomAsync(DungeonLayoutV2 layout, List<DungeonRoomV2> existing, RoomType type, int preferX, int preferY)
    {
        var templates = type switch
        {
            RoomType.Entrance => _entranceRooms,
            RoomType.Exit => _exitRooms,
            RoomType.Boss => _bossRooms,
            RoomType.Treasure => _treasureRooms,
            _ => _normalRooms
        };

        BuilderRoomTemplate? template = null;
        int roomWidth, roomHeight;

        if (templates.Count > 0)
        {
            template = SelectWeightedTemplate(templates);
            roomWidth = template.Width;
            roomHeight = template.Height;

            if (!UsedRoomTemplates.Contains(template.Name)) UsedRoomTemplates.Add(template.Name);
        }
        else
        {
            roomWidth = _rng.Next(_minRoomWidth, _maxRoomWidth + 1);
            roomHeight = _rng.Next(_minRoomHeight, _maxRoomHeight + 1);
        }

        // Centers the room on the preferred point, then clamps it inside a 2-cell border. With
        // preferX 18 and width 10, x = 13. Math.Clamp throws if the room is wider than MapWidth -
        // 4.
        int x = Math.Clamp(preferX - roomWidth / 2, 2, MapWidth - roomWidth - 2);
        int y = Math.Clamp(preferY - roomHeight / 2, 2, MapHeight - roomHeight - 2);

        var room = new DungeonRoomV2(x, y, roomWidth, roomHeight)
        {
            Type = type,
            TemplateId = template?.Id ?? 0,
            TemplateName = template?.Name ?? $"Procedural {type}"
        };

        if (existing.Any(r => room.Intersects(r, 3)))
        {
            for (int attempt = 0; attempt < 15; attempt++)
            {
                x = _rng.Next(2, MapWidth - roomWidth - 2);
                y = _rng.Next(2, MapHeight - roomHeight - 2);
                room = new DungeonRoomV2(x, y, roomWidth, roomHeight)
                {
                    Type = type,
                    TemplateId = template?.Id ?? 0,
                    TemplateName = template?.Name ?? $"Procedural {type}"
                };
                if (!existing.Any(r => room.Intersects(r, 3)))
                    break;
            }
            // Reached after all 15 retries. The last candidate is checked again because the loop
            // can also end without a break.
            if (existing.Any(r => room.Intersects(r, 3)))
                return null;
        }

        //  Carve actual floor tiles based on template or procedurally
        if (template != null)
        {
            await StampRoomTemplateAsync(layout, room, template);
        }
        else
        {
            // Procedural room - just carve walkable area
            CarveProceduralRoom(layout, room);
        }

        // Parse connection points from template BEFORE returning
        if (template != null && !string.IsNullOrEmpty(template.ConnectionPointsJson))
        {
            // A malformed ConnectionPointsJson is swallowed. The empty list then triggers the edge
            // defaults below.
            try
            {
                room.ConnectionPoints = JsonSerializer.Deserialize<List<ConnectionPoint>>(template.ConnectionPointsJson) ?? new();
            }
            catch { }
        }

        // Create default connection points at room edges if none defined
        if (room.ConnectionPoints.Count == 0)
        {
            room.ConnectionPoints = CreateDefaultConnectionPoints(room);
        }

        return room;
    }

    #endregion

    #region Object Placement

    /// <summary>
    /// Scatters decorations, then containers, then traps into each room, in that order, so earlier
    /// kinds take free cells first. Entrance rooms get no traps. A failed position search skips
    /// that object rather than retrying, so counts can fall short. Targets are per mille of room
    /// area; a 12x10 room at decor 30, container 20 and trap 10 gets 3, 2 and 1.
    /// </summary>
    private async Task PlaceObjectsAsync(DungeonLayoutV2 layout, List<DungeonRoomV2> rooms)
    {
        Log($" Placing objects (decor:{_decorationDensity}%, trap:{_trapDensity}%, container:{_containerDensity}%)");

        foreach (var room in rooms)
        {
            bool canHaveTraps = room.Type != RoomType.Entrance;

            int roomArea = room.Width * room.Height;
            int decorTarget = (roomArea * _decorationDensity) / 1000;
            int trapTarget = canHaveTraps ? (roomArea * _trapDensity) / 1000 : 0;
            int containerTarget = (roomArea * _containerDensity) / 1000;

            for (int i = 0; i < decorTarget && _decorationTemplates.Count > 0; i++)
            {
                var pos = FindValidObjectPosition(layout, room);
                if (pos.HasValue)
                {
                    var obj = SelectWeightedTemplate(_decorationTemplates);
                    PlaceObject(layout, pos.Value.x, pos.Value.y, obj);
                }
            }

            for (int i = 0; i < containerTarget && _containerTemplates.Count > 0; i++)
            {
                var pos = FindValidObjectPosition(layout, room);
                if (pos.HasValue)
                {
                    var obj = SelectWeightedTemplate(_containerTemplates);
                    PlaceObject(layout, pos.Value.x, pos.Value.y, obj);
                }
            }

            for (int i = 0; i < trapTarget && _trapTemplates.Count > 0; i++)
            {
                var pos = FindValidObjectPosition(layout, room);
                if (pos.HasValue)
                {
                    var obj = SelectWeightedTemplate(_trapTemplates);
                    PlaceObject(layout, pos.Value.x, pos.Value.y, obj);
                }
            }
        }
    }

    /// <summary>
    /// Samples up to 20 cells, excluding the room's outer ring, since offsets run from 1 to
    /// Width-2. A cell qualifies only if it is walkable and no object already sits on it, including
    /// stamped objects. Returns null when every sample fails.
    /// </summary>
    private (int x, int y)? FindValidObjectPosition(DungeonLayoutV2 layout, DungeonRoomV2 room)
    {
        for (int attempt = 0; attempt < 20; attempt++)
        {
            int x = room.X + _rng.Next(1, room.Width - 1);
            int y = room.Y + _rng.Next(1, room.Height - 1);

            if (x >= 0 && x < MapWidth && y >= 0 && y < MapHeight &&
                layout.Walkable[x, y] &&
                !layout.Objects.Any(o => o.X == x && o.Y == y))
            {
                return (x, y);
            }
        }
        return null;
    }

    private void PlaceObject(DungeonLayoutV2 layout, int x, int y, ObjectTemplate? obj)
    {
        // SelectWeightedTemplate returns null for an empty list, which this guard absorbs.
        if (obj == null) return;

        bool isTrap = obj.Type == ObjectTemplateType.Trap || obj.Type == ObjectTemplateType.Hazard;

        layout.Objects.Add(new PlacedObject
        {
            X = x,
            Y = y,
            ObjectTemplateId = obj.Id,
            Name = obj.Name,
            Type = obj.Type.ToString(),
            SpriteSheetId = obj.SpriteSheetId ?? 0,
            FrameIndex = obj.FrameIndex,
            BlocksMovement = obj.BlocksMovement,
            IsInteractable = obj.IsInteractable,
            IsTrap = isTrap,
            TrapDamage = obj.Damage,
            LootTableId = obj.LootTableId
        });

        // Only Walkable changes here. The floor tile placed earlier stays in Tiles and TileDetails
        // under the blocking object.
        if (obj.BlocksMovement)
        {
            layout.Walkable[x, y] = false;
        }

        if (!UsedObjectTemplates.Contains(obj.Name)) UsedObjectTemplates.Add(obj.Name);
    }

    #endregion

    #region Spawn Points

    /// <summary>
    /// Sets the player spawn from the first entrance room and the exit from the first exit room.
    /// Template coordinates are used when set; otherwise the room's integer centre. An entrance at
    /// (13,32) sized 10x8 spawns the player at (18,36). When no such room exists, the layout's
    /// spawn or exit fields are left untouched.
    /// </summary>
    private void SetSpawnPoints(DungeonLayoutV2 layout, List<DungeonRoomV2> rooms)
    {
        var entrance = rooms.FirstOrDefault(r => r.Type == RoomType.Entrance);
        if (entrance != null)
        {
            if (entrance.PlayerSpawnX.HasValue && entrance.PlayerSpawnY.HasValue)
            {
                layout.PlayerSpawnX = entrance.PlayerSpawnX.Value;
                layout.PlayerSpawnY = entrance.PlayerSpawnY.Value;
            }
            else
            {
                layout.PlayerSpawnX = entrance.X + entrance.Width / 2;
                layout.PlayerSpawnY = entrance.Y + entrance.Height / 2;
            }
            layout.SpawnPoint = new DungeonPoint { X = layout.PlayerSpawnX, Y = layout.PlayerSpawnY };
        }

        var exit = rooms.FirstOrDefault(r => r.Type == RoomType.Exit);
        if (exit != null)
        {
            if (exit.ExitX.HasValue && exit.ExitY.HasValue)
            {
                layout.ExitX = exit.ExitX.Value;
                layout.ExitY = exit.ExitY.Value;
            }
            else
            {
                layout.ExitX = exit.X + exit.Width / 2;
                layout.ExitY = exit.Y + exit.Height / 2;
            }
        }

        // Spawn ids run from 0 across all rooms. RoomIndex is the room's position in the rooms
        // list, which matches layout.Rooms.
        int spawnId = 0;
        int roomIndex = 0;
        foreach (var room in rooms)
        {
            foreach (var mobSpawn in room.MobSpawns)
            {
                // Matching is case-insensitive. A null or unrecognised type becomes Normal.
                var mobType = mobSpawn.Type?.ToLower() switch
                {
                    "boss" => DungeonMobSpawnType.Boss,
                    "elite" => DungeonMobSpawnType.Elite,
                    _ => DungeonMobSpawnType.Normal
                };

                // Each template entry expands into Count separate spawns on the same cell. A Count
                // of zero or below adds nothing.
                for (int i = 0; i < mobSpawn.Count; i++)
                {
                    layout.MobSpawns.Add(new DungeonMobSpawn
                    {
                        Id = spawnId++,
                        X = mobSpawn.X,
                        Y = mobSpawn.Y,
                        MobType = mobType,
                        RoomIndex = roomIndex,
                        IsAlive = true
                    });
                }
            }

            // Applies only to rooms with no template spawns, and never to the entrance. A boss
            // room gets 1 boss, treasure 1-2 mobs and any other room, exit included, 2-4. These
            // random cells are not checked for walkability or objects.
            if (room.MobSpawns.Count == 0 && room.Type != RoomType.Entrance)
            {
                int mobCount = room.Type switch
                {
                    RoomType.Boss => 1,
                    RoomType.Treasure => _rng.Next(1, 3),
                    _ => _rng.Next(2, 5)
                };

                var mobType = room.Type == RoomType.Boss ? DungeonMobSpawnType.Boss : DungeonMobSpawnType.Normal;

                for (int i = 0; i < mobCount; i++)
                {
                    int mx = room.X + _rng.Next(1, room.Width - 1);
                    int my = room.Y + _rng.Next(1, room.Height - 1);

                    layout.MobSpawns.Add(new DungeonMobSpawn
                    {
                        Id = spawnId++,
                        X = mx,
                        Y = my,
                        MobType = mobType,
                        RoomIndex = roomIndex,
                        IsAlive = true
                    });
                }
            }

            roomIndex++;
        }

        layout.TotalMobs = layout.MobSpawns.Count;

        Log($" Spawn points: Player=({layout.PlayerSpawnX},{layout.PlayerSpawnY}), Exit=({layout.ExitX},{layout.ExitY}), Mobs={layout.MobSpawns.Count}");
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Chooses an item with probability proportional to a reflected Weight property, defaulting to
    /// 100 when the property is missing or null. The value is unboxed as int, so the property must
    /// hold an int. Weights 100, 50, 50 give a total of 200; rolls 0-99 pick the first, 100-149 the
    /// second and 150-199 the third.
    /// </summary>
    private T? SelectWeightedTemplate<T>(List<T> templates) where T : class
    {
        if (templates.Count == 0) return null;
        // A single item returns without a draw. Going from one template to two therefore adds
        // draws and shifts later random results.
        if (templates.Count == 1) return templates[0];

        int totalWeight = 0;
        var weights = new List<int>();

        foreach (var t in templates)
        {
            int w = 100;
            var prop = t.GetType().GetProperty("Weight");
            if (prop != null)
            {
                w = (int)(prop.GetValue(t) ?? 100);
            }
            weights.Add(w);
            totalWeight += w;
        }

        // A negative total makes Random.Next throw. A total of 0 rolls 0, which never satisfies
        // roll < cumulative, so the final return picks the last item.
        int roll = _rng.Next(totalWeight);
        int cumulative = 0;
        for (int i = 0; i < templates.Count; i++)
        {
            cumulative += weights[i];
            if (roll < cumulative) return templates[i];
        }

        return templates[templates.Count - 1];
    }

    /// <summary>
    /// A null, empty, invalid or JSON-null string all yield an empty list, which callers treat as
    /// "category not configured".
    /// </summary>
    private List<int> ParseIds(string? json)
    {
        if (string.IsNullOrEmpty(json)) return new();
        try { return JsonSerializer.Deserialize<List<int>>(json) ?? new(); }
        catch { return new(); }
    }


    #endregion

    #region Room Template Stamping

    /// <summary>
    /// Stamps a BuilderRoomTemplate into the layout by reading tile grid and placing tiles/objects
    /// This is how archetype grids get onto the map!
    /// </summary>
    private async Task StampRoomTemplateAsync(DungeonLayoutV2 layout, DungeonRoomV2 room, BuilderRoomTemplate template)
    {
        // Applies a room template in four parts: tile grid, fixed objects, mob spawns, then spawn
        // and exit offsets. All template coordinates are relative to the room's top-left corner.
        Log($" Stamping room template '{template.Name}' at ({room.X},{room.Y})");

        //  Read tile grid and carve walkable area AND place tiles
        if (!string.IsNullOrEmpty(template.TileGridJson))
        {
            try
            {
                // Only cells inside the map are written. Cells are not limited to the room's width
                // and height, so a grid larger than the template size spills outside the room.
                var tiles = JsonSerializer.Deserialize<List<RoomTilePlacement>>(template.TileGridJson, _jsonOptions);
                if (tiles != null)
                {
                    foreach (var t in tiles)
                    {
                        int worldX = room.X + t.X;
                        int worldY = room.Y + t.Y;

                        if (worldX >= 0 && worldX < MapWidth && worldY >= 0 && worldY < MapHeight)
                        {
                            // Find the tile definition
                            var tileDef = _tileDefinitions.Values.FirstOrDefault(td =>
                                td.TileMapSheetId == t.SheetId && td.FrameIndex == t.FrameIndex);

                            // A resolved definition fixes both the tile and walkability. Because
                            // Tiles becomes non-zero, floor and wall filling leave this cell alone
                            // even if the definition is non-walkable.
                            if (tileDef != null)
                            {
                                layout.Tiles[worldX, worldY] = tileDef.Id;
                                layout.Walkable[worldX, worldY] = tileDef.IsWalkable;

                                layout.TileDetails.Add(new PlacedTile
                                {
                                    X = worldX,
                                    Y = worldY,
                                    TileDefinitionId = tileDef.Id,
                                    SheetId = t.SheetId,
                                    FrameIndex = t.FrameIndex,
                                    Layer = 0
                                });
                            }
                            else
                            {
                                // No tile definition - still make it walkable from the archetype
                                layout.Walkable[worldX, worldY] = true;
                                // Tiles stays 0 on this path, so FillFloorTiles later also assigns
                                // a floor tile here, and TileDetails ends up with two entries for
                                // the cell.
                                layout.TileDetails.Add(new PlacedTile
                                {
                                    X = worldX,
                                    Y = worldY,
                                    TileDefinitionId = 0,
                                    SheetId = t.SheetId,
                                    FrameIndex = t.FrameIndex,
                                    Layer = 0
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log($" Error parsing TileGridJson: {ex.Message}");
            }
        }

        //  Place objects from ObjectPlacementsJson
        if (!string.IsNullOrEmpty(template.ObjectPlacementsJson))
        {
            try
            {
                // Each placement looks its template up with FindAsync. Unlike the tile grid,
                // coordinates are not bounds-checked before Walkable is indexed, and any exception
                // is swallowed by the empty catch, ending this loop with earlier objects kept.
                var objects = JsonSerializer.Deserialize<List<BuilderObjectPlacement>>(template.ObjectPlacementsJson, _jsonOptions);
                if (objects != null)
                {
                    foreach (var obj in objects)
                    {
                        int worldX = room.X + obj.X;
                        int worldY = room.Y + obj.Y;

                        var objTemplate = await _db.ObjectTemplates.FindAsync(obj.ObjectTemplateId);
                        if (objTemplate != null)
                        {
                            layout.Objects.Add(new PlacedObject
                            {
                                X = worldX,
                                Y = worldY,
                                ObjectTemplateId = objTemplate.Id,
                                Name = objTemplate.Name,
                                Type = objTemplate.Type.ToString(),
                                SpriteSheetId = objTemplate.SpriteSheetId ?? 0,
                                FrameIndex = objTemplate.FrameIndex,
                                BlocksMovement = objTemplate.BlocksMovement,
                                IsInteractable = objTemplate.IsInteractable,
                                IsTrap = objTemplate.Type == ObjectTemplateType.Trap || objTemplate.Type == ObjectTemplateType.Hazard,
                                TrapDamage = objTemplate.Damage,
                                LootTableId = objTemplate.LootTableId
                            });

                            if (objTemplate.BlocksMovement)
                            {
                                layout.Walkable[worldX, worldY] = false;
                            }

                            if (!UsedObjectTemplates.Contains(objTemplate.Name)) UsedObjectTemplates.Add(objTemplate.Name);
                        }
                    }
                }
            }
            catch { }
        }

        //  Parse mob spawns
        if (!string.IsNullOrEmpty(template.MobSpawnsJson))
        {
            try
            {
                // Spawns are converted to world coordinates and kept on the room. SetSpawnPoints
                // later expands them into layout mob spawns.
                var spawns = JsonSerializer.Deserialize<List<BuilderMobSpawn>>(template.MobSpawnsJson);
                if (spawns != null)
                {
                    foreach (var spawn in spawns)
                    {
                        room.MobSpawns.Add(new RoomMobSpawn
                        {
                            X = room.X + spawn.X,
                            Y = room.Y + spawn.Y,
                            Type = spawn.Type,
                            Count = spawn.Count
                        });
                    }
                }
            }
            catch { }
        }

        //  Set spawn points from template
        if (template.PlayerSpawnX.HasValue && template.PlayerSpawnY.HasValue)
        {
            // Both coordinates must be set for the override to apply; SetSpawnPoints otherwise
            // falls back to the room centre.
            room.PlayerSpawnX = room.X + template.PlayerSpawnX.Value;
            room.PlayerSpawnY = room.Y + template.PlayerSpawnY.Value;
        }

        if (template.ExitPortalX.HasValue && template.ExitPortalY.HasValue)
        {
            room.ExitX = room.X + template.ExitPortalX.Value;
            room.ExitY = room.Y + template.ExitPortalY.Value;
        }
    }

    /// <summary>
    /// Carve a simple walkable room for procedural rooms (no template)
    /// </summary>
    private void CarveProceduralRoom(DungeonLayoutV2 layout, DungeonRoomV2 room)
    {
        // Marks every cell of the rectangle walkable, edges included. No tiles are set here:
        // FillFloorTiles assigns them, and walls end up on the ring of cells just outside.
        Log($" Carving procedural room at ({room.X},{room.Y}) size {room.Width}x{room.Height}");

        for (int y = room.Y; y < room.Y + room.Height; y++)
        {
            for (int x = room.X; x < room.X + room.Width; x++)
            {
                if (x >= 0 && x < MapWidth && y >= 0 && y < MapHeight)
                {
                    layout.Walkable[x, y] = true;
                }
            }
        }
    }

    /// <summary>
    /// Offsets are room-local. A 10x8 room gets north (5,0), south (5,7), west (0,4) and east
    /// (9,4), each with the generation's corridor width.
    /// </summary>
    private List<ConnectionPoint> CreateDefaultConnectionPoints(DungeonRoomV2 room)
    {
        return new List<ConnectionPoint>
        {
            new() { X = room.Width / 2, Y = 0, Direction = "north", Width = _corridorWidth },
            new() { X = room.Width / 2, Y = room.Height - 1, Direction = "south", Width = _corridorWidth },
            new() { X = 0, Y = room.Height / 2, Direction = "west", Width = _corridorWidth },
            new() { X = room.Width - 1, Y = room.Height / 2, Direction = "east", Width = _corridorWidth }
        };
    }

    #endregion

    #region Corridors

    /// <summary>
    /// Builds a spanning tree, starting from room 0, which is the entrance when it was placed. Each
    /// pass finds the closest pair of rooms between the connected and unconnected sets by centre
    /// distance, carves a corridor, and moves that room across. n rooms get n-1 corridors. Ties
    /// keep the first pair seen, which follows HashSet enumeration order.
    /// </summary>
    private void ConnectRooms(DungeonLayoutV2 layout, List<DungeonRoomV2> rooms)
    {
        if (rooms.Count < 2) return;

        var connected = new HashSet<int> { 0 };
        var unconnected = new HashSet<int>(Enumerable.Range(1, rooms.Count - 1));

        while (unconnected.Count > 0)
        {
            int bestFrom = -1, bestTo = -1;
            double bestDist = double.MaxValue;

            foreach (var ci in connected)
            {
                foreach (var ui in unconnected)
                {
                    var dist = Distance(rooms[ci], rooms[ui]);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestFrom = ci;
                        bestTo = ui;
                    }
                }
            }

            if (bestFrom >= 0 && bestTo >= 0)
            {
                CarveCorridor(layout, rooms[bestFrom], rooms[bestTo]);
                connected.Add(bestTo);
                unconnected.Remove(bestTo);
            }
            else break;
        }
    }

    /// <summary>
    /// Euclidean distance between integer room centres. Centres (18,36) and (54,36) are 36 apart.
    /// </summary>
    private double Distance(DungeonRoomV2 a, DungeonRoomV2 b)
    {
        int ax = a.X + a.Width / 2, ay = a.Y + a.Height / 2;
        int bx = b.X + b.Width / 2, by = b.Y + b.Height / 2;
        return Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
    }

    /// <summary>
    /// Carves an L-shaped path between the two room centres. A coin flip chooses horizontal at y1
    /// then vertical at x2, or vertical at x1 then horizontal at y2. Both legs share the corner
    /// cell. The path cuts through anything in between, including other rooms, and only changes
    /// Walkable.
    /// </summary>
    private void CarveCorridor(DungeonLayoutV2 layout, DungeonRoomV2 from, DungeonRoomV2 to)
    {
        int x1 = from.X + from.Width / 2, y1 = from.Y + from.Height / 2;
        int x2 = to.X + to.Width / 2, y2 = to.Y + to.Height / 2;

        if (_rng.Next(2) == 0)
        {
            CarveHorizontalCorridor(layout, x1, x2, y1);
            CarveVerticalCorridor(layout, y1, y2, x2);
        }
        else
        {
            CarveVerticalCorridor(layout, y1, y2, x1);
            CarveHorizontalCorridor(layout, x1, x2, y2);
        }
    }

    /// <summary>
    /// Both ends are inclusive, and the band is centred on y. Width 3 carves rows y-1 to y+1 from
    /// minX to maxX. Cells outside the map are skipped.
    /// </summary>
    private void CarveHorizontalCorridor(DungeonLayoutV2 layout, int x1, int x2, int y)
    {
        int minX = Math.Min(x1, x2), maxX = Math.Max(x1, x2);
        int halfW = _corridorWidth / 2;

        for (int x = minX; x <= maxX; x++)
        {
            for (int w = -halfW; w <= halfW; w++)
            {
                int cy = y + w;
                if (x >= 0 && x < MapWidth && cy >= 0 && cy < MapHeight)
                {
                    layout.Walkable[x, cy] = true;
                }
            }
        }
    }

    private void CarveVerticalCorridor(DungeonLayoutV2 layout, int y1, int y2, int x)
    {
        int minY = Math.Min(y1, y2), maxY = Math.Max(y1, y2);
        int halfW = _corridorWidth / 2;

        for (int y = minY; y <= maxY; y++)
        {
            for (int w = -halfW; w <= halfW; w++)
            {
                int cx = x + w;
                if (cx >= 0 && cx < MapWidth && y >= 0 && y < MapHeight)
                {
                    layout.Walkable[cx, y] = true;
                }
            }
        }
    }

    #endregion

    #region Tile Filling

    /// <summary>
    /// Gives every walkable cell that still has tile id 0 a floor tile: corridors, procedural rooms
    /// and stamped cells without a definition. A selection is made per cell, so weighted templates
    /// mix across the floor. A null selection leaves the cell at 0.
    /// </summary>
    private void FillFloorTiles(DungeonLayoutV2 layout)
    {
        Log($"--- Filling Floor Tiles ---");
        Log($"Floor templates available: {_floorTemplates.Count}");

        foreach (var t in _floorTemplates)
        {
            LogTileTemplate(t, "Floor");
        }

        TileDefinition? firstTile = null;
        int tilesPlaced = 0;
        int fallbackCount = 0;

        for (int y = 0; y < MapHeight; y++)
        {
            for (int x = 0; x < MapWidth; x++)
            {
                if (layout.Walkable[x, y] && layout.Tiles[x, y] == 0)
                {
                    var tile = SelectFloorTile(x, y, out bool usedFallback);
                    if (tile != null)
                    {
                        if (firstTile == null)
                        {
                            firstTile = tile;
                            Log($"First selected floor tile: ID={tile.Id}, Name='{tile.Name}', Sheet={tile.TileMapSheetId}, Frame={tile.FrameIndex}");
                        }

                        layout.Tiles[x, y] = tile.Id;

                        layout.TileDetails.Add(new PlacedTile
                        {
                            X = x,
                            Y = y,
                            TileDefinitionId = tile.Id,
                            SheetId = tile.TileMapSheetId,
                            FrameIndex = tile.FrameIndex,
                            Layer = 0
                        });

                        tilesPlaced++;
                        if (usedFallback) fallbackCount++;

                        if (LogEveryTile)
                            Log($"  Floor ({x},{y}): TileDef={tile.Id}, Sheet={tile.TileMapSheetId}, Frame={tile.FrameIndex}{(usedFallback ? " [FALLBACK]" : "")}");
                    }
                }
            }
        }

        Log($"Placed {tilesPlaced} floor tiles ({fallbackCount} used fallback)");
    }

    /// <summary>
    /// Resolution order: pick a weighted floor template, use its PrimaryTileDefinitionId if loaded,
    /// else match the first TilesJson entry by sheet and frame. Failing those, use the lowest-id
    /// walkable definition, then any definition, then null. Only the first TilesJson entry is ever
    /// used. The resolved tile's walkability is not checked.
    /// </summary>
    private TileDefinition? SelectFloorTile(int x, int y, out bool usedFallback)
    {
        usedFallback = false;

        if (_floorTemplates.Count > 0)
        {
            var template = SelectWeightedTemplate(_floorTemplates);
            if (template != null)
            {
                LogVerbose($"SelectFloorTile({x},{y}): Template '{template.Name}' (ID={template.Id})");

                if (template.PrimaryTileDefinitionId.HasValue)
                {
                    LogVerbose($"  Trying PrimaryTileDefinitionId: {template.PrimaryTileDefinitionId.Value}");
                    if (_tileDefinitions.TryGetValue(template.PrimaryTileDefinitionId.Value, out var primaryTile))
                    {
                        if (!UsedFloorTemplates.Contains(template.Name)) UsedFloorTemplates.Add(template.Name);
                        LogVerbose($"  -> Found TileDef {primaryTile.Id} '{primaryTile.Name}'");
                        return primaryTile;
                    }
                    LogVerbose($"  -> NOT FOUND in _tileDefinitions!");
                }

                if (!string.IsNullOrEmpty(template.TilesJson))
                {
                    LogVerbose($"  Trying TilesJson: {template.TilesJson}");
                    try
                    {
                        var placements = JsonSerializer.Deserialize<List<TemplateTilePlacement>>(template.TilesJson, _jsonOptions);

                        if (placements == null)
                        {
                            LogVerbose($"  -> Deserialized to NULL!");
                        }
                        else if (placements.Count == 0)
                        {
                            LogVerbose($"  -> Deserialized to EMPTY list!");
                        }
                        else
                        {
                            var first = placements[0];
                            LogVerbose($"  -> Parsed: SheetId={first.SheetId}, FrameIndex={first.FrameIndex}");

                            var tile = _tileDefinitions.Values.FirstOrDefault(t =>
                                t.TileMapSheetId == first.SheetId && t.FrameIndex == first.FrameIndex);

                            if (tile != null)
                            {
                                if (!UsedFloorTemplates.Contains(template.Name)) UsedFloorTemplates.Add(template.Name);
                                LogVerbose($"  -> Match: TileDef {tile.Id} '{tile.Name}'");
                                return tile;
                            }
                            else
                            {
                                Log($"  -> WARNING: No TileDefinition for Sheet={first.SheetId}, Frame={first.FrameIndex}!");
                                Log($"     Available TileDefinitions for Sheet {first.SheetId}:");
                                foreach (var td in _tileDefinitions.Values.Where(t => t.TileMapSheetId == first.SheetId).Take(5))
                                    Log($"       TileDef {td.Id}: Frame={td.FrameIndex}, '{td.Name}'");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"  -> ERROR parsing TilesJson: {ex.Message}");
                    }
                }
                else
                {
                    LogVerbose($"  TilesJson is empty/null");
                }
            }
        }

        // Reached whenever the template path did not return, including when there are no floor
        // templates at all.
        usedFallback = true;

        var fallback = _tileDefinitions.Values.Where(t => t.IsWalkable).OrderBy(t => t.Id).ToList();
        if (fallback.Count > 0)
        {
            LogVerbose($"SelectFloorTile({x},{y}): FALLBACK TileDef {fallback[0].Id} '{fallback[0].Name}'");
            return fallback[0];
        }

        LogVerbose($"SelectFloorTile({x},{y}): No walkable tiles found!");
        // With no walkable definitions, this takes the dictionary's first value, which is not
        // guaranteed to be the lowest id, or null when no definitions are loaded.
        return _tileDefinitions.Values.FirstOrDefault();
    }

    /// <summary>
    /// Walls go on non-walkable cells with no tile yet that touch a walkable cell in any of eight
    /// directions. Diagonal neighbours are included so room corners get walls. Stamped cells
    /// already holding a tile are skipped.
    /// </summary>
    private void PlaceWallTiles(DungeonLayoutV2 layout)
    {
        Log($"--- Placing Wall Tiles ---");
        Log($"Wall templates available: {_wallTemplates.Count}");

        foreach (var t in _wallTemplates)
        {
            LogTileTemplate(t, "Wall");
        }

        int wallCount = 0;

        for (int y = 0; y < MapHeight; y++)
        {
            for (int x = 0; x < MapWidth; x++)
            {
                if (!layout.Walkable[x, y] && HasAdjacentWalkable(layout, x, y) && layout.Tiles[x, y] == 0)
                {
                    var tile = SelectWallTile(x, y, layout);
                    if (tile != null)
                    {
                        layout.Tiles[x, y] = tile.Id;

                        layout.TileDetails.Add(new PlacedTile
                        {
                            X = x,
                            Y = y,
                            TileDefinitionId = tile.Id,
                            SheetId = tile.TileMapSheetId,
                            FrameIndex = tile.FrameIndex,
                            Layer = 0
                        });

                        wallCount++;
                    }
                }
            }
        }

        Log($"Placed {wallCount} wall tiles");
    }

    /// <summary>
    /// Checks the four orthogonal neighbours, then the four diagonals. Neighbours outside the map
    /// count as non-walkable.
    /// </summary>
    private bool HasAdjacentWalkable(DungeonLayoutV2 layout, int x, int y)
    {
        int[] dx = { 0, 1, 0, -1, 1, 1, -1, -1 };
        int[] dy = { -1, 0, 1, 0, -1, 1, 1, -1 };

        for (int i = 0; i < 8; i++)
        {
            int nx = x + dx[i], ny = y + dy[i];
            if (nx >= 0 && nx < MapWidth && ny >= 0 && ny < MapHeight && layout.Walkable[nx, ny])
                return true;
        }
        return false;
    }

    /// <summary>
    /// Mirrors SelectFloorTile but falls back to the lowest-id non-walkable definition. It returns
    /// null when none exists, leaving that cell without a wall.
    /// </summary>
    private TileDefinition? SelectWallTile(int x, int y, DungeonLayoutV2 layout)
    {
        if (_wallTemplates.Count > 0)
        {
            var template = SelectWeightedTemplate(_wallTemplates);
            if (template != null)
            {
                LogVerbose($"SelectWallTile({x},{y}): Template '{template.Name}' (ID={template.Id})");

                if (template.PrimaryTileDefinitionId.HasValue)
                {
                    LogVerbose($"  Trying PrimaryTileDefinitionId: {template.PrimaryTileDefinitionId.Value}");
                    if (_tileDefinitions.TryGetValue(template.PrimaryTileDefinitionId.Value, out var primaryTile))
                    {
                        if (!UsedWallTemplates.Contains(template.Name)) UsedWallTemplates.Add(template.Name);
                        LogVerbose($"  -> Found TileDef {primaryTile.Id} '{primaryTile.Name}'");
                        return primaryTile;
                    }
                    LogVerbose($"  -> NOT FOUND in _tileDefinitions!");
                }

                if (!string.IsNullOrEmpty(template.TilesJson))
                {
                    LogVerbose($"  Trying TilesJson: {template.TilesJson}");
                    try
                    {
                        var placements = JsonSerializer.Deserialize<List<TemplateTilePlacement>>(template.TilesJson, _jsonOptions);

                        if (placements == null)
                        {
                            LogVerbose($"  -> Deserialized to NULL!");
                        }
                        else if (placements.Count == 0)
                        {
                            LogVerbose($"  -> Deserialized to EMPTY list!");
                        }
                        else
                        {
                            var first = placements[0];
                            LogVerbose($"  -> Parsed: SheetId={first.SheetId}, FrameIndex={first.FrameIndex}");

                            var tile = _tileDefinitions.Values.FirstOrDefault(t =>
                                t.TileMapSheetId == first.SheetId && t.FrameIndex == first.FrameIndex);

                            if (tile != null)
                            {
                                if (!UsedWallTemplates.Contains(template.Name)) UsedWallTemplates.Add(template.Name);
                                LogVerbose($"  -> Match: TileDef {tile.Id} '{tile.Name}'");
                                return tile;
                            }
                            else
                            {
                                Log($"  -> WARNING: No TileDefinition for Sheet={first.SheetId}, Frame={first.FrameIndex}!");
                                Log($"     Available TileDefinitions for Sheet {first.SheetId}:");
                                foreach (var td in _tileDefinitions.Values.Where(t => t.TileMapSheetId == first.SheetId).Take(5))
                                    Log($"       TileDef {td.Id}: Frame={td.FrameIndex}, '{td.Name}'");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"  -> ERROR parsing TilesJson: {ex.Message}");
                    }
                }
                else
                {
                    LogVerbose($"  TilesJson is empty/null");
                }
            }
        }

        var fallback = _tileDefinitions.Values.Where(t => !t.IsWalkable).OrderBy(t => t.Id).ToList();
        if (fallback.Count > 0)
        {
            LogVerbose($"SelectWallTile({x},{y}): FALLBACK TileDef {fallback[0].Id} '{fallback[0].Name}'");
            return fallback[0];
        }

        LogVerbose($"SelectWallTile({x},{y}): No non-walkable tiles found!");
        return null;
    }

    #endregion

    #region Logging

    /// <summary>
    /// Always writes to the console, regardless of VerboseLogging.
    /// </summary>
    private void Log(string message)
    {
        Console.WriteLine($"[DungeonGenV3] {message}");
    }

    /// <summary>
    /// The message string is built by the caller even when VerboseLogging is off.
    /// </summary>
    private void LogVerbose(string message)
    {
        if (VerboseLogging) Console.WriteLine($"[DungeonGenV3] {message}");
    }

    /// <summary>
    /// Diagnostic only. It resolves the first TilesJson entry the same way selection does, but
    /// draws no random numbers, so logging settings never change the generated layout.
    /// </summary>
    private void LogTileTemplate(TileTemplate t, string category)
    {
        Log($"  {category} Template {t.Id}: '{t.Name}'");
        Log($"    Category={t.Category}, Biome={t.Biome ?? "any"}, Tags={t.Tags ?? "none"}");
        Log($"    Weight={t.Weight}, Walkable={t.IsWalkable}, BlocksMovement={t.BlocksMovement}");
        Log($"    PrimaryTileDefinitionId={t.PrimaryTileDefinitionId?.ToString() ?? "NULL"}");

        if (!string.IsNullOrEmpty(t.TilesJson))
        {
            Log($"    TilesJson={t.TilesJson}");

            try
            {
                var placements = JsonSerializer.Deserialize<List<TemplateTilePlacement>>(t.TilesJson, _jsonOptions);
                if (placements?.Count > 0)
                {
                    var first = placements[0];
                    Log($"    -> Parsed: SheetId={first.SheetId}, FrameIndex={first.FrameIndex}");
                    var tile = _tileDefinitions.Values.FirstOrDefault(td =>
                        td.TileMapSheetId == first.SheetId && td.FrameIndex == first.FrameIndex);
                    if (tile != null)
                        Log($"    -> Resolves to TileDef {tile.Id}: '{tile.Name}' (Walkable={tile.IsWalkable})");
                    else
                        Log($"    -> WARNING: No TileDefinition for Sheet={first.SheetId}, Frame={first.FrameIndex}!");
                }
            }
            catch (Exception ex)
            {
                Log($"    -> ERROR: {ex.Message}");
            }
        }
        else
        {
            Log($"    TilesJson=EMPTY");
        }
    }

    #endregion
}
