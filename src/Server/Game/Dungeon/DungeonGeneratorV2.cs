using System.Text.Json;
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace Server.Game.Dungeon;

/// <summary>
/// Database-driven dungeon generator using room templates.
/// Loads room templates from database and assembles dungeons procedurally.
/// </summary>
public class DungeonGeneratorV2
{
    /// <summary>
    /// Source of room templates, tile definitions and tile sheets; only LoadTemplatesAsync reads
    /// it, at the start of GenerateAsync.
    /// </summary>
    private readonly GameDbContext _db;
    /// <summary>
    /// The only source of randomness in the generator. Draws are consumed in call order, so adding,
    /// removing or reordering any _rng call shifts every later choice made for the same seed.
    /// </summary>
    private readonly Random _rng;
    /// <summary>
    /// Kept only to stamp the layout's Seed; the Random above is already built from it.
    /// </summary>
    private readonly int _seed;
    /// <summary>
    /// Clamped to at least 1 in the constructor. It drives the template tier filter, the room
    /// counts, the map size and the mob counts.
    /// </summary>
    private readonly int _tier;
    
    /// <summary>
    /// Built from the merged tile definitions in LoadTemplatesAsync, and reset to null when no
    /// definitions are loaded.
    /// </summary>
    private TileTagIndex? _tagIndex;
    private const string DefaultBiome = "dungeon";
    
    // Corridor dimensions
    private const int MinCorridorWidth = 4;
    /// <summary>
    /// Corridor width is drawn from MinCorridorWidth to MaxCorridorWidth inclusive and then raised
    /// to the wider connection point, so a corridor can end up wider than this bound.
    /// </summary>
    private const int MaxCorridorWidth = 8;
    /// <summary>
    /// Sheet handed to BuildClientTileData. It is the sheet of the first template-referenced tile,
    /// else the first enabled sheet in the database, and its tiles are merged into
    /// _tileDefinitions.
    /// </summary>
    private TileMapSheet? _defaultSheet;
    
    // Tier-based scaling
    private int MinRooms => 5 + _tier * 2;
    /// <summary>
    /// Room count is drawn from MinRooms to MaxRooms inclusive: tier 1 gives 7 to 11 rooms and tier
    /// 3 gives 11 to 17.
    /// </summary>
    private int MaxRooms => 8 + _tier * 3;
    /// <summary>
    /// The map is square: 75 by 75 cells at tier 1 and 105 by 105 at tier 3. Most bounds checks
    /// here use these properties, while a few neighbor helpers use layout.Width and Height, which
    /// GenerateAsync sets to the same values.
    /// </summary>
    private int MapWidth => 60 + _tier * 15;
    private int MapHeight => 60 + _tier * 15;
    
    /// <summary>
    /// Parse tags from comma-separated string
    /// </summary>
    private static HashSet<string> ParseTags(string? tags)
    {
        // Null, empty or blank input yields an empty case-insensitive set, so callers can compare
        // against it without null checks. Otherwise entries are trimmed, blanks are dropped and
        // case-insensitive duplicates are merged, e.g. " Ruins, sewer,,ruins" becomes {Ruins,
        // sewer}.
        if (string.IsNullOrWhiteSpace(tags))
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Count overlapping tags between two sets (case-insensitive)
    /// </summary>
    private static int CountOverlap(HashSet<string> a, HashSet<string> b)
    {
        // Counts the members of a that b contains, using b's comparer. Both sets are
        // case-insensitive where this is called, so {Ruins, Stone} against {stone, Sewer} gives 1.
        if (a.Count == 0 || b.Count == 0) return 0;
        int c = 0;
        foreach (var x in a) if (b.Contains(x)) c++;
        return c;
    }

    /// <summary>
    /// Pick a hallway template matching required tags and direction
    /// </summary>
    private RoomTemplate? SelectHallwayTemplate(HashSet<string> requiredTags, string direction)
    {
        // Returns null when no hallway templates were loaded, which makes ConnectRoomsAsync carve
        // plain corridors instead.
        if (_hallwayTemplates.Count == 0) return null;
        // A straight run needs openings at both ends, so a template must list one connection point
        // facing the travel direction and one facing the opposite way; "east" requires both "east"
        // and "west".
        string needA = direction.ToLower();
        string needB = OppositeDirection(needA);
        RoomTemplate? best = null;
        // Starting below zero lets a direction-valid template with no shared tags still win. A
        // hallway is therefore returned whenever any template passes the direction check.
        int bestScore = -1;
        foreach (var t in _hallwayTemplates)
        {
            int overlap = CountOverlap(requiredTags, ParseTags(t.Tags));
            bool directionOk = true;
            // Templates with no connection data keep directionOk true and stay eligible. So do
            // templates whose JSON throws while being read, because the empty catch leaves the
            // flag untouched.
            if (!string.IsNullOrEmpty(t.ConnectionPointsJson))
            {
                try
                {
                    var cps = JsonSerializer.Deserialize<List<ConnectionPoint>>(t.ConnectionPointsJson);
                    if (cps != null)
                    {
                        // Directions are compared ignoring case, so "East" in the JSON matches the
                        // lower-cased "east" needed here.
                        directionOk = cps.Any(c => c.Direction.Equals(needA, StringComparison.OrdinalIgnoreCase))
                                   && cps.Any(c => c.Direction.Equals(needB, StringComparison.OrdinalIgnoreCase));
                    }
                }
                catch { }
            }
            if (!directionOk) continue;
            // Strict greater-than keeps the earliest template on ties, so the order of the loaded
            // list breaks ties.
            if (overlap > bestScore) { best = t; bestScore = overlap; }
        }
        return best;
    }

    /// <summary>
    /// Stamp a hallway template along a straight run
    /// </summary>
    private bool TryStampHallwayRun(DungeonLayoutV2 layout, RoomTemplate hallway, int x1, int y1, int x2, int y2, int fallbackFloorId, int fallbackSheetId, int fallbackFrameIndex)
    {
        // A run is horizontal when both ends share y and vertical when they share x. Diagonal
        // endpoints return false at once, and a false result makes ConnectRoomsAsync carve that
        // leg plainly instead.
        bool horizontal = y1 == y2;
        bool vertical = x1 == x2;
        if (!horizontal && !vertical) return false;
        // A template without tile data, with JSON that fails to parse, or with zero cells also
        // returns false, sending the caller to the plain carving path.
        if (string.IsNullOrEmpty(hallway.TileDataJson)) return false;
        List<TilePlacement>? cells;
        try { cells = JsonSerializer.Deserialize<List<TilePlacement>>(hallway.TileDataJson); }
        catch { return false; }
        if (cells == null || cells.Count == 0) return false;
        // The template repeats every Width cells along a horizontal run, or every Height cells
        // along a vertical one. The floor of 1 keeps a zero size from stalling the loop.
        int stride = horizontal ? Math.Max(1, hallway.Width) : Math.Max(1, hallway.Height);
        // On the cross axis the copies are centred on the run line: a vertical run at x=20 with a
        // 6-wide template starts each copy at x=17.
        var startX = horizontal ? Math.Min(x1, x2) : (x1 - hallway.Width / 2);
        var startY = vertical ? Math.Min(y1, y2) : (y1 - hallway.Height / 2);
        // The inclusive end of the run: the largest x, or the largest y for a vertical run.
        var runEnd = horizontal ? Math.Max(x1, x2) : Math.Max(y1, y2);
        // Worked example: a horizontal run from x=10 to x=30 with a 6-wide template stamps copies
        // at x=10, 16, 22 and 28. Only each copy's origin is bounded by the run end, so the last
        // copy's cells can reach past x=30.
        int run = horizontal ? Math.Min(x1, x2) : Math.Min(y1, y2);
        for (; run <= runEnd; run += stride)
        {
            int baseX = horizontal ? run : startX;
            int baseY = vertical ? run : startY;
            foreach (var cell in cells)
            {
                int wx = baseX + cell.X;
                int wy = baseY + cell.Y;
                // Cells outside the map are skipped, so a copy near an edge may be only partly
                // stamped.
                if (wx < 0 || wx >= MapWidth || wy < 0 || wy >= MapHeight) continue;
                // Cells that are already walkable are left untouched. Room floors and earlier
                // corridors therefore keep their tiles, and only blocked or empty cells take
                // hallway tiles.
                if (layout.IsWalkable(wx, wy)) continue;
                int tileId = cell.TileDefinitionId;
                var def = _tileDefinitions.GetValueOrDefault(tileId);
                // A cell whose tile ID has no loaded definition gets the corridor floor ID passed
                // in. If that ID has no definition either, the cell counts as walkable and its
                // sheet and frame come from the fallback arguments.
                if (def is null) { tileId = fallbackFloorId; def = _tileDefinitions.GetValueOrDefault(tileId); }
                // The cell's old visual entry is dropped first, so TileDetails holds the stamped
                // tile instead of a stale entry beside it.
                layout.TileDetails.RemoveAll(t => t.X == wx && t.Y == wy);
                layout.Tiles[wx, wy] = tileId;
                // Walkability follows the definition, defaulting to true when none is found.
                if (layout.Walkable is not null) layout.Walkable[wx, wy] = def?.IsWalkable ?? true;
                // ID 0 marks void, so no visual entry is added for it.
                if (tileId > 0) layout.TileDetails.Add(new PlacedTile { X = wx, Y = wy, TileDefinitionId = tileId, SheetId = def?.TileMapSheetId ?? fallbackSheetId, FrameIndex = def?.FrameIndex ?? fallbackFrameIndex, Layer = cell.Layer, Rotation = cell.Rotation, FlipX = cell.FlipX, FlipY = cell.FlipY });
            }
        }
        // True means the run was attempted, even if every cell was off the map or already
        // walkable; the caller then carves nothing for this leg.
        return true;
    }
    /// <summary>
    /// Copied into the layout's TileSize; nothing else in the generator reads it.
    /// </summary>
    private readonly int _tileSize = 32;
    
    // Active dungeon tile family (chosen from floor base tiles tagged TileBaseCore_X)
    private int _activeFamilyId = 1;
    
    // Loaded data - templates grouped by type
	private List<RoomTemplate> _entranceTemplates = new();
	/// <summary>
	/// These per-type lists are replaced on every LoadTemplatesAsync call. PlaceRoomAsync picks
	/// from them, merging the boss and exit lists for both Boss and Exit rooms.
	/// </summary>
	private List<RoomTemplate> _exitTemplates = new();
	private List<RoomTemplate> _bossTemplates = new();
	private List<RoomTemplate> _treasureTemplates = new();
	private List<RoomTemplate> _normalTemplates = new();
	/// <summary>
	/// Hallway templates are never placed as rooms; only SelectHallwayTemplate reads them, when two
	/// rooms are being connected.
	/// </summary>
	private List<RoomTemplate> _hallwayTemplates = new();
    
    // Tile definitions by ID for lookup
    private Dictionary<int, TileDefinition> _tileDefinitions = new();
    
    // Tile definitions grouped by tag for quick selection
    private Dictionary<string, List<TileDefinition>> _tileGroups = new();

        // Cached tags per tile (lowercased)
    private Dictionary<int, HashSet<string>> _tileTags = new();
    
    // Cached sockets per tile (compatibility)
    private Dictionary<int, Dictionary<string, string>> _tileSockets = new();
    
    // Cached socket TYPES per tile (allows multiple types per edge)
    private Dictionary<int, Dictionary<string, HashSet<string>>> _tileSocketTypes = new();
    
    // Resolved sockets per tile (unambiguous single socket per edge for validation)
    private Dictionary<int, TileSocketInfo> _tileSocketsStrict = new();
    
    // Flag to use strict socket matching
    private bool _useStrictSockets = false;

    /// <summary>
    /// Nothing is loaded here; GenerateAsync does the loading. A tier below 1 is raised to 1, so
    /// tier 0 and tier 1 give the same sizes and counts.
    /// </summary>
    public DungeonGeneratorV2(GameDbContext db, int seed, int tier)
    {
        _db = db;
        _seed = seed;
        _tier = Math.Max(1, tier);
        // The seeded generator is first drawn on during loading, by ChooseDungeonFamilyFromSheet
        // when at least one floor family exists. The room count in GenerateAsync and every
        // placement after it draw next.
        _rng = new Random(seed);
    }
    
    // ============================================================
    // LOAD TEMPLATES & TILES FROM DATABASE
    // ============================================================
    
    private async Task LoadTemplatesAsync()
    {
        // Load all dungeon templates for this tier
        var templates = await _db.RoomTemplates
            .Where(r => r.IsEnabled)
            .Where(r => r.MinTier <= _tier && (r.MaxTier == 0 || r.MaxTier >= _tier))
            .ToListAsync();
        
        // Separate by type
        _entranceTemplates = templates.Where(t => t.Type == RoomType.Entrance).ToList();
        // Enabled templates inside the tier window are split by type here; a MaxTier of 0 in the
        // query above means no upper limit. A template whose type matches none of these six lists
        // is loaded but never placed.
        _exitTemplates = templates.Where(t => t.Type == RoomType.Exit).ToList();
        _bossTemplates = templates.Where(t => t.Type == RoomType.Boss).ToList();
        _treasureTemplates = templates.Where(t => t.Type == RoomType.Treasure).ToList();
        _normalTemplates = templates.Where(t => t.Type == RoomType.Normal).ToList();
		_hallwayTemplates = templates.Where(t => t.Type == RoomType.Hallway).ToList();
        
        Console.WriteLine($"[DungeonGenV2] Loaded templates for tier {_tier}: " +
            $"Entrance={_entranceTemplates.Count}, Exit={_exitTemplates.Count}, " +
            $"Boss={_bossTemplates.Count}, Treasure={_treasureTemplates.Count}, Normal={_normalTemplates.Count}, " +
            $"Hallway={_hallwayTemplates.Count}");
        
        // Load ONLY tile definitions referenced by room templates
        _tileDefinitions = new();
        // Collects every distinct tile ID named in any template's TileDataJson, hallways included.
        // A template whose JSON fails to parse adds nothing instead of aborting the load.
        var templateTileIds = templates
            .Where(t => !string.IsNullOrEmpty(t.TileDataJson))
            .SelectMany(t => {
                try { 
                    var td = JsonSerializer.Deserialize<List<TilePlacement>>(t.TileDataJson!);
                    return td?.Select(p => p.TileDefinitionId) ?? Enumerable.Empty<int>();
                }
                catch { return Enumerable.Empty<int>(); }
            })
            .Distinct()
            .ToList();
        
        // When no template names a tile, no tile query runs, and the default sheet is found
        // further down.
        if (templateTileIds.Count > 0)
        {
            // Only the referenced definitions are fetched, each with its sheet included, so a
            // sheet is at hand for the default below.
            var templateTiles = await _db.TileDefinitions
                .Include(t => t.TileMapSheet)
                .Where(t => templateTileIds.Contains(t.Id))
                .ToListAsync();
            
            foreach (var tile in templateTiles)
                _tileDefinitions[tile.Id] = tile;
                
            // The default sheet is the sheet of the first returned tile, so when templates use
            // several sheets the result depends on query order.
            _defaultSheet = templateTiles.FirstOrDefault()?.TileMapSheet;
            Console.WriteLine($"[DungeonGenV2] Loaded {templateTiles.Count} tile definitions referenced by templates");
        }
        else
        {
            Console.WriteLine("[DungeonGenV2] No template tile references found (templates may be disabled or missing TileDataJson)");
        }
        
        // Load default/dungeon tile sheet
        if (_defaultSheet is null)
        {
            // Used only when no template tile supplied a sheet: the first enabled sheet, with its
            // tiles loaded.
            _defaultSheet = await _db.TileMapSheets.Include(s => s.Tiles).FirstOrDefaultAsync(s => s.IsEnabled);
            if (_defaultSheet == null)
                Console.WriteLine("[DungeonGenV2] WARNING: No enabled TileMapSheet found in database!");
        }
        
        // The default sheet's tiles are merged last and overwrite any template-referenced
        // definition with the same ID. Each tile's sheet reference is set to the default sheet so
        // later lookups can read it.
        if (_defaultSheet?.Tiles is not null)
        {
            foreach (var tile in _defaultSheet.Tiles)
            {
                tile.TileMapSheet = _defaultSheet;
                _tileDefinitions[tile.Id] = tile;
            }
            Console.WriteLine($"[DungeonGenV2] Loaded {_defaultSheet.Tiles.Count} tiles from default sheet '{_defaultSheet.Name}'");
        }
        
        Console.WriteLine($"[DungeonGenV2] Total tile definitions merged: {_tileDefinitions.Count}");
        
        // Build tag index, compatibility caches ONCE
        if (_tileDefinitions.Count > 0)
        {
            // Prebuilt tag index
            _tagIndex = new TileTagIndex(_tileDefinitions.Values);
            
            // Cache normalized tags per tile
            _tileTags = _tileDefinitions.Values.ToDictionary(
                t => t.Id,
                t => ParseTags(t.Tags)
            );
            
            // Cache parsed socket types per tile
            _tileSocketTypes = _tileDefinitions.Values.ToDictionary(
                t => t.Id,
                t => ParseSocketTypes(_tileTags[t.Id])
            );
            
            // The tag cache and the socket-type cache are keyed by the same IDs as
            // _tileDefinitions, because both are built from its values. A lookup by a placed ID
            // misses only when that ID has no definition.
            Console.WriteLine($"[DungeonGenV2] Built tag caches: tileTags={_tileTags.Count} socketTypes={_tileSocketTypes.Count}");
            
            // Build strict socket mapping from custom socket enum fields
            _tileSocketsStrict = _tileDefinitions.Values.ToDictionary(
                t => t.Id,
                t => new TileSocketInfo
                {
                    N = t.SocketN, E = t.SocketE, S = t.SocketS, W = t.SocketW,
                    NCustom = t.SocketNCustom, ECustom = t.SocketECustom, 
                    SCustom = t.SocketSCustom, WCustom = t.SocketWCustom
                }
            );
            
            // The strict cache holds the socket enum fields of every definition, walls included.
            // GetSocketIdStrict reads any ID missing from it as Closed on every edge.
            Console.WriteLine($"[DungeonGenV2] Built strict socket cache for {_tileSocketsStrict.Count} tiles");
            
            // Debug: count all-Open tiles
            int openCount = _tileSocketsStrict.Values.Count(s => s.IsAllOpen);
            // These counts cover every loaded definition, not only floors. A tile is mixed when it
            // is neither Open nor Closed on all four edges.
            int closedCount = _tileSocketsStrict.Values.Count(s => s.IsAllClosed);
            int mixedCount = _tileSocketsStrict.Count - openCount - closedCount;
            Console.WriteLine($"[DungeonGenV2] Socket distribution: AllOpen={openCount}, AllClosed={closedCount}, Mixed={mixedCount}");
            Console.WriteLine($"[DungeonGenV2] Socket distribution: AllOpen={openCount}, AllClosed={closedCount}, Mixed={mixedCount}");
            
            // Enable strict mode if we have enough sockets populated
            _useStrictSockets = openCount > 0 || mixedCount > 0;
            // Strict mode turns on when any tile has a non-Closed edge, so it stays off only when
            // every loaded definition is Closed on all four edges. The flag then selects exact
            // socket IDs or tag-based sockets in EdgeSocketsCompatible, CarveBasicRoom,
            // RepairRoomFloorSockets and ConnectRoomsAsync.
            Console.WriteLine($"[DungeonGenV2] Using strict socket matching: {_useStrictSockets}");
            
            // Validate tile socket configuration (diagnostic)
            if (_useStrictSockets)
            {
                // Diagnostic only: logs floor tiles with problem sockets and changes no state.
                ValidateTileSocketConfiguration();
            }
        }
        else
        {
            // Resetting every cache stops results from an earlier load on this instance from
            // leaking into a run that loads no tiles.
            _tagIndex = null;
            _tileTags = new();
            _tileSocketTypes = new();
            _tileSocketsStrict = new();
            _useStrictSockets = false;
            Console.WriteLine("[DungeonGenV2] WARNING: No tile definitions available; tag index/caches not built.");
        }
        // Choose dungeon tile family from floor base core tags
        ChooseDungeonFamilyFromSheet();
    }
    
    /// <summary>
    /// Any positive ID counts as placed, walls included, so neighbor socket checks consider walls
    /// too. Coordinates outside the layout count as empty instead of throwing.
    /// </summary>
    private bool HasPlacedTile(DungeonLayoutV2 layout, int x, int y)
    {
        if (x < 0 || x >= layout.Width || y < 0 || y >= layout.Height) return false;
        return layout.Tiles[x, y] > 0;
    }

    // ============================================================
    // STRICT SOCKET MATCHING
    // ============================================================
    
    /// <summary>
    /// Get resolved socket ID for a tile in a specific direction
    /// </summary>
    private string GetSocketIdStrict(int tileId, string edge)
    {
        // An ID with no strict entry, such as a tile without a definition, reads as Closed on
        // every edge.
        if (!_tileSocketsStrict.TryGetValue(tileId, out var info))
            return "Closed";
        
        return info.GetSocketId(edge);
    }
    
    /// <summary>
    /// Check if two tiles can connect across a specific edge
    /// </summary>
    private bool AreSocketsCompatibleStrict(int tileAId, string edgeA, int tileBId, string edgeB)
    {
        // Both sides must resolve to the same ID, ignoring case: Open meets Open and Custom:Arch
        // meets Custom:Arch, but Open never meets Custom:Arch here. Only ScoreSocketMatchRelaxed
        // accepts that pair.
        var socketA = GetSocketIdStrict(tileAId, edgeA);
        var socketB = GetSocketIdStrict(tileBId, edgeB);
        
        // Exact (case-insensitive) match only (strict mode)
        return socketA.Equals(socketB, StringComparison.OrdinalIgnoreCase);
    }
    
    /// <summary>
    /// Check if a tile satisfies all constraints from placed neighbors (strict mode)
    /// </summary>
    private bool IsCompatibleWithNeighborsStrict(DungeonLayoutV2 layout, int x, int y, int tileId)
    {
        // Check north neighbor
        if (y > 0 && HasPlacedTile(layout, x, y - 1))
        {
            // Each placed neighbor's facing edge is checked against this tile's edge toward it;
            // the tile above must offer on its S edge the same socket ID this tile offers on N.
            // Empty or off-map neighbors impose nothing.
            int neighborId = layout.Tiles[x, y - 1];
            if (!AreSocketsCompatibleStrict(tileId, "N", neighborId, "S"))
                return false;
        }
        
        // Check south neighbor
        if (y < layout.Height - 1 && HasPlacedTile(layout, x, y + 1))
        {
            int neighborId = layout.Tiles[x, y + 1];
            if (!AreSocketsCompatibleStrict(tileId, "S", neighborId, "N"))
                return false;
        }
        
        // Check west neighbor
        if (x > 0 && HasPlacedTile(layout, x - 1, y))
        {
            int neighborId = layout.Tiles[x - 1, y];
            if (!AreSocketsCompatibleStrict(tileId, "W", neighborId, "E"))
                return false;
        }
        
        // Check east neighbor
        if (x < layout.Width - 1 && HasPlacedTile(layout, x + 1, y))
        {
            int neighborId = layout.Tiles[x + 1, y];
            if (!AreSocketsCompatibleStrict(tileId, "E", neighborId, "W"))
                return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// Get required sockets for a position based on placed neighbors (strict mode)
    /// </summary>
    private Dictionary<string, string> GetRequiredSocketsStrict(DungeonLayoutV2 layout, int x, int y)
    {
        // Keys name this cell's own edges and values are the socket IDs its neighbors present
        // toward it. A cell with no placed neighbors yields an empty map, which every tile
        // satisfies.
        var required = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        
        // North neighbor
        if (y > 0 && HasPlacedTile(layout, x, y - 1))
        {
            int neighborId = layout.Tiles[x, y - 1];
            // Our N must match their S
            required["N"] = GetSocketIdStrict(neighborId, "S");
        }
        
        // South neighbor
        if (y < layout.Height - 1 && HasPlacedTile(layout, x, y + 1))
        {
            int neighborId = layout.Tiles[x, y + 1];
            required["S"] = GetSocketIdStrict(neighborId, "N");
        }
        
        // West neighbor
        if (x > 0 && HasPlacedTile(layout, x - 1, y))
        {
            int neighborId = layout.Tiles[x - 1, y];
            required["W"] = GetSocketIdStrict(neighborId, "E");
        }
        
        // East neighbor
        if (x < layout.Width - 1 && HasPlacedTile(layout, x + 1, y))
        {
            int neighborId = layout.Tiles[x + 1, y];
            required["E"] = GetSocketIdStrict(neighborId, "W");
        }
        
        return required;
    }
    
    /// <summary>
    /// Check if a tile satisfies strict socket requirements
    /// </summary>
    private bool SatisfiesSocketRequirementsStrict(int tileId, Dictionary<string, string> required)
    {
        // Every required edge must match exactly; an empty requirement map always passes.
        foreach (var (dir, requiredId) in required)
        {
            var tileSocket = GetSocketIdStrict(tileId, dir);
            if (!tileSocket.Equals(requiredId, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }
    
    /// <summary>
    /// Pick floor tile using strict socket matching
    /// </summary>
    private TileDefinition? PickRandomFloorTileStrict(
        DungeonLayoutV2 layout, int x, int y, int familyId, double varianceChance = 0.25)
    {
        // Candidates come from the family's core tag TileBaseCore_{id} and its variance tag
        // TileBase_{id}. A tile carrying both tags appears in both pools.
        var required = GetRequiredSocketsStrict(layout, x, y);
        
        // Get candidate tiles in family
        string primaryTag = $"TileBaseCore_{familyId}";
        string varianceTag = $"TileBase_{familyId}";
        
        // First pass: perfect matches only
        var primary = _tileDefinitions.Values
            .Where(t => t.Type == TileType.Floor)
            .Where(t => HasTag(t, primaryTag))
            .Where(t => SatisfiesSocketRequirementsStrict(t.Id, required))
            .ToList();
        
        var variance = _tileDefinitions.Values
            .Where(t => t.Type == TileType.Floor)
            .Where(t => HasTag(t, varianceTag))
            .Where(t => SatisfiesSocketRequirementsStrict(t.Id, required))
            .ToList();
        
        // STRICT: No fallback - if no compatible tiles, return null
        if (primary.Count == 0 && variance.Count == 0)
        {
            // With no exact match there is no relaxation step; null goes back to the caller.
            return null;
        }
        
        // Select from compatible pool
        bool useVariance = _rng.NextDouble() < varianceChance;
        // With the default varianceChance of 0.25, about one pick in four tries the variance pool
        // first. An empty chosen pool falls back to the other pool, which the check above
        // guarantees is non-empty.
        var pool = useVariance ? variance : primary;
        
        if (pool.Count == 0)
            pool = useVariance ? primary : variance;
        
        return pool[_rng.Next(pool.Count)];
    }

    /// <summary>
    /// Validate tile socket configuration for debugging
    /// </summary>
    private void ValidateTileSocketConfiguration()
    {
        // Only floor tiles are examined here, and the counts are logged, not stored.
        var floorTiles = _tileDefinitions.Values
            .Where(t => t.Type == TileType.Floor)
            .ToList();
        
        int openCount = 0, closedCount = 0, mixedCount = 0;
        
        foreach (var tile in floorTiles)
        {
            if (!_tileSocketsStrict.TryGetValue(tile.Id, out var socketInfo))
            {
                Console.WriteLine($"[Socket] WARNING: Floor tile {tile.Id} '{tile.Name}' has no socket info!");
                continue;
            }
            
            if (socketInfo.IsAllOpen) openCount++;
            else if (socketInfo.IsAllClosed) closedCount++;
            else mixedCount++;
            
            if (socketInfo.IsAllClosed)
            {
                Console.WriteLine($"[Socket] WARNING: Floor tile {tile.Id} '{tile.Name}' has ALL Closed sockets - cannot connect!");
            }
        }
        
        Console.WriteLine($"[Socket] Floor tile validation: {openCount} all-open, {closedCount} all-closed, {mixedCount} mixed");
        
        // An empty floor list also reaches this warning, since the open count stays zero.
        if (openCount == 0)
        {
            Console.WriteLine($"[Socket] WARNING: No floor tiles with Open sockets - dungeon generation may fail!");
        }
    }

    /// <summary>
    /// Decide the type of the next room to place based on what already exists
    /// </summary>
    private RoomType DetermineNextRoomType(List<DungeonRoomV2> existing, int targetCount)
    {
        // The boss check comes first: with no boss yet and existing.Count at least targetCount -
        // 2, Boss is returned without a roll. With a target of 9 that happens once 7 rooms exist.
        // Neither Entrance nor Exit is ever returned.
        bool hasBoss = existing.Any(r => r.Type == RoomType.Boss);
        bool hasTreasure = existing.Any(r => r.Type == RoomType.Treasure);
        
        // Force a boss room near the end
        if (!hasBoss && existing.Count >= targetCount - 2)
            return RoomType.Boss;
        
        // Rolls 0 to 4 give Boss while no boss exists. Every other roll below 25 gives Treasure
        // whether or not a treasure room already exists, and rolls 25 to 99 give Normal, so about
        // three rooms in four are normal.
        int roll = _rng.Next(100);
        if (roll < 5 && !hasBoss) return RoomType.Boss;
        if (roll < 15 && !hasTreasure) return RoomType.Treasure;
        if (roll < 25) return RoomType.Treasure;
        return RoomType.Normal;
    }

    // ============================================================
    // GENERATE DUNGEON
    // ============================================================
    
    public async Task<DungeonLayoutV2> GenerateAsync()
    {
        // Load templates from database
        await LoadTemplatesAsync();
        
        // Create empty layout
        var layout = new DungeonLayoutV2
        {
            Seed = _seed,
            Tier = _tier,
            Width = MapWidth,
            Height = MapHeight,
            TileSize = _tileSize
        };
        
        // Initialize tile grid with void (0)
        layout.Tiles = new int[MapWidth, MapHeight];
        // Loading has finished at this point, so the caches and the active family are set. The
        // grids start as 0 (void) and false (blocked). Rooms, corridors and walls then write
        // Tiles, Walkable and TileDetails together, and later steps read all three.
        layout.Walkable = new bool[MapWidth, MapHeight];
        layout.TileDetails = new List<PlacedTile>();
        
        // Determine room count
        var targetRoomCount = _rng.Next(MinRooms, MaxRooms + 1);
        
        // The steps run in a fixed order: place rooms, force a boss, sort by distance from the
        // entrance, link rooms, add loop links, then spawns, auto-walls and client data. Walls
        // come after every corridor so they wrap the final floor, and client data comes last so it
        // sees every tile.
        var rooms = new List<DungeonRoomV2>();
        var attempts = 0;
        // Failed placements still use up attempts: a target of 9 rooms allows 270 tries before the
        // loop gives up with fewer rooms.
        var maxAttempts = targetRoomCount * 30;
        
        // Place entrance room first (near center-left)
        var entranceRoom = await PlaceRoomAsync(layout, rooms, RoomType.Entrance, 5, 5);
        // The preferred point (5,5) is clamped inside PlaceRoomAsync, so the entrance sits near
        // the low-x, low-y corner, at least 2 cells from each edge.
        if (entranceRoom is not null)
        {
            rooms.Add(entranceRoom);
            Console.WriteLine($"[DungeonGenV2] Placed entrance room: {entranceRoom.TemplateName ?? "fallback"} at ({entranceRoom.X},{entranceRoom.Y})");
        }
        
        // Place remaining rooms using templates
        while (rooms.Count < targetRoomCount && attempts < maxAttempts)
        {
            attempts++;
            
            // Determine room type based on progression
            var roomType = DetermineNextRoomType(rooms, targetRoomCount);
            
            // Get spawn point from a connected room
            var connectTo = rooms[_rng.Next(rooms.Count)];
            // Each attempt aims within 20 cells of a random existing room's centre, clamped to
            // 2..Map-15 on each axis; on a 75-cell map, a centre at 50 plus an offset of 20 clamps
            // to 60.
            var offsetX = _rng.Next(-20, 21);
            var offsetY = _rng.Next(-20, 21);
            var preferX = Math.Clamp(connectTo.X + connectTo.Width / 2 + offsetX, 2, MapWidth - 15);
            var preferY = Math.Clamp(connectTo.Y + connectTo.Height / 2 + offsetY, 2, MapHeight - 15);
            
            // A null result means no free position was found for the drawn template or size. The
            // loop tries again with a fresh type, anchor room and offset.
            var newRoom = await PlaceRoomAsync(layout, rooms, roomType, preferX, preferY);
            if (newRoom is not null)
            {
                rooms.Add(newRoom);
                Console.WriteLine($"[DungeonGenV2] Placed {roomType} room: {newRoom.TemplateName ?? "fallback"} at ({newRoom.X},{newRoom.Y})");
            }
        }
        
        Console.WriteLine($"[DungeonGenV2] Placed {rooms.Count}/{targetRoomCount} rooms after {attempts} attempts");
        
        // Ensure we have a boss room
        var bossRoom = rooms.FirstOrDefault(r => r.Type == RoomType.Boss);
        // Relabelling changes only the room's type; tiles carved from its original template stay
        // as they were. A single-room dungeon gets no boss.
        if (bossRoom == null && rooms.Count > 1)
        {
            // Make the last placed room a boss room
            rooms[^1].Type = RoomType.Boss;
        }
        
        // Reorder so entrance is first
        entranceRoom = rooms.FirstOrDefault(r => r.Type == RoomType.Entrance) ?? rooms[0];
        // Sorting by distance from the entrance puts it at index 0, because its own distance is 0;
        // the connected set below starts from that index.
        rooms = rooms.OrderBy(r => Distance(entranceRoom, r)).ToList();
        
        // Track connected sets for path generation
        var connected = new HashSet<int> { 0 }; // Entrance is connected
        
        // Connect all rooms using tile-based pathfinding
        Console.WriteLine($"[DungeonGenV2] Connecting {rooms.Count} rooms...");
        // Each room links to the closest room already joined, so the links form a tree rooted at
        // the entrance and every room gets at least one corridor. With rooms sorted A, B, C, room
        // C joins whichever of A or B has the nearer centre.
        for (var i = 1; i < rooms.Count; i++)
        {
            // Find nearest connected room
            var nearestConnected = connected.OrderBy(c => Distance(rooms[c], rooms[i])).First();
            
            await ConnectRoomsAsync(layout, rooms[nearestConnected], rooms[i]);
            connected.Add(i);
            Console.WriteLine($"[DungeonGenV2] Connected room {i} ({rooms[i].Type}) to room {nearestConnected}");
        }
        
        // Add some extra connections for loops
        for (int i = 0; i < rooms.Count / 4; i++)
        {
            // Extra links make loops: rooms.Count / 4 random pairs are tried, e.g. 2 tries for 10
            // rooms. A pair is joined only when the two rooms are distinct and their centres are
            // under 30 cells apart.
            var roomIndex = _rng.Next(rooms.Count);
            var otherIndex = _rng.Next(rooms.Count);
            if (roomIndex != otherIndex && Distance(rooms[roomIndex], rooms[otherIndex]) < 30)
            {
                await ConnectRoomsAsync(layout, rooms[roomIndex], rooms[otherIndex]);
            }
        }
        
        // Place spawn point
        layout.SpawnPoint = new DungeonPoint(entranceRoom.CenterX, entranceRoom.CenterY);
        
        // Place monsters and chests
        GenerateSpawns(rooms, layout);
        
        // Store rooms
        layout.Rooms = rooms.Cast<DungeonRoom>().ToList();
        
        // Auto-generate walls around floor tiles
        GenerateAutoWalls(layout);
        
        // Build and cache client tile data for faster subsequent loads
        layout.BuildClientTileData(_tileDefinitions, _defaultSheet);
        
        Console.WriteLine($"[DungeonGenV2] Generation complete: {rooms.Count} rooms, {layout.TileDetails.Count} visual tiles, {layout.TileMapSheets.Count} sheets");
        
        return layout;
    }
    
    /// <summary>
    /// Build structured socket types from tag list (e.g. "SocketN=Open", "SocketE", etc)
    /// Preserves custom tags alongside normalized edge entries.
    /// Backward compatible with plain "SocketN" tags.
    /// </summary>
    private static Dictionary<string, HashSet<string>> ParseSocketTypes(HashSet<string> tags)
    {
        // All four edges start with an empty set, so every parsed result has N, E, S and W keys
        // even when a tile has no socket tags.
        var edges = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["N"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            ["E"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            ["S"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            ["W"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        };
        
        // Parse tags like: SocketN, SocketN=Open, SocketN_Open
        // Also parse custom tags: SocketN_Custom
        foreach (var t in tags)
        {
            if (!t.StartsWith("Socket", StringComparison.OrdinalIgnoreCase))
                continue;
            
            // A colon is read like an equals sign, so "SocketE:Stone" and "SocketE=Stone" both put
            // Stone on the E edge.
            var normalized = t.Replace(":", "=", StringComparison.Ordinal);
            string edgeKey = normalized;
            string value = "";
            
            int eq = normalized.IndexOf('=');
            if (eq >= 0)
            {
                edgeKey = normalized[..eq];
                value = normalized[(eq + 1)..].Trim();
            }
            else
            {
                // Handle SocketN_Open style
                var parts = normalized.Split('_', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Without an equals sign, the first underscore splits edge from type:
                // "SocketW_Open" puts Open on W and "SocketN_Custom_Arch" puts Custom_Arch on N. A
                // bare "SocketN" keeps an empty type.
                if (parts.Length == 2)
                {
                    edgeKey = parts[0];
                    value = parts[1];
                }
            }
            
            // Bare "Socket" has no edge letter and is skipped.
            if (edgeKey.Length < "Socket".Length + 1) 
                continue;
            
            string dir = edgeKey["Socket".Length..];
            // The edge must be exactly one upper-case N, E, S or W, because this pattern compares
            // ordinally; "SocketNE" and "Socketn" are ignored.
            if (dir is not ("N" or "E" or "S" or "W")) 
                continue;
            
            // Add the socket type (allows multiple types per edge)
            edges[dir].Add(string.IsNullOrWhiteSpace(value) ? "" : value);
        }
        
        // An empty string in an edge's set marks a plain socket with no named type.
        // GetRequiredSocketTagFromNeighbor and EdgeSocketsCompatible treat it differently from a
        // named type.
        return edges;
    }
    
    /// <summary>
    /// Pick a floor tile from a specific family and check compatibility with placed neighbors.
    /// Uses familyId to pick variant tiles of the same dungeon tileset.
    /// varianceChance: 0.0 (always base) to 1.0 (always variance). Default 0.25.
    /// </summary>
    private TileDefinition? PickRandomFloorTile(DungeonLayoutV2 layout, int x, int y, int familyId, double varianceChance = 0.25)
    {
        // Tag-based picker. Required socket tags come from the north and west neighbors only, and
        // candidates must also pass CompatibleWithPlacedNeighbors, which checks the same two
        // edges.
        var requiredSocketTags = BuildRequiredSocketTags(layout, x, y);
        // If neighbors impose explicit typed socket rules, they must not be relaxed.
        bool hasExplicitSocketRules = requiredSocketTags.Any(t => t.Contains('='));
        string primaryTag = $"TileBaseCore_{familyId}";
        string varianceTag = $"TileBase_{familyId}";
        
        // First pass - try to find fully compatible tiles
        var primary = _tileDefinitions.Values
            .Where(t => t.Type == TileType.Floor)
            .Where(t => HasTag(t, primaryTag))
            .Where(t => HasAllTags(t, requiredSocketTags))
            .Where(t => CompatibleWithPlacedNeighbors(layout, x, y, t))
            .ToList();
        
        var variance = _tileDefinitions.Values
            .Where(t => t.Type == TileType.Floor)
            .Where(t => HasTag(t, varianceTag))
            .Where(t => HasAllTags(t, requiredSocketTags))
            .Where(t => CompatibleWithPlacedNeighbors(layout, x, y, t))
            .ToList();
        
        // No fully compatible tiles: relax the tag requirement unless explicit rules exist
        if (primary.Count == 0 && variance.Count == 0)
        {
            // Typed requirements such as "SocketN=Stone" are never dropped, so a cell whose typed
            // neighbors no tile satisfies gets null. Plain requirements such as "SocketN" are
            // relaxed, and only edge compatibility remains.
            if (hasExplicitSocketRules)
                return null;
            
            primary = _tileDefinitions.Values
                .Where(t => t.Type == TileType.Floor)
                .Where(t => HasTag(t, primaryTag))
                .Where(t => CompatibleWithPlacedNeighbors(layout, x, y, t))
                .ToList();
            
            variance = _tileDefinitions.Values
                .Where(t => t.Type == TileType.Floor)
                .Where(t => HasTag(t, varianceTag))
                .Where(t => CompatibleWithPlacedNeighbors(layout, x, y, t))
                .ToList();
        }
        
        // No compatible tiles found - return null (will be handled by caller)
        if (primary.Count == 0 && variance.Count == 0)
            return null;
        
        // Choose from primary or variance based on variance chance
        bool useVariance = _rng.NextDouble() < varianceChance;
        // Pool choice works as in the strict picker: one draw decides variance or core, and an
        // empty choice falls back to the other pool.
        var pool = useVariance ? variance : primary;
        
        // Fallback within selected pool
        if (pool.Count == 0)
            pool = useVariance ? primary : variance;
        
        return pool[_rng.Next(pool.Count)];
    }
    
    /// <summary>
    /// Check if a tile is compatible with all already-placed neighbors
    /// </summary>
    private bool CompatibleWithPlacedNeighbors(DungeonLayoutV2 layout, int x, int y, TileDefinition t)
    {
        // Check north neighbor
        if (y > 0 && HasPlacedTile(layout, x, y - 1))
        {
            // Only the north and west neighbors are checked; east and south neighbors are ignored
            // even when placed, unlike CompatibleWithAllNeighbors. EdgeSocketsCompatible decides
            // between strict and tag-based rules.
            int neighborId = layout.Tiles[x, y - 1];
            if (!EdgeSocketsCompatible(t.Id, "N", neighborId, "S"))
                return false;
        }
        
        // Check west neighbor
        if (x > 0 && HasPlacedTile(layout, x - 1, y))
        {
            int neighborId = layout.Tiles[x - 1, y];
            if (!EdgeSocketsCompatible(t.Id, "W", neighborId, "E"))
                return false;
        }
        
        return true;
    }

    /// <summary>
    /// Maps a single-letter edge to its opposite and returns any other string unchanged.
    /// </summary>
    private static string OppDir(string dir) => dir switch
    {
        "N" => "S", "S" => "N", "E" => "W", "W" => "E", _ => dir
    };

    // helpers =========
    private bool NeighborRequiresTyped(int neighborTileId, string neighborDir)
{
    // True only when the neighbor's edge facing this cell carries a named socket type. Plain or
    // missing sockets give false, and so do unknown tile IDs.
    if (!_tileSocketTypes.TryGetValue(neighborTileId, out var nTypes)) return false;
    if (!nTypes.TryGetValue(neighborDir, out var nv)) return false;
    // does neighbor expose any non-empty socket type on that edge?
    return nv.Any(t => !string.IsNullOrEmpty(t));
}
/// <summary>
/// Turns the neighbor's facing edge into a tag this tile must carry: "Stone" on the neighbor's S
/// edge yields "SocketN=Stone" for this tile's N edge. With several named types only the first
/// found is used, and hash-set order is not defined.
/// </summary>
private string? GetRequiredSocketTagFromNeighbor(int neighborTileId, string neighborEdgeFacingUs, string ourDir)
{
    if (!_tileSocketTypes.TryGetValue(neighborTileId, out var nTypes)) return null;
        if (!nTypes.TryGetValue(neighborEdgeFacingUs, out var nv)) return null;
        
        // Return the first non-empty socket type (allows any type)
        var socketType = nv.FirstOrDefault(t => !string.IsNullOrEmpty(t));
        if (!string.IsNullOrEmpty(socketType))
            return $"Socket{ourDir}={socketType}";
        
        // If neighbor only has empty entry, require empty (plain Socket{Dir} tag); otherwise none
        if (nv.Contains(""))
            return $"Socket{ourDir}";
        // A neighbor with no entries on that edge imposes no tag; only a plain entry yields the
        // bare tag, such as "SocketN".
        return null;
    }
    /// <summary>
    /// Collects tags from the north and west neighbors only. HasAllTags later matches them
    /// literally against the candidate's own tag set.
    /// </summary>
    private List<string> BuildRequiredSocketTags(DungeonLayoutV2 layout, int x, int y)
{
    var required = new List<string>();

    // N
    if (y > 0 && HasPlacedTile(layout, x, y - 1))
    {
        int nid = layout.Tiles[x, y - 1];
        var tagNeeded = GetRequiredSocketTagFromNeighbor(nid, neighborEdgeFacingUs: "S", ourDir: "N");
        if (tagNeeded != null) required.Add(tagNeeded);
    }
    // W
    if (x > 0 && HasPlacedTile(layout, x - 1, y))
    {
        int nid = layout.Tiles[x - 1, y];
        var tagNeeded = GetRequiredSocketTagFromNeighbor(nid, neighborEdgeFacingUs: "E", ourDir: "W");
        if (tagNeeded != null) required.Add(tagNeeded);
    }

    return required;
}

    /// <summary>
    /// A tile missing from the tag cache fails even an empty requirement list; a cached tile passes
    /// an empty list.
    /// </summary>
    private bool HasAllTags(TileDefinition t, IEnumerable<string> required)
    {
        if (!_tileTags.TryGetValue(t.Id, out var own))
            return false;
        foreach (var tag in required)
            if (!own.Contains(tag)) return false;
        return true;
    }
    
    /// <summary>
    /// Both overloads read the case-insensitive tag cache, so "tilebasecore_2" matches a stored
    /// "TileBaseCore_2". A tile with no cache entry has no tags.
    /// </summary>
    private bool HasTag(int tileId, string tag)
    {
        return _tileTags.TryGetValue(tileId, out var own) && own.Contains(tag);
    }
    
    private bool HasTag(TileDefinition t, string tag)
    {
        return _tileTags.TryGetValue(t.Id, out var own) && own.Contains(tag);
    }

    /// <summary>
    /// Same mapping as OppDir.
    /// </summary>
    private static string Opp(string dir) => dir switch
    {
        "N" => "S", "S" => "N", "E" => "W", "W" => "E", _ => dir
    };
    
    /// <summary>
    /// Choose a dungeon family (base tileset) from floor base tiles that have
    /// TileBaseCore_X tags loaded from the database.
    /// </summary>
    private void ChooseDungeonFamilyFromSheet()
{
    // With no definitions the family stays 1 and no random value is drawn.
    if (_tileDefinitions.Count == 0)
    {
        _activeFamilyId = 1;
        return;
    }

    // 1) Find distinct families on FLOOR tiles only (so we don't pick walls/contents)
    var families = new HashSet<int>();
    foreach (var tile in _tileDefinitions.Values)
    {
        if (tile.Type != TileType.Floor) continue;
        if (!_tileTags.TryGetValue(tile.Id, out var tags)) continue;

        foreach (var tag in tags)
        {
            // A floor tag such as "TileBaseCore_3" adds family 3; a suffix that is not an integer,
            // like "TileBaseCore_x", is skipped.
            if (tag.StartsWith("TileBaseCore_", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(tag["TileBaseCore_".Length..], out var fid))
            {
                families.Add(fid);
            }
        }
    }

    // 2) Pick one family randomly
    _activeFamilyId = families.Count > 0
        ? families.ElementAt(_rng.Next(families.Count))
        : 1;

    // One random draw picks among the families found, or family 1 when none exist. CarveBasicRoom,
    // RepairRoomFloorSockets, ConnectRoomsAsync and the wall family lookup all read the chosen ID.
    Console.WriteLine($"[DungeonGenV2] Chosen dungeon tile familyId={_activeFamilyId}");
}
    
    /// <summary>
    /// Check if two edges have compatible sockets. Strict mode uses resolved sockets unambiguously.
    /// Legacy mode uses "possible types" semantics.
    /// </summary>
    private bool EdgeSocketsCompatible(int aId, string aEdge, int bId, string bEdge)
    {
        // Use strict socket matching if enabled
        if (_useStrictSockets)
        {
            // Strict mode compares resolved socket IDs exactly; the tag-based rules below run only
            // when strict mode is off.
            return AreSocketsCompatibleStrict(aId, aEdge, bId, bEdge);
        }
        
        // ========== LEGACY MODE (for backward compatibility) ==========
        
        // No data => no constraint (legacy behavior)
        if (!_tileSocketTypes.TryGetValue(aId, out var aTypes)) return true;
        // A tile with no parsed socket data imposes no constraint, so in this mode an unknown tile
        // ID matches anything.
        if (!_tileSocketTypes.TryGetValue(bId, out var bTypes)) return true;
        
        // Normalize to HashSets (allowed multiple types on each edge)
        aTypes.TryGetValue(aEdge, out var aSet);
        bTypes.TryGetValue(bEdge, out var bSet);
        
        // If a set is missing, treat it as empty
        if (aSet == null) aSet = new HashSet<string>();
        if (bSet == null) bSet = new HashSet<string>();
        
        // Empty socket tile = ALL SIDES CLOSED
        bool aClosed = (aSet.Count == 0 && !aTypes.ContainsKey(aEdge));
        // Parsed entries always carry all four edge keys, so for edges N, E, S and W these flags
        // stay false, and such edges go on to the checks below.
        bool bClosed = (bSet.Count == 0 && !bTypes.ContainsKey(bEdge));
        
        // Check for explicit "Closed" marker
        bool aClosedExplicit = aSet.Contains("Closed");
        bool bClosedExplicit = bSet.Contains("Closed");
        
        // Two edges both marked Closed count as a match; one Closed edge against anything else
        // does not.
        if (aClosedExplicit && bClosedExplicit) return true;  // Both explicitly closed
        
        // Only one side explicitly closed => incompatible
        if (aClosedExplicit || bClosedExplicit)
        {
            return false;
        }
        
        if (aClosed || bClosed)
        {
            // One side is empty/closed, the other has sockets -> INCOMPAT
            return false;
        }
        
        // Both sides have socket definitions - check for overlap
        bool aHasRealSocket = aSet.Any(t => !string.IsNullOrEmpty(t) && t != "Closed");
        bool bHasRealSocket = bSet.Any(t => !string.IsNullOrEmpty(t) && t != "Closed");
        
        // Named types must share at least one entry, ignoring case: {Stone} meets {stone, Wood},
        // but {Stone} does not meet {Wood}, nor a plain edge holding only an empty entry.
        if (aHasRealSocket || bHasRealSocket)
        {
            var aReal = aSet.Where(t => !string.IsNullOrEmpty(t) && t != "Closed").ToHashSet(StringComparer.OrdinalIgnoreCase);
            var bReal = bSet.Where(t => !string.IsNullOrEmpty(t) && t != "Closed").ToHashSet(StringComparer.OrdinalIgnoreCase);
            return aReal.Overlaps(bReal);
        }
        
        // Reached when neither side names a type, such as two plain edges or two empty ones, which
        // always connect.
        return true;
    }

    // More helpers =============
    internal static string OppositeDirection(string dir) => dir.ToLower() switch
    {
        "north" => "south",
        "south" => "north",
        "east" => "west",
        "west" => "east",
        _ => dir
    };

    /// <summary>
    /// Splits the raw Tags string on every call instead of using the cache, so it works for any
    /// definition, including the walls looked up in GenerateAutoWalls. Matching ignores case and
    /// surrounding spaces.
    /// </summary>
    internal static bool TagListContains(TileDefinition t, string tag) =>
        !string.IsNullOrWhiteSpace(t.Tags) &&
        t.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(s => s.Equals(tag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Generate a room by placing base tiles from the template
    /// </summary>
    private async Task<DungeonRoomV2?> PlaceRoomAsync(DungeonLayoutV2 layout, List<DungeonRoomV2> existing, RoomType type, int preferX, int preferY)
    {
        // Select template based on room type
        List<RoomTemplate> templates = type switch
        {
            RoomType.Entrance => _entranceTemplates,
            RoomType.Exit or RoomType.Boss => _bossTemplates.Concat(_exitTemplates).ToList(),
            RoomType.Treasure => _treasureTemplates,
            _ => _normalTemplates
        };
        
        // Boss and Exit rooms draw from the boss and exit templates together. An empty list, or no
        // pick from the weighted draw, gives a template-free room from PlaceFallbackRoom instead.
        if (templates.Count == 0)
        {
            // No templates available - create a simple fallback room
            return PlaceFallbackRoom(layout, existing, type, preferX, preferY);
        }
        
        // Select a random template (weighted)
        var template = SelectWeightedTemplate(templates);
        if (template == null)
        {
            return PlaceFallbackRoom(layout, existing, type, preferX, preferY);
        }
        
        // The template is centred on the preferred point and clamped to stay 2 cells inside the
        // map. A 12-wide template on a 75-cell map starts at 34 when aimed at x=40 and at 61 when
        // aimed at x=70.
        var x = Math.Clamp(preferX - template.Width / 2, 2, MapWidth - template.Width - 2);
        var y = Math.Clamp(preferY - template.Height / 2, 2, MapHeight - template.Height - 2);
        
        // Template tags are kept on the room so ConnectRoomsAsync can match hallway templates to
        // the rooms it joins.
        var room = new DungeonRoomV2(x, y, template.Width, template.Height)
        {
            Type = type,
            TemplateId = template.Id,
            TemplateName = template.Name,
            TemplateTags = ParseTags(template.Tags)
        };
        
        // A room that collides with any existing room under Intersects(…, 3) gets up to 10 random
        // positions anywhere on the map. If the last try still collides, null is returned and the
        // caller loses one attempt.
        if (existing.Any(r => room.Intersects(r, 3)))
        {
            // Try another position
            for (int attempt = 0; attempt < 10; attempt++)
            {
                x = _rng.Next(2, MapWidth - template.Width - 2);
                y = _rng.Next(2, MapHeight - template.Height - 2);
                room = new DungeonRoomV2(x, y, template.Width, template.Height)
                {
                    Type = type,
                    TemplateId = template.Id,
                    TemplateName = template.Name,
                    TemplateTags = ParseTags(template.Tags)
                };
                if (!existing.Any(r => room.Intersects(r, 3)))
                    break;
            }
            if (existing.Any(r => room.Intersects(r, 3)))
                return null;
        }
        
        // Carve out the room tiles from template
        if (!string.IsNullOrEmpty(template.TileDataJson))
        {
            // A JSON error stops the carve silently. Tiles written before the error stay, and the
            // room is carved plainly only if none of them landed inside it.
            try
            {
                var placements = JsonSerializer.Deserialize<List<TilePlacement>>(template.TileDataJson);
                if (placements != null)
                {
                    foreach (var p in placements)
                    {
                        // Template cells are offsets from the room's top-left corner and overwrite
                        // whatever the grid holds; cells that fall off the map are dropped.
                        int worldX = x + p.X;
                        int worldY = y + p.Y;
                        
                        if (worldX >= 0 && worldX < MapWidth && worldY >= 0 && worldY < MapHeight)
                        {
                            // Set the actual tile ID in the grid
                            layout.Tiles[worldX, worldY] = p.TileDefinitionId;
                            
                            // Mark walkable
                            var tileDef = _tileDefinitions.GetValueOrDefault(p.TileDefinitionId);
                            // A tile ID with no loaded definition is still written to the grid but
                            // leaves the cell's walkability unchanged. Its visual entry gets sheet
                            // 0 and frame 0.
                            if (layout.Walkable != null && tileDef != null)
                            {
                                layout.Walkable[worldX, worldY] = tileDef.IsWalkable;
                            }
                            
                            // Track for client rendering
                            layout.TileDetails.Add(new PlacedTile
                            {
                                X = worldX,
                                Y = worldY,
                                TileDefinitionId = p.TileDefinitionId,
                                SheetId = tileDef?.TileMapSheetId ?? 0,
                                FrameIndex = tileDef?.FrameIndex ?? 0,
                                Layer = p.Layer,
                                Rotation = p.Rotation,
                                FlipX = p.FlipX,
                                FlipY = p.FlipY
                            });
                        }
                    }
                }
            }
            catch { }
        }
        
        // Load connection points
        if (!string.IsNullOrEmpty(template.ConnectionPointsJson))
        {
            try
            {
                var connections = JsonSerializer.Deserialize<List<ConnectionPoint>>(template.ConnectionPointsJson);
                if (connections != null)
                {
                    room.ConnectionPoints = connections;
                }
            }
            catch { }
        }
        
        // If no connection points defined, create default ones
        if (room.ConnectionPoints.Count == 0)
        {
            // Without template connection points, each side gets one 3-wide point at its midpoint.
            // A 10 by 8 room gets north (5,0), south (5,7), west (0,4) and east (9,4) in
            // room-local cells.
            room.ConnectionPoints = new List<ConnectionPoint>
            {
                new() { X = room.Width / 2, Y = 0, Direction = "north", Width = 3 },
                new() { X = room.Width / 2, Y = room.Height - 1, Direction = "south", Width = 3 },
                new() { X = 0, Y = room.Height / 2, Direction = "west", Width = 3 },
                new() { X = room.Width - 1, Y = room.Height / 2, Direction = "east", Width = 3 }
            };
            Console.WriteLine($"[DungeonGenV2] Created default connection points for room at ({x},{y})");
        }
        else
        {
            Console.WriteLine($"[DungeonGenV2] Room has {room.ConnectionPoints.Count} connection points from template");
            foreach (var cp in room.ConnectionPoints)
            {
                Console.WriteLine($"  - ({cp.X},{cp.Y}) direction={cp.Direction} width={cp.Width}");
            }
        }
        
        // Check if we need to carve basic floor tiles (if template had no tile data)
        bool hasTiles = layout.TileDetails.Any(t => 
            t.X >= x && t.X < x + room.Width && t.Y >= y && t.Y < y + room.Height);
        
        // The test looks for any visual entry inside the room rectangle, so a template with no
        // usable tile data still gets a generated floor from CarveBasicRoom.
        if (!hasTiles)
        {
            CarveBasicRoom(layout, room);
        }
        
        return room;
    }
    
    /// <summary>
    /// Builds a room with no template, up to 20 random positions are retried before giving up with
    /// null. No tags and no connection points are set on it here.
    /// </summary>
    private DungeonRoomV2? PlaceFallbackRoom(DungeonLayoutV2 layout, List<DungeonRoomV2> existing, RoomType type, int preferX, int preferY)
    {
        // Next's upper bound is exclusive, so each side is 6 to 11 cells.
        var width = _rng.Next(6, 12);
        var height = _rng.Next(6, 12);
        var x = Math.Clamp(preferX - width / 2, 2, MapWidth - width - 2);
        var y = Math.Clamp(preferY - height / 2, 2, MapHeight - height - 2);
        
        var room = new DungeonRoomV2(x, y, width, height)
        {
            Type = type,
            TemplateTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        };
        
        if (existing.Any(r => room.Intersects(r, 3)))
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                x = _rng.Next(2, MapWidth - width - 2);
                y = _rng.Next(2, MapHeight - height - 2);
                room = new DungeonRoomV2(x, y, width, height) 
                { 
                    Type = type,
                    TemplateTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                };
                if (!existing.Any(r => room.Intersects(r, 3)))
                    break;
            }
            if (existing.Any(r => room.Intersects(r, 3)))
                return null;
        }
        
        // Fallback rooms are always floored by CarveBasicRoom from the active family.
        CarveBasicRoom(layout, room);
        return room;
    }
    
    /// <summary>
    /// Fills every cell of the room rectangle with a floor tile from the active family, then runs
    /// the socket repair pass. Cells are visited by rising x, then rising y. Each cell's north and
    /// west neighbors, inside the room or left by earlier rooms, are therefore already set and are
    /// the only constraints.
    /// </summary>
    private void CarveBasicRoom(DungeonLayoutV2 layout, DungeonRoomV2 room)
{
    // Pick all floor tiles from the CHOSEN family
    int familyId = _activeFamilyId;
    
    string primaryTag = $"TileBaseCore_{familyId}";
    string varianceTag = $"TileBase_{familyId}";
    
    var primary = _tileDefinitions.Values
        .Where(t => t.Type == TileType.Floor && HasTag(t, primaryTag))
        .ToList();
    
    var variance = _tileDefinitions.Values
        .Where(t => t.Type == TileType.Floor && HasTag(t, varianceTag))
        .ToList();
    
    // Strict socket filtering for room interior tiles
    // All interior tiles must be all-Open to maintain internal connectivity
    var primaryAllOpen = primary.Where(t => _tileSocketsStrict.TryGetValue(t.Id, out var info) && info.IsAllOpen).ToList();
    // Family tiles are split by whether all four edges are Open. The lenient path below searches
    // these split lists, while the Custom path searches the full family lists.
    var varianceAllOpen = variance.Where(t => _tileSocketsStrict.TryGetValue(t.Id, out var info) && info.IsAllOpen).ToList();
    
    // Track tiles that are not all-Open as a fallback
    var primaryNotAllOpen = primary.Where(t => _tileSocketsStrict.TryGetValue(t.Id, out var info) && !info.IsAllOpen).ToList();
    var varianceNotAllOpen = variance.Where(t => _tileSocketsStrict.TryGetValue(t.Id, out var info) && !info.IsAllOpen).ToList();
    
    for (int x = room.X; x < room.X + room.Width; x++)
    {
        for (int y = room.Y; y < room.Y + room.Height; y++)
        {
            if (x >= 0 && x < MapWidth && y >= 0 && y < MapHeight)
            {
                // The cell is marked walkable before any tile is chosen and stays walkable
                // whatever the chosen definition says.
                if (layout.Walkable != null) layout.Walkable[x, y] = true;
                // Removing the old visual entry keeps a single floor entry per cell when a room is
                // carved over earlier tiles.
                layout.TileDetails.RemoveAll(t => t.X == x && t.Y == y);
                
                TileDefinition? chosen = null;
                
                if (_useStrictSockets)
                {
                    // STRICT MODE: Interior tiles must be all-Open for connectivity
                    // Get required sockets from neighbors for edge compatibility
                    var requirements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    
                    // Check north neighbor
                    if (y > 0 && HasPlacedTile(layout, x, y - 1))
                        requirements["N"] = GetSocketIdStrict(layout.Tiles[x, y - 1], "S");
                    
                    // Check west neighbor
                    if (x > 0 && HasPlacedTile(layout, x - 1, y))
                        requirements["W"] = GetSocketIdStrict(layout.Tiles[x - 1, y], "E");
                    
                    // A neighbor presenting a Custom socket toward this cell switches to exact
                    // matching over every family tile, because an all-Open tile can never equal a
                    // Custom ID.
                    bool hasStrictRequirements = requirements.Values.Any(r => r.StartsWith("Custom:", StringComparison.OrdinalIgnoreCase));
                    
                    // Helper to check edge compatibility
                    bool IsEdgeCompatible(TileDefinition t)
                    {
                        foreach (var (dir, requiredId) in requirements)
                        {
                            var tileSocket = GetSocketIdStrict(t.Id, dir);
                            if (!tileSocket.Equals(requiredId, StringComparison.OrdinalIgnoreCase))
                                return false;
                        }
                        return true;
                    }
                    
                    if (hasStrictRequirements)
                    {
                        // Neighbor expects Custom socket — only tiles whose opposite socket matches pass
                        var customPrimary = primary.Where(IsEdgeCompatible).ToList();
                        var customVariance = variance.Where(IsEdgeCompatible).ToList();
                        // A quarter of the time the variance matches are tried first. If no family
                        // tile matches, chosen stays null and the generic fallback further down
                        // applies.
                        if (_rng.NextDouble() < 0.25 && customVariance.Count > 0)
                            chosen = customVariance[_rng.Next(customVariance.Count)];
                        else if (customPrimary.Count > 0)
                            chosen = customPrimary[_rng.Next(customPrimary.Count)];
                        else if (customVariance.Count > 0)
                            chosen = customVariance[_rng.Next(customVariance.Count)];
                    }
                    else
                    {
                        // Lenient path: filter by edge compatibility, prefer all-Open for connectivity
                        var lenientAllOpen = primaryAllOpen.Where(IsEdgeCompatible).ToList();
                        var lenientVarianceAllOpen = varianceAllOpen.Where(IsEdgeCompatible).ToList();
                        var lenientNotAllOpen = primaryNotAllOpen.Where(IsEdgeCompatible).ToList();
                        var lenientVarianceNotAllOpen = varianceNotAllOpen.Where(IsEdgeCompatible).ToList();

                        // Weighted selection: prefer all-Open tiles for internal connectivity
                        bool useVariance = _rng.NextDouble() < 0.25;
                        // All-Open tiles are tried first, with variance preferred on a 0.25 draw.
                        // Tiles with some non-Open edge are used only when no all-Open tile fits,
                        // as when a neighbor presents Closed toward this cell.
                        if (useVariance && lenientVarianceAllOpen.Count > 0)
                            chosen = lenientVarianceAllOpen[_rng.Next(lenientVarianceAllOpen.Count)];
                        else if (lenientAllOpen.Count > 0)
                            chosen = lenientAllOpen[_rng.Next(lenientAllOpen.Count)];
                        else if (lenientVarianceAllOpen.Count > 0)
                            chosen = lenientVarianceAllOpen[_rng.Next(lenientVarianceAllOpen.Count)];
                        // Fall back to non-all-Open tiles only if no Open tiles available
                        if (chosen == null)
                        {
                            if (useVariance && lenientVarianceNotAllOpen.Count > 0)
                                chosen = lenientVarianceNotAllOpen[_rng.Next(lenientVarianceNotAllOpen.Count)];
                            else if (lenientNotAllOpen.Count > 0)
                                chosen = lenientNotAllOpen[_rng.Next(lenientNotAllOpen.Count)];
                            else if (lenientVarianceNotAllOpen.Count > 0)
                                chosen = lenientVarianceNotAllOpen[_rng.Next(lenientVarianceNotAllOpen.Count)];
                        }
                    }
                }
                else
                {
                    // LEGACY MODE: Weighted selection without strict filtering
                    bool useVariance = _rng.NextDouble() < 0.25;
                    // With strict mode off, sockets are ignored entirely: a 0.25 draw picks the
                    // variance pool, falling back to the core pool when that is empty.
                    var pool = useVariance ? variance : primary;
                    if (pool.Count == 0)
                        pool = useVariance ? primary : variance;
                    
                    if (pool.Count > 0)
                        chosen = pool[_rng.Next(pool.Count)];
                }
                
                if (chosen == null)
                {
                    // Last resort: the first floor definition in dictionary order, ignoring family
                    // and sockets. With no floor definitions at all, the grid gets ID 1 and no
                    // visual entry.
                    chosen = _tileDefinitions.Values.FirstOrDefault(t => t.Type == TileType.Floor);
                }
                
                int tileId = chosen?.Id ?? 1;
                layout.Tiles[x, y] = tileId;
                
                if (tileId > 0 && chosen != null)
                {
                    layout.TileDetails.Add(new PlacedTile
                    {
                        X = x,
                        Y = y,
                        TileDefinitionId = tileId,
                        SheetId = chosen.TileMapSheetId,
                        FrameIndex = chosen.FrameIndex,
                        Layer = 0
                    });
                }
            }
        }
    }
    
    // Post-gen repair: ensure all interior tiles are compatible with each other
    RepairRoomFloorSockets(layout, room);
}
    
    /// <summary>
    /// Check if a tile satisfies all required socket tags from placed neighbors.
    /// </summary>
    private bool SatisfiesSocketRequirements(DungeonLayoutV2 layout, int x, int y, TileDefinition candidate)
    {
        // Uses the same north and west tag rules as BuildRequiredSocketTags. No requirements means
        // any candidate passes, even one absent from the tag cache.
        var required = BuildRequiredSocketTags(layout, x, y);
        if (required.Count == 0) return true;
        
        if (!_tileTags.TryGetValue(candidate.Id, out var candTags))
            return false;
        
        foreach (var tag in required)
        {
            if (!candTags.Contains(tag)) return false;
        }
        return true;
    }
    
    /// <summary>
    /// Post-gen pass: repair tiles that don't match their neighbors.
    /// Iterates over all placed grid tiles in the room.
    /// </summary>
    private void RepairRoomFloorSockets(DungeonLayoutV2 layout, DungeonRoomV2 room)
    {
        // With strict mode off no repair runs. In strict mode the room is rescanned up to 15
        // times, replacing tiles whose edges disagree with placed neighbors, and the pass stops
        // early after a sweep that changes nothing.
        if (!_useStrictSockets) return;
        
        int familyId = _activeFamilyId;
        const int maxIterations = 15;
        
        // Get all floor tiles in family that are all-Open for fallback
        var floorTiles = _tileDefinitions.Values
            .Where(t => t.Type == TileType.Floor)
            .Where(t => HasTag(t, $"TileBaseCore_{familyId}") || HasTag(t, $"TileBase_{familyId}"))
            .ToList();
        
        // The relaxed fallback is the first all-Open family tile in dictionary order. Without one,
        // the pass logs a warning and returns without changing anything.
        var allOpenFallback = floorTiles.FirstOrDefault(t => 
            _tileSocketsStrict.TryGetValue(t.Id, out var info) && info.IsAllOpen);
        
        if (allOpenFallback == null)
        {
            Console.WriteLine($"[Socket] WARNING: No all-Open fallback tile in family {familyId}!");
            return;
        }
        
        for (int iteration = 0; iteration < maxIterations; iteration++)
        {
            int fixedCount = 0, relaxedCount = 0;
            
            for (int x = room.X; x < room.X + room.Width; x++)
            {
                for (int y = room.Y; y < room.Y + room.Height; y++)
                {
                    if (x < 0 || x >= MapWidth || y < 0 || y >= MapHeight) continue;
                    if (!HasPlacedTile(layout, x, y)) continue;
                    
                    int currentId = layout.Tiles[x, y];
                    
                    // Compute required sockets from placed neighbors
                    var requirements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Unlike carving, all four neighbors count here, including placed cells just
                    // outside the room, so a fix can be forced by the surroundings as well as by
                    // the room itself.
                    if (y > 0 && HasPlacedTile(layout, x, y - 1)) requirements["N"] = GetSocketIdStrict(layout.Tiles[x, y - 1], "S");
                    if (y < MapHeight - 1 && HasPlacedTile(layout, x, y + 1)) requirements["S"] = GetSocketIdStrict(layout.Tiles[x, y + 1], "N");
                    if (x > 0 && HasPlacedTile(layout, x - 1, y)) requirements["W"] = GetSocketIdStrict(layout.Tiles[x - 1, y], "E");
                    if (x < MapWidth - 1 && HasPlacedTile(layout, x + 1, y)) requirements["E"] = GetSocketIdStrict(layout.Tiles[x + 1, y], "W");
                    
                    int currentScore = ScoreSocketMatch(currentId, requirements);
                    // A cell that already matches every placed neighbor is skipped; a cell with no
                    // placed neighbors scores 0 of 0 and is skipped too.
                    if (currentScore == requirements.Count) continue;
                    
                    // Pick best-scoring candidate, preferring all-Open on ties
                    TileDefinition? bestCandidate = null;
                    // A candidate must beat the current score, or tie it while being all-Open. The
                    // current tile's own all-Open status is not counted, so an all-Open candidate
                    // can replace a current tile with an equal score.
                    int bestScore = currentScore;
                    bool bestIsAllOpen = false;
                    
                    foreach (var t in floorTiles)
                    {
                        int score = ScoreSocketMatch(t.Id, requirements);
                        bool isAllOpen = _tileSocketsStrict.TryGetValue(t.Id, out var info) && info.IsAllOpen;
                        
                        if (score > bestScore || (score == bestScore && isAllOpen && !bestIsAllOpen))
                        {
                            bestScore = score;
                            bestCandidate = t;
                            bestIsAllOpen = isAllOpen;
                        }
                    }
                    
                    // If no better match, try all-Open with lenient scoring (Custom vs Open counts as compatible)
                    if ((bestCandidate == null || bestScore < requirements.Count) && allOpenFallback != null)
                    {
                        // The relaxed score uses another scale, 2 per exact edge and 1 per
                        // Open-against-Custom edge, yet is compared with the exact count. With
                        // N=Custom:Arch and W=Open required, the all-Open tile scores 1 + 2 = 3,
                        // beats an exact best of 1, and is chosen.
                        int fallbackScore = ScoreSocketMatchRelaxed(allOpenFallback.Id, requirements);
                        if (fallbackScore >= bestScore)
                        {
                            bestCandidate = allOpenFallback;
                            relaxedCount++;
                        }
                    }
                    
                    // Nothing changes when no better tile was found or the best is the current
                    // tile, and such cells are not counted as fixed.
                    if (bestCandidate == null || bestCandidate.Id == currentId) continue;
                    
                    // Apply fix
                    layout.Tiles[x, y] = bestCandidate.Id;
                    if (layout.Walkable != null) layout.Walkable[x, y] = true;
                    // The replacement is forced walkable and its old visual entry is replaced, the
                    // same way CarveBasicRoom writes floors.
                    layout.TileDetails.RemoveAll(t => t.X == x && t.Y == y);
                    layout.TileDetails.Add(new PlacedTile
                    {
                        X = x, Y = y,
                        TileDefinitionId = bestCandidate.Id,
                        SheetId = bestCandidate.TileMapSheetId,
                        FrameIndex = bestCandidate.FrameIndex,
                        Layer = 0
                    });
                    fixedCount++;
                }
            }
            
            Console.WriteLine($"[Socket] Repair iteration {iteration + 1}: {fixedCount} tiles fixed ({relaxedCount} relaxed to all-Open)");
            // A fix can break a neighbor that was already checked in this sweep, so sweeps repeat
            // until one makes no change or the cap of 15 is reached.
            if (fixedCount == 0) break;
        }
    }
    
    /// <summary>
    /// Counts edges whose socket ID equals the requirement, ignoring case. Requirements N=Open and
    /// W=Closed against a tile that is Open on every edge score 1.
    /// </summary>
    private int ScoreSocketMatch(int tileId, Dictionary<string, string> requirements)
    {
        int score = 0;
        foreach (var (dir, reqId) in requirements)
        {
            var tileSocket = GetSocketIdStrict(tileId, dir);
            if (tileSocket.Equals(reqId, StringComparison.OrdinalIgnoreCase))
                score++;
        }
        return score;
    }

    /// <summary>
    /// Lenient socket score: Custom vs Open counts as compatible (for repair fallback)
    /// </summary>
    private int ScoreSocketMatchRelaxed(int tileId, Dictionary<string, string> requirements)
    {
        // Exact matches score 2, so they outrank Open-against-Custom pairs in either direction,
        // which score 1; Closed against Open scores 0.
        int score = 0;
        foreach (var (dir, reqId) in requirements)
        {
            var tileSocket = GetSocketIdStrict(tileId, dir);
            if (tileSocket.Equals(reqId, StringComparison.OrdinalIgnoreCase))
            {
                score += 2; // Exact match
            }
            else if (tileSocket.Equals("Open", StringComparison.OrdinalIgnoreCase) && 
                     reqId.StartsWith("Custom:", StringComparison.OrdinalIgnoreCase))
            {
                score += 1; // Open tile can match Custom (has opening)
            }
            else if (reqId.Equals("Open", StringComparison.OrdinalIgnoreCase) && 
                     tileSocket.StartsWith("Custom:", StringComparison.OrdinalIgnoreCase))
            {
                score += 1; // Custom tile can match Open (has opening)
            }
        }
        return score;
    }
    
    /// <summary>
    /// Four-neighbor form of BuildRequiredSocketTags, adding the south and east neighbors under the
    /// same tag rules.
    /// </summary>
    private List<string> BuildRequiredSocketTags_AllDirs(DungeonLayoutV2 layout, int x, int y)
{
    var required = new List<string>();

    // north neighbor
    if (y > 0 && HasPlacedTile(layout, x, y - 1))
    {
        int nid = layout.Tiles[x, y - 1];
        var tagNeeded = GetRequiredSocketTagFromNeighbor(nid, "S", "N");
        if (tagNeeded != null) required.Add(tagNeeded);
    }

    // south neighbor
    if (y < MapHeight - 1 && HasPlacedTile(layout, x, y + 1))
    {
        int sid = layout.Tiles[x, y + 1];
        var tagNeeded = GetRequiredSocketTagFromNeighbor(sid, "N", "S");
        if (tagNeeded != null) required.Add(tagNeeded);
    }

    // west neighbor
    if (x > 0 && HasPlacedTile(layout, x - 1, y))
    {
        int wid = layout.Tiles[x - 1, y];
        var tagNeeded = GetRequiredSocketTagFromNeighbor(wid, "E", "W");
        if (tagNeeded != null) required.Add(tagNeeded);
    }

    // east neighbor
    if (x < MapWidth - 1 && HasPlacedTile(layout, x + 1, y))
    {
        int eid = layout.Tiles[x + 1, y];
        var tagNeeded = GetRequiredSocketTagFromNeighbor(eid, "W", "E");
        if (tagNeeded != null) required.Add(tagNeeded);
    }

    return required;
}
    
    /// <summary>
    /// Four-neighbor picker with no relaxation step. If no family tile carries every required tag
    /// and passes CompatibleWithAllNeighbors, the result is null.
    /// </summary>
    private TileDefinition? PickRandomFloorTile_AllDirs(DungeonLayoutV2 layout, int x, int y, int familyId, double varianceChance = 0.25)
{
    var requiredSocketTags = BuildRequiredSocketTags_AllDirs(layout, x, y);

    string primaryTag = $"TileBaseCore_{familyId}";
    string varianceTag = $"TileBase_{familyId}";

    var primary = _tileDefinitions.Values
        .Where(t => t.Type == TileType.Floor)
        .Where(t => HasTag(t, primaryTag))
        .Where(t => HasAllTags(t, requiredSocketTags))
        .Where(t => CompatibleWithAllNeighbors(layout, x, y, t))
        .ToList();

    var variance = _tileDefinitions.Values
        .Where(t => t.Type == TileType.Floor)
        .Where(t => HasTag(t, varianceTag))
        .Where(t => HasAllTags(t, requiredSocketTags))
        .Where(t => CompatibleWithAllNeighbors(layout, x, y, t))
        .ToList();

    // STRICT: No fallback - if no compatible tiles, return null
    if (primary.Count == 0 && variance.Count == 0)
        return null;
    
    bool useVariance = _rng.NextDouble() < varianceChance;
    var pool = useVariance ? variance : primary;
    // When the drawn pool is empty, the core pool is used if it has tiles, otherwise the variance
    // pool.
    if (pool.Count == 0) pool = (primary.Count > 0 ? primary : variance);
    return pool.Count == 0 ? null : pool[_rng.Next(pool.Count)];
}
    
    /// <summary>
    /// Checks all four placed neighbors through EdgeSocketsCompatible, so strict or tag-based rules
    /// apply according to the loaded data.
    /// </summary>
    private bool CompatibleWithAllNeighbors(DungeonLayoutV2 layout, int x, int y, TileDefinition t)
{
    if (y > 0 && HasPlacedTile(layout, x, y - 1))
        if (!EdgeSocketsCompatible(t.Id, "N", layout.Tiles[x, y - 1], "S")) return false;

    if (y < layout.Height - 1 && HasPlacedTile(layout, x, y + 1))
        if (!EdgeSocketsCompatible(t.Id, "S", layout.Tiles[x, y + 1], "N")) return false;

    if (x > 0 && HasPlacedTile(layout, x - 1, y))
        if (!EdgeSocketsCompatible(t.Id, "W", layout.Tiles[x - 1, y], "E")) return false;

    if (x < layout.Width - 1 && HasPlacedTile(layout, x + 1, y))
        if (!EdgeSocketsCompatible(t.Id, "E", layout.Tiles[x + 1, y], "W")) return false;

    return true;
}
    
    /// <summary>
    /// Connect two rooms with corridors using tile types based on spatial orientation
    /// </summary>
    private async Task ConnectRoomsAsync(DungeonLayoutV2 layout, DungeonRoomV2 a, DungeonRoomV2 b)
    {
        // Check if rooms share matching tags (e.g., "Ruins", "Sewer", "Castle")
        var requiredTags = new HashSet<string>(a.TemplateTags ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        // Corridor tags are the tags both rooms share, or their union when they share none:
        // {Ruins, Stone} with {Stone} gives {Stone}, while {Ruins} with {Sewer} gives {Ruins,
        // Sewer}. Untagged rooms give an empty set, and any direction-valid hallway can still win.
        requiredTags.IntersectWith(b.TemplateTags ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        if (requiredTags.Count == 0)
        {
            // No common tags - use tags from both rooms for corridors
            requiredTags = new HashSet<string>(a.TemplateTags ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            requiredTags.UnionWith(b.TemplateTags ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }
        
        // Determine primary direction based on rooms' spatial relationship
        var deltaX = b.CenterX - a.CenterX;
        var deltaY = b.CenterY - a.CenterY;
        
        // Determine which directions to use for each room based on spatial relationship
        string aDirection, bDirection;
        // The dominant axis of the centre offset picks the doors: with b 12 cells east and 5 north
        // of a, a uses its east point and b its west point. Equal offsets pick the vertical pair.
        if (Math.Abs(deltaX) > Math.Abs(deltaY))
        {
            // Mostly horizontal - A is left or right of B
            aDirection = deltaX > 0 ? "east" : "west";
            bDirection = deltaX > 0 ? "west" : "east";
        }
        else
        {
            // Mostly vertical - A is above or below B
            aDirection = deltaY > 0 ? "south" : "north";
            bDirection = deltaY > 0 ? "north" : "south";
        }
        
        // Get connection points in the chosen directions
        ConnectionPoint? cpA = a.GetConnectionPoint(aDirection);
        ConnectionPoint? cpB = b.GetConnectionPoint(bDirection);
        
        Console.WriteLine($"[DungeonGenV2] Connecting {a.TemplateName ?? "room"} to {b.TemplateName ?? "room"}");
        Console.WriteLine($"  A wants {aDirection}, got cp: {(cpA != null ? $"({cpA.X},{cpA.Y}) dir={cpA.Direction}" : "null")}");
        Console.WriteLine($"  B wants {bDirection}, got cp: {(cpB != null ? $"({cpB.X},{cpB.Y}) dir={cpB.Direction}" : "null")}");
        
        // Use connection point widths - larger of the two, or default to 4-8 if none
        int corridorWidth = _rng.Next(MinCorridorWidth, MaxCorridorWidth + 1);
        
        int startX, startY;
        if (cpA != null)
        {
            var (wx, wy) = a.GetConnectionWorldPos(cpA);
            startX = wx;
            startY = wy;
            // The corridor grows to the wider connection point: a draw of 5 with point widths 3
            // and 6 gives 6.
            corridorWidth = Math.Max(corridorWidth, cpA.Width);
        }
        else
        {
            // Fallback to center if no connection point for this direction
            startX = a.CenterX;
            // Without a point facing that way, the corridor starts from the room's centre and no
            // clearing happens at that end.
            startY = a.CenterY;
        }
        
        int endX, endY;
        if (cpB != null)
        {
            var (wx, wy) = b.GetConnectionWorldPos(cpB);
            endX = wx;
            endY = wy;
            corridorWidth = Math.Max(corridorWidth, cpB.Width);
        }
        else
        {
            endX = b.CenterX;
            endY = b.CenterY;
        }
        
        // Use the selected dungeon family tile.
        int familyId = _activeFamilyId;
        
        // Prefer a tile from the chosen family that has Open sockets on all 4 edges.
        // This makes doorway openings fully passable (no dead "Closed" nubs).
        TileDefinition? floorTile = null;
        // In strict mode the corridor floor is a random all-Open tile from the active family,
        // drawn by ordering the candidates on _rng values.
        if (_useStrictSockets)
        {
            floorTile = _tileDefinitions.Values
                .Where(t => t.Type == TileType.Floor)
                .Where(t => HasTag(t, $"TileBaseCore_{familyId}") || HasTag(t, $"TileBase_{familyId}"))
                .Where(t => _tileSocketsStrict.TryGetValue(t.Id, out var info) && info.IsAllOpen)
                .OrderBy(_ => _rng.Next())
                .FirstOrDefault();
            Console.WriteLine($"[DungeonGenV2][Corridors] Found all-Open tile: {floorTile?.Id} '{floorTile?.Name}'");
        }
        
        // Fallback: any floor with all-Open sockets, then any floor
        if (floorTile == null)
            floorTile = _tileDefinitions.Values
                .Where(t => t.Type == TileType.Floor)
                .Where(t => _tileSocketsStrict.TryGetValue(t.Id, out var info) && info.IsAllOpen)
                .FirstOrDefault();
        // The first fallback ignores family and takes the first all-Open floor in dictionary
        // order; it also applies when strict mode is off. Next comes any floor. With none, ID 1
        // and sheet 0 are used, and the clearing and carving methods then add no visual entries.
        if (floorTile == null)
            floorTile = _tileDefinitions.Values.FirstOrDefault(t => t.Type == TileType.Floor);
        int floorId = floorTile?.Id ?? 1;
        int sheetId = floorTile?.TileMapSheetId ?? 0;
        int frameIndex = floorTile?.FrameIndex ?? 0;
        Console.WriteLine($"[DungeonGenV2][Corridors] using floorId={floorId} '{floorTile?.Name}' familyId={familyId} sheet={sheetId} frame={frameIndex}");
        
        // Clear walls at connection points (they're usually walls from templates)
        if (cpA != null)
        {
            // Each end with a connection point is opened by ClearConnectionPoint before carving,
            // turning the template's wall cells there into corridor floor.
            ClearConnectionPoint(layout, startX, startY, cpA.Width, aDirection, floorId, sheetId, frameIndex);
        }
        if (cpB != null)
        {
            ClearConnectionPoint(layout, endX, endY, cpB.Width, bDirection, floorId, sheetId, frameIndex);
        }
        
        // Carve corridor using tile types based on spatial orientation
        // First, carve from A to a middle point, then B to that middle point
        if (_rng.Next(2) == 0)
        {
            // Horizontal first
            // stamp a designed hallway template along this horizontal run
            var hallH = SelectHallwayTemplate(requiredTags, startX <= endX ? "east" : "west");
            // The path is an L. A coin flip picks horizontal-first, along startY to endX and then
            // along endX, or vertical-first. Each leg first tries a hallway template facing its
            // travel direction and is carved plainly if none is found or stamping returns false.
            if (hallH is null || !TryStampHallwayRun(layout, hallH, startX, startY, endX, startY, floorId, sheetId, frameIndex))
                CarveHorizontalCorridor(layout, startX, endX, startY, floorId, sheetId, frameIndex, corridorWidth);
            // stamp a designed hallway template along this vertical run
            var hallV = SelectHallwayTemplate(requiredTags, startY <= endY ? "south" : "north");
            if (hallV is null || !TryStampHallwayRun(layout, hallV, endX, startY, endX, endY, floorId, sheetId, frameIndex))
                CarveVerticalCorridor(layout, startY, endY, endX, floorId, sheetId, frameIndex, corridorWidth);
        }
        else
        {
            // Vertical first
            // stamp a designed hallway template along this vertical run
            var hallV = SelectHallwayTemplate(requiredTags, startY <= endY ? "south" : "north");
            // Vertical-first mirrors this: the legs run along startX and then along endY, meeting
            // at (startX, endY) instead of (endX, startY).
            if (hallV is null || !TryStampHallwayRun(layout, hallV, startX, startY, startX, endY, floorId, sheetId, frameIndex))
                CarveVerticalCorridor(layout, startY, endY, startX, floorId, sheetId, frameIndex, corridorWidth);
            // stamp a designed hallway template along this horizontal run
            var hallH = SelectHallwayTemplate(requiredTags, startX <= endX ? "east" : "west");
            if (hallH is null || !TryStampHallwayRun(layout, hallH, startX, endY, endX, endY, floorId, sheetId, frameIndex))
                CarveHorizontalCorridor(layout, startX, endX, endY, floorId, sheetId, frameIndex, corridorWidth);
        }
    }
    
    /// <summary>
    /// Clear wall tiles at a connection point
    /// </summary>
    private void ClearConnectionPoint(DungeonLayoutV2 layout, int x, int y, int width, string direction, int floorId, int sheetId, int frameIndex)
    {
        // Clear a larger area around the connection point to ensure corridor works
        int searchDist = 5;  // Search 5 tiles in each direction
        // Every cell in a box is made corridor floor and walkable, whatever it held, including
        // room floor. The box reaches 5 cells each way along the exit axis and clearWidth cells
        // each way across it; a width of 3 clears 11 by 7 = 77 cells.
        int clearWidth = Math.Max(width, 2);  // Ensure at least 2 wide at entrance
        
        Console.WriteLine($"[DungeonGenV2] Clearing connection at ({x},{y}) direction={direction} width={width}");
        
        int clearedCount = 0;
        
        // Clear in all four directions from the connection point
        for (int d = -searchDist; d <= searchDist; d++)
        {
            for (int w = -clearWidth; w <= clearWidth; w++)
            {
                int cx, cy;
                // North and south exits spread the width across x and the depth along y; east,
                // west and any unrecognised direction swap the two.
                switch (direction.ToLower())
                {
                    case "north":
                    case "south":
                        cx = x + w;
                        cy = y + d;
                        break;
                    case "east":
                    case "west":
                        cx = x + d;
                        cy = y + w;
                        break;
                    default:
                        cx = x + d;
                        cy = y + w;
                        break;
                }
                
                if (cx >= 0 && cx < MapWidth && cy >= 0 && cy < MapHeight)
                {
                    // Check if this is actually a wall that needs clearing
                    bool isWall = layout.Tiles[cx, cy] != 0;  // Any placed tile
                    // These flags are read before the overwrite, so the logged count covers only
                    // cells that held a non-walkable tile.
                    bool isNotWalkable = layout.Walkable != null && !layout.Walkable[cx, cy];
                    
                    // Remove visual tile
                    layout.TileDetails.RemoveAll(t => t.X == cx && t.Y == cy);
                    
                    // Convert to floor tile
                    layout.Tiles[cx, cy] = floorId;
                    if (layout.Walkable != null)
                    {
                        layout.Walkable[cx, cy] = true;  // Force walkable regardless of family
                    }
                    
                    // Only add tile if we have a valid floor ID
                    if (floorId > 0 && sheetId > 0)
                    {
                        // Without a real sheet no visual entry is added, yet the grid and
                        // walkability are still changed.
                        layout.TileDetails.Add(new PlacedTile
                        {
                            X = cx,
                            Y = cy,
                            TileDefinitionId = floorId,
                            SheetId = sheetId,
                            FrameIndex = frameIndex,
                            Layer = 0
                        });
                    }
                    
                    if (isWall && isNotWalkable)
                    {
                        clearedCount++;
                    }
                }
            }
        }
        
        Console.WriteLine($"[DungeonGenV2] Cleared {clearedCount} wall tiles at connection");
    }
    
    /// <summary>
    /// Carve a horizontal corridor - marks as walkable
    /// </summary>
    private void CarveHorizontalCorridor(DungeonLayoutV2 layout, int x1, int x2, int y, int floorId, int sheetId, int frameIndex, int width = 2)
    {
        // Carves every x from the smaller end to the larger end inclusive, width rows deep. Rows
        // are offset by width / 2, so width 5 covers y-2 to y+2 and width 4 covers y-2 to y+1.
        var startX = Math.Min(x1, x2);
        var endX = Math.Max(x1, x2);
        
        for (int x = startX; x <= endX; x++)
        {
            // Carve corridor of specified width
            for (int dy = 0; dy < width; dy++)
            {
                int ty = y + dy - width / 2;
                // Only blocked cells are rewritten. Existing floors keep their tiles, while
                // template walls and void in the way become corridor floor.
                if (x >= 0 && x < MapWidth && ty >= 0 && ty < MapHeight)
                {
                    // Only carve if it's currently a wall, not existing floor
                    if (!layout.IsWalkable(x, ty))
                    {
                        // Remove existing visual tile
                        layout.TileDetails.RemoveAll(t => t.X == x && t.Y == ty);
                        
                        // Set floor tile
                        layout.Tiles[x, ty] = floorId;
                        if (layout.Walkable != null) layout.Walkable[x, ty] = true;
                        
                        // Only add if valid floor tile
                        if (floorId > 0 && sheetId > 0)
                        {
                            layout.TileDetails.Add(new PlacedTile
                            {
                                X = x,
                                Y = ty,
                                TileDefinitionId = floorId,
                                SheetId = sheetId,
                                FrameIndex = frameIndex,
                                Layer = 0
                            });
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Carve a vertical corridor - marks as walkable
    /// </summary>
    private void CarveVerticalCorridor(DungeonLayoutV2 layout, int y1, int y2, int x, int floorId, int sheetId, int frameIndex, int width = 2)
    {
        // Vertical form of CarveHorizontalCorridor: every y between the ends inclusive, with
        // columns from x - width / 2 to x + width - 1 - width / 2.
        var startY = Math.Min(y1, y2);
        var endY = Math.Max(y1, y2);
        
        for (int y = startY; y <= endY; y++)
        {
            // Carve corridor of specified width
            for (int dx = 0; dx < width; dx++)
            {
                int tx = x + dx - width / 2;
                if (tx >= 0 && tx < MapWidth && y >= 0 && y < MapHeight)
                {
                    // Only carve if it's currently a wall, not existing floor
                    if (!layout.IsWalkable(tx, y))
                    {
                        // Remove existing visual tile
                        layout.TileDetails.RemoveAll(t => t.X == tx && t.Y == y);
                        
                        // Set floor tile
                        layout.Tiles[tx, y] = floorId;
                        if (layout.Walkable != null) layout.Walkable[tx, y] = true;
                        
                        // Only add if valid floor tile
                        if (floorId > 0 && sheetId > 0)
                        {
                            layout.TileDetails.Add(new PlacedTile
                            {
                                X = tx,
                                Y = y,
                                TileDefinitionId = floorId,
                                SheetId = sheetId,
                                FrameIndex = frameIndex,
                                Layer = 0
                            });
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Auto pass to Generate wall tiles (wall faces + tops) around floor tiles
    /// </summary>
    private void GenerateAutoWalls(DungeonLayoutV2 layout)
    {
        // Walls are decided by two scans over the finished floor and applied afterwards, so
        // neither scan sees the walls the other chose. Faces go on layer 2 and tops on layer 3,
        // above floors on layer 0.
        int familyId = _activeFamilyId;
        var wallTiles = _tileDefinitions.Values.Where(t => t.Type == TileType.Wall).ToList();
        
        // Without any wall definitions the pass exits, leaving floor edges bordering void.
        if (wallTiles.Count == 0)
        {
            Console.WriteLine("[DungeonGenV2] No wall tiles found - skipping auto-wall generation");
            return;
        }
        
        Console.WriteLine($"[DungeonGenV2] Found {wallTiles.Count} wall tiles for auto-wall generation");
        
        // Straight walls
        var wallNorth = GetWallTileByTag("wall_north") ?? GetWallTileByTag("north") ?? wallTiles[0];
        // Each straight wall tries a tile tagged "wall_<side>", then the bare side name, then the
        // first wall definition; GetWallTileByTag prefers the active wall family within each tag.
        // Tops fall back to their face tile, so a sheet with one wall tile uses it everywhere.
        var wallSouth = GetWallTileByTag("wall_south") ?? GetWallTileByTag("south") ?? wallTiles[0];
        var wallEast = GetWallTileByTag("wall_east") ?? GetWallTileByTag("east") ?? wallTiles[0];
        var wallWest = GetWallTileByTag("wall_west") ?? GetWallTileByTag("west") ?? wallTiles[0];
        var wallNorthTop = GetWallTileByTag("wall_north_top") ?? wallNorth;
        var wallSouthTop = GetWallTileByTag("wall_south_top") ?? wallSouth;
        var wallEastTop = GetWallTileByTag("wall_east_top") ?? wallEast;
        var wallWestTop = GetWallTileByTag("wall_west_top") ?? wallWest;
    
        // Outer (convex) corners, with optional void variants
        var cornerNEFace = GetWallTileByTag("corner_ne") ?? wallTiles[0];
        var cornerNWFace = GetWallTileByTag("corner_nw") ?? wallTiles[0];
        var cornerSEFace = GetWallTileByTag("corner_se") ?? wallTiles[0];
        var cornerSWFace = GetWallTileByTag("corner_sw") ?? wallTiles[0];
        // Void corner variants have no face fallback and can stay null; GetCornerFace then uses
        // the ordinary corner face.
        var cornerNEVoid = GetWallTileByTag("corner_ne_void") ?? wallTiles.FirstOrDefault(t => TagListContains(t, "corner_ne") && TagListContains(t, "void"));
        var cornerNWVoid = GetWallTileByTag("corner_nw_void") ?? wallTiles.FirstOrDefault(t => TagListContains(t, "corner_nw") && TagListContains(t, "void"));
        var cornerSEVoid = GetWallTileByTag("corner_se_void") ?? wallTiles.FirstOrDefault(t => TagListContains(t, "corner_se") && TagListContains(t, "void"));
        var cornerSWVoid = GetWallTileByTag("corner_sw_void") ?? wallTiles.FirstOrDefault(t => TagListContains(t, "corner_sw") && TagListContains(t, "void"));

        // Corner tops
        var cornerNETop = GetWallTileByTag("corner_ne_top") ?? cornerNEFace;
        var cornerNWTop = GetWallTileByTag("corner_nw_top") ?? cornerNWFace;
        var cornerSETop = GetWallTileByTag("corner_se_top") ?? cornerSEFace;
        var cornerSWTop = GetWallTileByTag("corner_sw_top") ?? cornerSWFace;

        // Inner (concave) corners
        var innerNEFace = GetWallTileByTag("inner_ne") ?? cornerNEFace;
        // Inner corner faces fall back to the outer corner face of the same name, and inner tops
        // fall back to the inner face.
        var innerNWFace = GetWallTileByTag("inner_nw") ?? cornerNWFace;
        var innerSEFace = GetWallTileByTag("inner_se") ?? cornerSEFace;
        var innerSWFace = GetWallTileByTag("inner_sw") ?? cornerSWFace;
        var innerNETop = GetWallTileByTag("inner_ne_top") ?? innerNEFace;
        var innerNWTop = GetWallTileByTag("inner_nw_top") ?? innerNWFace;
        var innerSETop = GetWallTileByTag("inner_se_top") ?? innerSEFace;
        var innerSWTop = GetWallTileByTag("inner_sw_top") ?? innerSWFace;
        
        Console.WriteLine($"[DungeonGenV2] Wall mapping: N={wallNorth.Id}, S={wallSouth.Id}, E={wallEast.Id}, W={wallWest.Id}");
        Console.WriteLine($"[DungeonGenV2] Wall tops: N={wallNorthTop.Id}, S={wallSouthTop.Id}, E={wallEastTop.Id}, W={wallWestTop.Id}");
        
        // Each update holds the face cell, its face tile, an optional top tile and the offset from
        // face to top.
        var wallUpdates = new List<(int x, int y, TileDefinition wall, TileDefinition? wallTop, int wInc, int hInc)>();
        
        // ============ PHASE 1: Empty tiles adjacent (cardinally) to floor ============
        for (int x = 0; x < MapWidth; x++)
        {
            for (int y = 0; y < MapHeight; y++)
            {
                // Phase 1 takes only empty cells (ID 0) with a walkable cell on at least one side;
                // cells outside the map count as not walkable.
                if (layout.Tiles[x, y] != 0) continue;
                
                bool floorNorth = IsWalkable(x, y - 1);
                bool floorSouth = IsWalkable(x, y + 1);
                bool floorEast = IsWalkable(x + 1, y);
                bool floorWest = IsWalkable(x - 1, y);
                
                // Only process if adjacent to floor
                if (!floorNorth && !floorSouth && !floorEast && !floorWest) continue;
                
                TileDefinition wallTile;
                TileDefinition? wallTopTile = null;
                int widthInc = 0;
                int heightInc = 0;
                
                // Inner corners first (floor on two perpendicular sides), then straight walls
                
                if (floorNorth && floorWest)
                {
                    // Two perpendicular floor sides make an inner corner, tested in the order N+W,
                    // N+E, S+W, S+E, so a cell with floor on three sides takes the first pair that
                    // matches. Floor to the north and west gives the SE inner piece.
                    wallTile = GetInnerFace("se");
                    wallTopTile = innerSETop;
                    heightInc = 1;
                }
                else if (floorNorth && floorEast)
                {
                    wallTile = GetInnerFace("sw");
                    wallTopTile = innerSWTop;
                    heightInc = 1;
                }
                else if (floorSouth && floorWest)
                {
                    wallTile = GetInnerFace("ne");
                    wallTopTile = innerNETop;
                    heightInc = -1;
                }
                else if (floorSouth && floorEast)
                {
                    wallTile = GetInnerFace("nw");
                    wallTopTile = innerNWTop;
                    heightInc = -1;
                }
                else if (floorSouth)
                {
                    // North wall (floor below)
                    wallTile = wallNorth;
                    // A single floor side gives a straight wall named for where it sits relative
                    // to the floor: floor to the south makes a north wall. With floor both north
                    // and south, the south test comes first, so the cell becomes a north wall.
                    wallTopTile = wallNorthTop;
                    // The offsets point away from the floor, so a north wall's top goes one cell
                    // further north, at y - 1.
                    heightInc = -1;
                }
                else if (floorNorth)
                {
                    // South wall (floor above)
                    wallTile = wallSouth;
                    wallTopTile = wallSouthTop;
                    heightInc = 1;
                }
                else if (floorEast)
                {
                    // West wall (floor to the east)
                    wallTile = wallWest;
                    wallTopTile = wallWestTop;
                    widthInc = -1;
                }
                else
                {
                    // East wall (floor to the west)
                    wallTile = wallEast;
                    wallTopTile = wallEastTop;
                    widthInc = 1;
                }
                
                wallUpdates.Add((x, y, wallTile, wallTopTile, widthInc, heightInc));
            }
        }
        
        // ============ PHASE 2: Outer corners (floor only diagonally adjacent) ============
        for (int x = 1; x < MapWidth - 1; x++)
        {
            // Phase 2 skips the outermost ring of the map so the diagonal lookups stay inside it.
            for (int y = 1; y < MapHeight - 1; y++)
            {
                if (layout.Tiles[x, y] != 0) continue;
                if (IsWalkable(x, y)) continue;

                bool diagonalNE = IsWalkable(x + 1, y - 1);
                bool diagonalNW = IsWalkable(x - 1, y - 1);
                bool diagonalSE = IsWalkable(x + 1, y + 1);
                bool diagonalSW = IsWalkable(x - 1, y + 1);

                // Check for diagonal floors only
                if (!diagonalNE && !diagonalNW && !diagonalSE && !diagonalSW) continue;
                
                // Cells with any cardinal floor neighbor were handled in Phase 1, so only cells
                // touching floor purely diagonally become outer corners.
                bool floorN = IsWalkable(x, y - 1);
                bool floorS = IsWalkable(x, y + 1);
                bool floorE = IsWalkable(x + 1, y);
                bool floorW = IsWalkable(x - 1, y);
                
                // Skip cardinal directions (handled in Phase 1)
                if (floorN || floorS || floorE || floorW) continue;

                // The void variant is used when both cells on the sides away from the floor are
                // void or off the map. Walls are applied later, so a cell picked for a wall in
                // Phase 1 still reads as empty here.
                bool noFloorN = IsVoidOrEmpty(x, y - 1);
                bool noFloorS = IsVoidOrEmpty(x, y + 1);
                bool noFloorE = IsVoidOrEmpty(x + 1, y);
                bool noFloorW = IsVoidOrEmpty(x - 1, y);
                
                TileDefinition wallTile;
                TileDefinition? wallTopTile = null;
                int widthInc = 0;
                int heightInc = 0;
                
                // Diagonals are tested SE, SW, NE, NW. Floor to the south-east makes this cell the
                // north-west corner of that floor, and its top goes diagonally outward by (-1,
                // -1).
                if (diagonalSE)
                {
                    wallTile = GetCornerFace("nw", noFloorN && noFloorW);
                    wallTopTile = cornerNWTop;
                    widthInc = -1;
                    heightInc = -1;
                }
                else if (diagonalSW)
                {
                    wallTile = GetCornerFace("ne", noFloorN && noFloorE);
                    wallTopTile = cornerNETop;
                    widthInc = 1;
                    heightInc = -1;
                }
                else if (diagonalNE)
                {
                    wallTile = GetCornerFace("sw", noFloorS && noFloorW);
                    wallTopTile = cornerSWTop;
                    widthInc = -1;
                    heightInc = 1;
                }
                else
                {
                    wallTile = GetCornerFace("se", noFloorS && noFloorE);
                    wallTopTile = cornerSETop;
                    widthInc = 1;
                    heightInc = 1;
                }
                
                wallUpdates.Add((x, y, wallTile, wallTopTile, widthInc, heightInc));
            }
        }

        // ============ PHASE 3: Apply updates ============
        var placed = new HashSet<(int, int)>();
        int wallFaceCount = 0;
        int wallTopCount = 0;
        
        // Updates are applied in collection order, Phase 1 before Phase 2, and the first claim on
        // a cell wins. A face is skipped if a top already took its cell, and a top goes only into
        // a still-empty, unclaimed cell inside the map.
        foreach (var (x, y, wall, wallTop, wInc, hInc) in wallUpdates)
        {
            // Place wall face tile
            if (!placed.Contains((x, y)))
            {
                layout.Tiles[x, y] = wall.Id;
                if (layout.Walkable != null) layout.Walkable[x, y] = false;
                layout.TileDetails.Add(new PlacedTile
                {
                    X = x, Y = y,
                    TileDefinitionId = wall.Id,
                    SheetId = wall.TileMapSheetId,
                    FrameIndex = wall.FrameIndex,
                    Layer = 2
                });
                placed.Add((x, y));
                wallFaceCount++;
            }
            
            // Place wall's top tile offset away from the floor
            if (wallTop != null)
            {
                int topX = x + wInc;
                int topY = y + hInc;
                
                if (topX >= 0 && topX < MapWidth && topY >= 0 && topY < MapHeight)
                {
                    // Only add if this position is empty and no one else claimed it
                    if (layout.Tiles[topX, topY] == 0 && !placed.Contains((topX, topY)))
                    {
                        layout.Tiles[topX, topY] = wallTop.Id;
                        if (layout.Walkable != null) layout.Walkable[topX, topY] = false;
                        layout.TileDetails.Add(new PlacedTile
                        {
                            X = topX, Y = topY,
                            TileDefinitionId = wallTop.Id,
                            SheetId = wallTop.TileMapSheetId,
                            FrameIndex = wallTop.FrameIndex,
                            Layer = 3
                        });
                        placed.Add((topX, topY));
                        wallTopCount++;
                    }
                }
            }
        }
        
        Console.WriteLine($"[DungeonGenV2] Generated {wallFaceCount} wall faces, {wallTopCount} wall tops");

        // Find a wall tile by tag, preferring one marked with the active wall family
        TileDefinition? GetWallTileByTag(string tag, bool requireFamily = false)
        {
            // Prefers a wall tagged with both the requested tag and WallFamily_{active family},
            // then any wall with the tag. Null means no wall carries it, which sends the caller to
            // its next fallback.
            var withFamily = wallTiles.FirstOrDefault(t => TagListContains(t, tag) && TagListContains(t, $"WallFamily_{familyId}"));
            if (withFamily != null) return withFamily;
            if (requireFamily) return null;
            return wallTiles.FirstOrDefault(t => TagListContains(t, tag));
        }

        // Outer corner face, optionally the void variant
        TileDefinition GetCornerFace(string corner, bool preferVoid) => corner.ToLowerInvariant() switch
        {
            "ne" => (preferVoid ? cornerNEVoid : null) ?? cornerNEFace,
            "nw" => (preferVoid ? cornerNWVoid : null) ?? cornerNWFace,
            "se" => (preferVoid ? cornerSEVoid : null) ?? cornerSEFace,
            "sw" => (preferVoid ? cornerSWVoid : null) ?? cornerSWFace,
            _ => cornerNWFace
        };

        // Inner corner face
        TileDefinition GetInnerFace(string corner) => corner.ToLowerInvariant() switch
        {
            "ne" => innerNEFace,
            "nw" => innerNWFace,
            "se" => innerSEFace,
            "sw" => innerSWFace,
            _ => innerNWFace
        };
        
        // Bounds-checked walkability; off-map cells count as not walkable.
        bool IsWalkable(int wx, int wy)
        {
            if (wx < 0 || wx >= MapWidth || wy < 0 || wy >= MapHeight) return false;
            return layout.IsWalkable(wx, wy);
        }
        
        // Off-map cells count as void; otherwise a cell is void only when it is not walkable and
        // its ID is 0.
        bool IsVoidOrEmpty(int wx, int wy)
        {
            if (wx < 0 || wx >= MapWidth || wy < 0 || wy >= MapHeight) return true;
            if (layout.IsWalkable(wx, wy)) return false;
            return !IsWallTileAt(wx, wy) && layout.Tiles[wx, wy] == 0;
        }
        
        // True only for a placed ID whose definition has type Wall; unknown IDs are not walls.
        bool IsWallTileAt(int wx, int wy)
        {
            if (wx < 0 || wx >= MapWidth || wy < 0 || wy >= MapHeight) return false;
            var tileId = layout.Tiles[wx, wy];
            if (tileId == 0) return false;
            if (_tileDefinitions.TryGetValue(tileId, out var def))
            {
                return def.Type == TileType.Wall;
            }
            return false;
        }
    }
    
    /// <summary>
    /// Select a template weighted by spawn weight
    /// </summary>
    private RoomTemplate? SelectWeightedTemplate(List<RoomTemplate> templates)
    {
        // Draws a roll below the total weight and returns the first template whose running total
        // exceeds it: weights 5, 3, 2 with a roll of 6 pass 5, stop at 8 and return the second
        // template. With all weights 0 the roll is 0, nothing matches, and the first template is
        // returned.
        if (templates.Count == 0) return null;
        
        var totalWeight = templates.Sum(t => t.Weight);
        var roll = _rng.Next(totalWeight);
        
        var cumulative = 0;
        foreach (var t in templates)
        {
            cumulative += t.Weight;
            if (roll < cumulative)
                return t;
        }
        
        return templates[0];
    }
    
    /// <summary>
    /// Straight-line distance between room centres, used for the entrance sort, nearest-room
    /// linking and the 30-cell loop limit.
    /// </summary>
    private float Distance(DungeonRoom a, DungeonRoom b)
    {
        var dx = a.CenterX - b.CenterX;
        var dy = a.CenterY - b.CenterY;
        return MathF.Sqrt(dx * dx + dy * dy);
    }
    
    /// <summary>
    /// Generate mob and chest spawns for each room by room type
    /// </summary>
    private void GenerateSpawns(List<DungeonRoomV2> rooms, DungeonLayoutV2 layout)
    {
        // Runs after the rooms are sorted, so RoomIndex matches the order stored in layout.Rooms.
        // The entrance gets no mobs or chests.
        foreach (var room in rooms)
        {
            if (room.Type == RoomType.Entrance) continue;
            
            // Mob count by room type
            int count;
            // Boss rooms get one boss mob and treasure rooms 1 or 2 mobs; any other type gets 2 to
            // 4 + tier, e.g. 2 to 6 at tier 2, because Next excludes its upper bound.
            switch (room.Type)
            {
                case RoomType.Boss:
                    count = 1;
                    break;
                case RoomType.Treasure:
                    count = _rng.Next(1, 3);
                    break;
                default:
                    count = _rng.Next(2, 5 + _tier);
                    break;
            }
            
            for (int i = 0; i < count; i++)
            {
                var pos = FindSpawnableTileInRoom(room);
                // A room with no valid cell simply loses that spawn and logs a warning; the totals
                // count only spawns actually placed.
                if (pos == null)
                {
                    Console.WriteLine($"[DungeonGenV2] WARNING: Could not find valid spawn position in room at ({room.X},{room.Y})");
                    continue;
                }
                // IDs are 1-based and follow insertion order across all rooms.
                layout.MobSpawns.Add(new DungeonMobSpawn
                {
                    Id = layout.MobSpawns.Count + 1,
                    X = pos.Value.x,
                    Y = pos.Value.y,
                    MobType = (room.Type == RoomType.Boss ? DungeonMobSpawnType.Boss : DungeonMobSpawnType.Common),
                    RoomIndex = rooms.IndexOf(room)
                });
            }

            // Chest count by room type
            int chestCount = room.Type switch
            {
                RoomType.Treasure => _rng.Next(2, 4),
                RoomType.Boss => 1,
                _ => _rng.NextDouble() < 0.2 ? 1 : 0
            };
            // Chest counts come from the switch above: treasure rooms get 2 or 3, boss rooms 1,
            // and other rooms one chest with probability 0.2.
            for (int i = 0; i < chestCount; i++)
            {
                var pos = FindSpawnableTileInRoom(room);
                if (pos == null)
                {
                    Console.WriteLine($"[DungeonGenV2] WARNING: Could not find valid chest position in room at ({room.X},{room.Y})");
                    continue;
                }
                layout.ChestSpawns.Add(new DungeonChestSpawn
                {
                    Id = layout.ChestSpawns.Count + 1,
                    X = pos.Value.x,
                    Y = pos.Value.y,
                    ChestType = (room.Type == RoomType.Boss ? DungeonChestType.Boss : DungeonChestType.Common),
                    RoomIndex = rooms.IndexOf(room)
                });
            }
        }

        layout.TotalMobs = layout.MobSpawns.Count;
        layout.TotalChests = layout.ChestSpawns.Count;
        Console.WriteLine($"[DungeonGenV2] Generated {layout.TotalMobs} mob spawns, {layout.TotalChests} chest spawns");

        // A spawn cell must be on the map, walkable, not void and defined as Floor or FloorDecor;
        // corridor floor inside the room rectangle qualifies too.
        bool IsValidCandidate(int x, int y)
        {
            if (x < 0 || x >= MapWidth || y < 0 || y >= MapHeight) return false;
            if (!layout.IsWalkable(x, y)) return false;
            int tileId = layout.Tiles[x, y];
            if (tileId == 0) return false;
            if (_tileDefinitions.TryGetValue(tileId, out var def))
            {
                // Floor or floor decor only; avoid walls/props
                return def.Type == TileType.Floor || def.Type == TileType.FloorDecor;
            }
            return false;
        }
        
        (int x, int y)? FindSpawnableTileInRoom(DungeonRoomV2 spawnRoom, int maxAttempts = 20)
        {
            for (int i = 0; i < maxAttempts; i++)
            {
                // Random tries skip the room's border ring, so a room at (10,10) sized 8 by 6
                // samples x 11 to 16 and y 11 to 14. Math.Max keeps the bound at least 1 for very
                // narrow rooms.
                int x = spawnRoom.X + 1 + _rng.Next(Math.Max(1, spawnRoom.Width - 2));
                int y = spawnRoom.Y + 1 + _rng.Next(Math.Max(1, spawnRoom.Height - 2));
                if (IsValidCandidate(x, y)) return (x, y);
            }
            // Fallback: scan the whole room
            for (int x = spawnRoom.X; x < spawnRoom.X + spawnRoom.Width; x++)
            for (int y = spawnRoom.Y; y < spawnRoom.Y + spawnRoom.Height; y++)
            {
                // After 20 misses the whole rectangle, border included, is scanned in order and
                // the first valid cell wins, so repeated fallbacks in one room return the same
                // cell.
                if (IsValidCandidate(x, y)) return (x, y);
            }
            return null;
        }
    }

        /// <summary>
        /// Resolved socket type per edge, built from the tile's socket fields.
        /// </summary>
        private struct TileSocketInfo
        {
            /// <summary>
            /// Copied from the definition's socket enum fields at load time; the Custom name fields
            /// matter only for edges whose type is Custom.
            /// </summary>
            public SocketType N { get; init; }
            public SocketType E { get; init; }
            public SocketType S { get; init; }
            public SocketType W { get; init; }
            public string? NCustom { get; init; }
            public string? ECustom { get; init; }
            public string? SCustom { get; init; }
            /// <summary>
            /// GetSocketId below turns an edge into a comparable string: an Open edge gives "Open"
            /// and a Custom edge named Arch gives "Custom:Arch". The direction is upper-cased
            /// first, and an unknown direction reads as Closed. Tiles that are neither all Open nor
            /// all Closed count as mixed in the load statistics.
            /// </summary>
            public string? WCustom { get; init; }

            /// <summary>
            /// Get resolved socket ID for a specific direction/edge.
            /// Returns enum value name for standard types, or "Custom:{name}" for custom types.
            /// </summary>
            public string GetSocketId(string dir) => dir.ToUpperInvariant() switch
            {
                "N" => N == SocketType.Custom ? $"Custom:{NCustom}" : N.ToString(),
                "E" => E == SocketType.Custom ? $"Custom:{ECustom}" : E.ToString(),
                "S" => S == SocketType.Custom ? $"Custom:{SCustom}" : S.ToString(),
                "W" => W == SocketType.Custom ? $"Custom:{WCustom}" : W.ToString(),
                _ => "Closed"
            };

            /// <summary>
            /// Check if tile is "all-open" (suitable for room interiors that must stay connected)
            /// </summary>
            public bool IsAllOpen => N == SocketType.Open && E == SocketType.Open && 
                                     S == SocketType.Open && W == SocketType.Open;
            
            /// <summary>
            /// Check if tile is "all-closed" (suitable for isolated spots or edge cases only)
            /// </summary>
            public bool IsAllClosed => N == SocketType.Closed && E == SocketType.Closed && 
                                       S == SocketType.Closed && W == SocketType.Closed;
        }
    }
